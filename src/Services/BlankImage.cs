using System;
using System.IO;
using System.Linq;
using System.Text;

namespace RetroFluxer.Services
{
    /// <summary>
    /// Creates blank, correctly structured disk images (Amiga ADF, Atari ST, PC FAT12, Commodore
    /// D64/D71/D81, Atari 8-bit DOS 2, Apple II DOS 3.3 and ProDOS) and installs, detects and
    /// removes boot blocks.
    /// </summary>
    public static class BlankImage
    {
        private static void Put32(byte[] d, int o, uint v)
        {
            d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v;
        }

        private static uint Get32(byte[] d, int o) =>
            ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3];

        /// <summary>Amiga block checksum: the longword at <paramref name="blockOff"/> + <paramref name="sumOff"/> is the negated sum of all longwords.</summary>
        private static void BlockChecksum(byte[] d, int blockOff, int sumOff)
        {
            // The checksum field must be zero while summing, or its old value would feed into the
            // new sum.
            Put32(d, blockOff + sumOff, 0);
            uint sum = 0;
            for (int i = 0; i < 512; i += 4) sum += Get32(d, blockOff + i);
            Put32(d, blockOff + sumOff, unchecked(0u - sum));
        }

        // -------- Amiga ADF --------

        /// <summary>
        /// A blank OFS or FFS disk: 1760 blocks (3520 with <paramref name="hd"/>); the root block
        /// sits in the middle of the disk, the bitmap block right after it.
        /// </summary>
        public static byte[] Adf(string volumeName, bool ffs, bool intl, bool hd)
        {
            // 11 sectors (22 on HD) x 2 heads x 80 tracks: 1760 or 3520 blocks.
            int blocks = hd ? 22 * 2 * 80 : 11 * 2 * 80;
            // With 1760 blocks the root is block 880 and the bitmap block 881.
            int root = blocks / 2, bitmap = root + 1;
            var d = new byte[blocks * 512];
            d[0] = (byte)'D'; d[1] = (byte)'O'; d[2] = (byte)'S';
            // DOS type byte: bit 0 selects FFS, bit 1 international mode.
            d[3] = (byte)((ffs ? 1 : 0) | (intl ? 2 : 0));
            Put32(d, 8, (uint)root);                        // pointer to the root

            int r = root * 512;
            Put32(d, r + 0, 2);                             // T_HEADER
            Put32(d, r + 12, 72);                           // hash table size (the standard 512-byte block)
            Put32(d, r + 312, 0xFFFFFFFF);                  // bit map valid
            Put32(d, r + 316, (uint)bitmap);
            var (days, minutes, ticks) = AmigaNow();        // pack the creation time into the volume root
            // The same timestamp is written as the root's modification, disk and creation dates.
            foreach (int t in new[] { 420, 472, 484 })
            {
                Put32(d, r + t, days); Put32(d, r + t + 4, minutes); Put32(d, r + t + 8, ticks);
            }
            var nameBytes = Encoding.Latin1.GetBytes(Clean(volumeName, 30, "Leer"));
            // The name is a length byte followed by at most 30 characters.
            d[r + 432] = (byte)nameBytes.Length;
            Array.Copy(nameBytes, 0, d, r + 433, nameBytes.Length);
            Put32(d, r + 508, 1);                           // secondary type = root
            BlockChecksum(d, r, 20);

            var b = bitmap * 512;
            // Bitmap bit 0 stands for block 2, because the two bootblock blocks are never mapped.
            // The first longword of the bitmap block holds its checksum, hence the extra 4.
            for (int blk = 2; blk < blocks; blk++)          // map: 1 = free
                if (blk != root && blk != bitmap)
                {
                    int bit = blk - 2, word = b + 4 + ((bit / 32) * 4);
                    Put32(d, word, Get32(d, word) | (1u << (bit % 32)));
                }
            BlockChecksum(d, b, 0);
            return d;
        }

        /// <summary>Amiga bootblock checksum: the complement of the carry-wrapped sum of all longwords
        /// of the 1024-byte bootblock except the checksum itself.</summary>
        public static uint AmigaBootSum(byte[] d)
        {
            uint sum = 0;
            for (int i = 0; i < 1024; i += 4)
            {
                // Offset 4 is the checksum longword itself.
                if (i == 4) continue;
                uint prev = sum;
                sum += Get32(d, i);
                if (sum < prev) sum++;   // carry wraps around
            }
            return ~sum;
        }

        /// <summary>Writes a bootblock into the first 1024 bytes of the image, keeps its DOS type and
        /// root pointer, and sets the checksum.</summary>
        /// <param name="custom">A 1024-byte bootblock; <c>null</c> for the built-in boot code.</param>
        public static void InstallAmigaBoot(byte[] adf, byte[]? custom)
        {
            // The DOS type and root pointer are saved before the bootblock is cleared and
            // overwritten.
            var header = adf[..12];
            Array.Clear(adf, 0, 1024);
            if (custom != null) Array.Copy(custom, adf, 1024);
            else Array.Copy(AmigaBootCode, 0, adf, 12, AmigaBootCode.Length);
            // Only bytes 0-3 and 8-11 are restored, so the checksum at 4-7 is computed afresh
            // below.
            Array.Copy(header, 0, adf, 0, 4);
            Array.Copy(header, 8, adf, 8, 4);   // keep the root block pointer
            Put32(adf, 4, AmigaBootSum(adf));
        }

        public static byte[] AmigaBoot(byte[]? custom)
        {
            var b = new byte[1024];
            InstallAmigaBoot(b, custom);
            return b;
        }

        /// <summary>The program's own boot block (1024 bytes for the Amiga, 512 for the Atari ST),
        /// built from the embedded loader.</summary>
        public static byte[] RetroFluxerBoot(bool amiga)
        {
            var loader = BootResource(amiga ? "amiga.bin" : "atarist.bin");
            var boot = new byte[amiga ? 1024 : 512];
            // The Amiga loader starts at offset 12, after DOS type, checksum and root pointer; the
            // ST loader starts at 0.
            Array.Copy(loader, 0, boot, amiga ? 12 : 0, loader.Length);
            return boot;
        }

        private static byte[] BootResource(string name)
        {
            using var s = typeof(BlankImage).Assembly.GetManifestResourceStream("RetroFluxer.Bootblocks." + name)
                          ?? throw new InvalidDataException(Loc.Tr("Bootblock-Ressource fehlt"));
            var b = new byte[s.Length];
            s.ReadExactly(b);
            return b;
        }

        /// <summary>Installs the program's boot loader into an Atari ST image: the boot program is stored
        /// in free clusters near the end of the disk (within one track), its position is patched into the
        /// loader, and the first sector of the program is returned.</summary>
        public static int InstallAtariRetroFluxerBoot(byte[] st)
        {
            var loader = RetroFluxerBoot(false);
            var prog = BootResource("atarist2.bin");
            // The geometry is read from the little-endian BPB of the image.
            int spc = st[13], res = ReadWord(14), nfats = st[16];
            int dslots = ReadWord(17), totsec = ReadWord(19);
            int spf = ReadWord(22), spt = ReadWord(24), heads = ReadWord(26);
            // First data sector = reserved + FATs + root directory rounded up to whole sectors.
            int filesStart = res + nfats * spf + (dslots * 32 + 511) / 512;
            int clusters = (totsec - filesStart) / spc;
            int take = (prog.Length + 511) / 512;
            int n = (take + spc - 1) / spc;
            // The search starts with the last n clusters of the disk and moves down one cluster at
            // a time.
            int first = clusters + 2 - n;
            // A candidate is accepted only if the program fits within one track and its clusters
            // are free in every FAT.
            while (first >= 2 && ((filesStart + (first - 2) * spc) % spt + take > spt || !HasFreeChain()))
                first--;
            if (first < 2)
                throw new InvalidDataException(Loc.Tr("Kein Platz für das Startbild"));

            // These local functions read first and n when called, so HasFreeChain always checks
            // the current candidate.
            int ReadWord(int o) => st[o] | (st[o + 1] << 8);
            bool HasFreeChain() => Enumerable.Range(0, nfats).All(
                f => Enumerable.Range(first, n).All(c => GetFat12(st, (res + f * spf) * 512, c) == 0));
            // The loader stores its parameters big-endian, unlike the BPB.
            void PutWord(int o, int v) { loader[o] = (byte)(v >> 8); loader[o + 1] = (byte)v; }

            for (int f = 0; f < nfats; f++)
                for (int c = first; c < first + n; c++)
                    SetFat12(st, (res + f * spf) * 512, c, 0xFF7);
            int start = filesStart + (first - 2) * spc;
            Array.Copy(prog, 0, st, start * 512, prog.Length);
            // Sector numbers start at 1 within a track; track and side follow from the linear
            // start sector.
            PutWord(30, start % spt + 1);
            PutWord(32, start / (spt * heads));
            PutWord(34, start / spt % heads);
            InstallAtariBoot(st, loader);
            return start;
        }

        /// <summary>Whether a boot sector carries the program's boot loader: its first bytes and its
        /// fixed code area match the embedded loader.</summary>
       public static bool IsAtariRetroFluxer(byte[] st)
        {
            var reference = RetroFluxerBoot(false);
            // Bytes 8-35 hold the serial number, BPB and patched position, so they are left out of
            // the comparison.
            return st.AsSpan(0, 8).SequenceEqual(reference.AsSpan(0, 8))
                && st.AsSpan(36, 474).SequenceEqual(reference.AsSpan(36, 474));
        }

        /// <summary>Releases the clusters the boot program is stored in, so the file area never
        /// holds clusters that no entry points to.</summary>
        public static void FreeAtariRetroFluxer(byte[] st)
        {
            int R16(int o) => st[o] | (st[o + 1] << 8);
            int B16(int o) => (st[o] << 8) | st[o + 1];
            if (!IsAtariRetroFluxer(st)) return;   // not our doing; nothing to free
            int spc = st[13], res = R16(14), nfats = st[16];
            int spf = R16(22), spt = R16(24), heads = R16(26);
            int filesStart = res + nfats * spf + (R16(17) * 32 + 511) / 512;
            // Turns the stored sector, track and side back into a linear sector, the reverse of
            // the patch in InstallAtariRetroFluxerBoot.
            int sector = ((B16(32) * heads + B16(34)) * spt + B16(30)) - 1;
            // A position outside the file area leaves the FAT untouched.
            if (sector < filesStart || sector + 2 > R16(19)) return;
            int n = (sector - filesStart) / spc + 2;
            int take = (2 + spc - 1) / spc;
            for (int f = 0; f < nfats; f++)
                for (int c = n; c < n + take; c++)
                    if (GetFat12(st, (res + f * spf) * 512, c) == 0xFF7)
                        SetFat12(st, (res + f * spf) * 512, c, 0);
        }

        /// <summary>Turns an Atari boot sector back into one without boot code whose checksum does not
        /// mark it as executable.</summary>
        public static void RemoveAtariBoot(byte[] st)
        {
            st[0] = 0xEB; st[1] = 0x34; st[2] = 0x90;     // jump over BPB
            Encoding.ASCII.GetBytes("ZalleRen").CopyTo(st, 3);
            Array.Clear(st, 30, 480);                     // remove code
            st[0x1FE] = 0x55; st[0x1FF] = 0xAA;
            // If the sum happens to come out as 0x1234, one byte is changed so that the sector is
            // never treated as executable.
            if (AtariBootSum(st) == 0x1234) st[0x1FD] = 0x01;  // keep it non-executable
        }

        private static int GetFat12(byte[] d, int fat, int n)
        {
            // Entry n takes 12 bits starting at byte n*3/2. Odd entries use the high 12 bits of
            // the little-endian word, even entries the low 12.
            int v = d[fat + n * 3 / 2] | (d[fat + n * 3 / 2 + 1] << 8);
            return (n & 1) != 0 ? v >> 4 : v & 0xFFF;
        }

        private static void SetFat12(byte[] d, int fat, int n, int v)
        {
            int o = fat + n * 3 / 2;
            // Each write keeps the nibble that belongs to the neighbouring entry.
            if ((n & 1) == 0) { d[o] = (byte)v; d[o + 1] = (byte)((d[o + 1] & 0xF0) | ((v >> 8) & 0x0F)); }
            else { d[o] = (byte)((d[o] & 0x0F) | ((v & 0x0F) << 4)); d[o + 1] = (byte)(v >> 4); }
        }

        /// <param name="custom">A boot program read from a binary file (see <see cref="ReadBootFile"/>).</param>
        public static void InstallAtariBoot(byte[] st, byte[] custom)
        {
            // Bytes 8-29 are kept so that the serial number and disk geometry of the image survive
            // the new code.
            var oem = st.AsSpan(8, 22).ToArray();        // keep the serial number and the BPB
            Array.Copy(custom, st, 512);
            Array.Copy(oem, 0, st, 8, oem.Length);
            // The last word is zeroed so that it counts as nothing in the sum, then set to the
            // difference needed.
            st[0x1FE] = st[0x1FF] = 0;
            // Precedence: the subtraction happens before & 0xFFFF, which wraps the correction into
            // 16 bits.
            int c = 0x1234 - AtariBootSum(st) & 0xFFFF;   // make the word sum 1234h — otherwise the boot program doesn't run
            st[0x1FE] = (byte)(c >> 8);
            st[0x1FF] = (byte)c;
        }

        /// <summary>Reads a boot program from a binary file: 1024 bytes (an Amiga bootblock block dump),
        /// an Amiga .adf (its first block) or 512 bytes (an Atari boot sector) — also accepted
        /// with more data after it, as a whole disk of that format starts with its bootblock.</summary>
        public static byte[] ReadBootFile(string path, bool amiga)
        {
            var all = File.ReadAllBytes(path);
            int size = amiga ? 1024 : 512;
            // 901120 = 1760 x 512 and 1802240 = 3520 x 512 bytes.
            bool looksLikeAdf = amiga && (all.Length == 901120 || all.Length == 1802240); // OFS/FFS DD or HD
            // 368640 bytes = 720 sectors, the smallest accepted ST image.
            bool looksLikeSt  = !amiga && all.Length >= 368640 && all.Length % 512 == 0;   // any ST-format disk
            if (all.Length != size && !looksLikeAdf && !looksLikeSt)
                throw new InvalidDataException(amiga
                    ? Loc.TrF($"Ein Amiga-Bootblock hat 1024 Byte (oder ein ADF), die Datei hat {all.Length:N0} Byte.")
                    : Loc.TrF($"Ein Atari-ST-Bootsektor hat 512 Byte (oder ein ST-Abbild), die Datei hat {all.Length:N0} Byte."));
            var b = all[..size];
            if (amiga)
            {
                // Bytes 0-11 are only header; without anything after them the block has no code.
                if (b.Skip(12).All(x => x == 0)) throw new InvalidDataException(Loc.Tr("Der Bootblock enthält keinen Startcode."));
            }
            else if (b[0] != 0x60)
                throw new InvalidDataException(Loc.Tr("Der Bootsektor beginnt nicht mit einem Sprung (BRA) – kein Atari-Startcode."));
            return b;
        }

        private static (uint days, uint minutes, uint ticks) AmigaNow()
        {
            var n = DateTime.Now;
            // Amiga dates count days since 1 Jan 1978, minutes since midnight and ticks of 1/50 s.
            return ((uint)(n - new DateTime(1978, 1, 1)).Days, (uint)(n.Hour * 60 + n.Minute), (uint)(n.Second * 50));
        }

        private static string Clean(string s, int max, string fallback)
        {
            // Control characters, ':' and '/' are dropped; an empty result falls back to the given
            // name.
            s = new string((s ?? "").Where(ch => ch >= 32 && ch != ':' && ch != '/').ToArray()).Trim();
            if (s.Length == 0) s = fallback;
            return s.Length > max ? s[..max] : s;
        }

        // -------- Atari ST .ST / .MSA --------

        /// <summary>
        /// A blank Atari ST disk with 80 tracks and 9 or 10 sectors per track.
        /// </summary>
        public static byte[] AtariSt(string volumeName, bool doubleSided, int sectors = 9)
        {
            int heads = doubleSided ? 2 : 1;
            int tracks = 80;
            int spc = 2;
            int rootEntries = 112;
            int spt = sectors;
            int totalSectors = tracks * spt * heads;
            int fatSize = 5, fatStart = 1;
            // The root directory follows the boot sector and two FATs of 5 sectors each: sector
            // 11.
            int rootStart = 1 + 2 * fatSize;

            var d = new byte[totalSectors * 512];
            static void W16(byte[] a, int o, int v) { a[o] = (byte)v; a[o + 1] = (byte)(v >> 8); }

            d[0] = 0xEB; d[1] = 0x34; d[2] = 0x90;                      // jump over BPB
            Encoding.ASCII.GetBytes("ZalleRen").CopyTo(d, 3);              // OEM id
            var rnd = new Random();
            d[8] = (byte)rnd.Next(256); d[9] = (byte)rnd.Next(256); d[10] = (byte)rnd.Next(256); // serial number

            // --- BPB ---
            W16(d, 11, 512);                  // bytes per sector
            d[13] = (byte)spc;
            W16(d, 14, 1);                    // reserved sectors
            d[16] = 2;                        // FAT copies
            W16(d, 17, rootEntries);
            W16(d, 19, totalSectors);
            d[21] = doubleSided ? (byte)0xF9 : (byte)0xF8;              // media ID
            W16(d, 22, fatSize);
            W16(d, 24, spt);
            W16(d, 26, heads);
            W16(d, 28, 0);                    // hidden sectors

            // --- boot signature; the boot sum must not mark the sector as executable ---
            d[0x1FE] = 0x55; d[0x1FF] = 0xAA;
            while (AtariBootSum(d) == 0x1234) d[10]++;   // don't be a valid-looking boot sector

            // --- FAT ---
            for (int f = 0; f < 2; f++)
            {
                int o = (fatStart + f * fatSize) * 512;
                // FAT entries 0 and 1 are reserved and begin with the media byte.
                d[o + 0] = d[21]; d[o + 1] = 0xFF; d[o + 2] = 0xFF;
            }

            // --- root directory: just the volume label ---
            int rootOff = rootStart * 512;
            var label = Clean(volumeName, 11, "LEER").ToUpperInvariant();
            var lbl = Encoding.ASCII.GetBytes(new string(label.Select(ch => ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-') ? ch : '_').ToArray()).PadRight(11));
            Array.Copy(lbl, 0, d, rootOff, 11); d[rootOff + 11] = 0x08;   // volume label attribute
            var now = DateTime.Now;
            // DOS time packs hour, minute and seconds/2; the date counts years from 1980.
            W16(d, rootOff + 22, (now.Hour << 11) | (now.Minute << 5) | (now.Second / 2));
            W16(d, rootOff + 24, ((now.Year - 1980) << 9) | (now.Month << 5) | now.Day);

            return d;
        }

        /// <summary>An empty FAT12 disk: a boot sector with the BPB the drives need to recognise
        /// the format (and the boot signature the OS looks for first), two FATs and the
        /// root directory.</summary>
        public static byte[] PcFat(string volumeName, int kb)
        {
            // Unknown sizes fall back to the 1440 KB layout.
            var (tracks, spt, media, spc, rootE, fatSize) = kb switch
            {
                360  => (40, 9, 0xFD, 2, 112, 2),
                720  => (80, 9, 0xF9, 2, 112, 3),
                1200 => (80, 15, 0xF9, 1, 224, 7),
                _    => (80, 18, 0xF0, 1, 224, 9),
            };
            int heads = 2, total = tracks * heads * spt;
            var d = new byte[total * 512];
            static void W16(byte[] a, int o, int v) { a[o] = (byte)v; a[o + 1] = (byte)(v >> 8); }

            d[0] = 0xEB; d[1] = 0x3C; d[2] = 0x90;
            Encoding.ASCII.GetBytes("MSDOS5.0").CopyTo(d, 3);
            W16(d, 11, 512);
            d[13] = (byte)spc;
            W16(d, 14, 1);                      // reserved sectors
            d[16] = 2;                          // FAT copies
            W16(d, 17, rootE);
            W16(d, 19, total);
            d[21] = (byte)media;
            W16(d, 22, fatSize);
            W16(d, 24, spt);
            W16(d, 26, heads);
            d[36] = 0;                          // drive number
            d[38] = 0x29;                       // extended boot signature
            var serial = new Random().Next();
            d[39] = (byte)serial; d[40] = (byte)(serial >> 8); d[41] = (byte)(serial >> 16); d[42] = (byte)(serial >> 24);
            var label = Clean(volumeName, 11, "NO NAME").ToUpperInvariant();
            var lbl = Encoding.ASCII.GetBytes(new string(label.Select(ch => ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == ' ' || ch == '-') ? ch : '_').ToArray()).PadRight(11));
            Array.Copy(lbl, 0, d, 43, 11);
            Encoding.ASCII.GetBytes("FAT12   ").CopyTo(d, 54);
            d[0x3E] = 0xCD; d[0x3F] = 0x18;     // int 18h — not bootable, hand back to the BIOS
            d[0x1FE] = 0x55; d[0x1FF] = 0xAA;

            // FAT: cluster 0/1 hold the media byte; everything else is free
            for (int f = 0; f < 2; f++)
            {
                int o = (1 + f * fatSize) * 512;
                d[o] = (byte)media; d[o + 1] = 0xFF; d[o + 2] = 0xFF;
            }
            // root directory: just the volume label
            int rootOff = (1 + 2 * fatSize) * 512;
            // With no real label, no directory entry is written; the boot sector still holds "NO
            // NAME".
            if (label.Trim().Length > 0 && label != "NO NAME")
            {
                Array.Copy(lbl, 0, d, rootOff, 11); d[rootOff + 11] = 0x08;
                var now = DateTime.Now;
                W16(d, rootOff + 22, (now.Hour << 11) | (now.Minute << 5) | (now.Second / 2));
                W16(d, rootOff + 24, ((now.Year - 1980) << 9) | (now.Month << 5) | now.Day);
            }
            return d;
        }

        /// <summary>Atari boot sector checksum: the sum of all 256 big-endian words; 0x1234 marks
        /// the sector as executable.</summary>
        public static int AtariBootSum(byte[] d)
        {
            int s = 0;
            for (int i = 0; i < 512; i += 2) s = (s + ((d[i] << 8) | d[i + 1])) & 0xFFFF;
            return s;
        }

        // -------- C64 D64 --------

        private static int D64Spt(int t) => t <= 17 ? 21 : t <= 24 ? 19 : t <= 30 ? 18 : 17;

        /// <summary>The 1541 sector layout: a free BAM (directory track 18, sector 0/1), an empty
        /// directory and a clean ID.</summary>
        public static byte[] D64(string diskName, string id)
        {
            var d = new byte[D64Gcr.D64Bytes];
            int bamOff = 0;
            // The BAM is at track 18 sector 0: the sectors of tracks 1-17 (357) x 256 bytes.
            for (int t = 1; t < 18; t++) bamOff += D64Spt(t);
            bamOff *= 256;
            d[bamOff + 0] = 18; d[bamOff + 1] = 1;       // directory starts at track 18 sector 1
            d[bamOff + 2] = 0x41; d[bamOff + 3] = 0x00;  // DOS version "A"
            // track 18 is almost entirely free: only sector 0 (BAM) and 1 (directory) are occupied
            for (int t = 1; t <= 35; t++)
            {
                int spt = D64Spt(t);
                // One bit per sector. 21 sectors give 0x1FFFFF.
                uint free = (1u << spt) - 1u;
                int freeCount = spt;
                // Sectors 0 and 1 of track 18 hold the BAM and the first directory sector.
                if (t == 18) { free &= ~3u; freeCount -= 2; }
                // Each track has a 4-byte BAM entry: free count, then three bitmap bytes.
                int e = bamOff + 4 * t;
                d[e + 0] = (byte)freeCount;
                d[e + 1] = (byte)free;
                d[e + 2] = (byte)(free >> 8);
                d[e + 3] = (byte)(free >> 16);
            }
            for (int i = 0x90; i <= 0xAA; i++) d[bamOff + i] = 0xA0;   // name and ID pad
            var padded = Clean(diskName, 16, "LEER").ToUpperInvariant();
            for (int i = 0; i < padded.Length; i++) d[bamOff + 0x90 + i] = ToPetscii(padded[i]);
            // Two zeros are appended so that a short ID still yields two characters.
            var idTxt = (Clean(id, 2, "00").ToUpperInvariant() + "00")[..2];
            d[bamOff + 0xA2] = ToPetscii(idTxt[0]); d[bamOff + 0xA3] = ToPetscii(idTxt[1]);
            d[bamOff + 0xA5] = 0x32; d[bamOff + 0xA6] = 0x41;  // '2' 'A'

            int dirOff = bamOff + 256;
            d[dirOff + 0] = 0; d[dirOff + 1] = 0xFF;     // end of the directory chain
            return d;
        }

        private static byte ToPetscii(char ch) => char.ToUpperInvariant(ch) switch
        {
            >= 'A' and <= 'Z' => (byte)char.ToUpperInvariant(ch),
            >= ' ' and <= '@' => (byte)ch,
            '[' or ']'        => (byte)ch,
            'Ä'               => 0x41, 'Ö' => 0x4F, 'Ü' => 0x55, 'ß' => 0x53,
            _                 => 0x2D,   // '-'
        };

        // -------- C128 D71 --------

        /// <summary>C128 1571: the D64 layout for side 0 plus the BAM of tracks 36-70.</summary>
        public static byte[] D71(string diskName, string id)
        {
            var d = new byte[349696];
            // 174848 bytes are 683 sectors of 256 bytes, all of side 0.
            Array.Copy(D64(diskName, id), d, D64Gcr.D64Bytes);    // side 0

            // the second side: free counts in the main BAM, bitmaps on track 53
            int bamOff = SideOffset(18);
            d[bamOff + 0x03] = 0x80;                     // double-sided flag
            // The second BAM sits at track 53, which lies at the same offset on side 1 as track 18
            // does on side 0.
            int s2 = D64Gcr.D64Bytes + SideOffset(18);
            for (int t = 36; t <= 70; t++)
            {
                int spt = D64Spt(t - 35);
                bool full = t == 53;                     // track 53 holds the second BAM
                uint free = (uint)(full ? 0 : ((1 << spt) - 1));
                // Free counts for tracks 36-70 go into the main BAM from offset 0xDD.
                d[bamOff + 0xDD + (t - 36)] = (byte)(full ? 0 : spt);
                int e = s2 + 3 * (t - 36);
                d[e] = (byte)free; d[e + 1] = (byte)(free >> 8); d[e + 2] = (byte)(free >> 16);
            }
            return d;
        }

        private static int SideOffset(int track)
        {
            int o = 0;
            for (int t = 1; t < track; t++) o += D64Spt(t);
            return o * 256;
        }

        // -------- C128 D81 --------

        /// <summary>C128 3.5" 1581: 80 tracks x 40 sectors — BAM, an empty directory and a clean ID.</summary>
        public static byte[] D81(string diskName, string id)
        {
            int Off(int t, int s) => ((t - 1) * 40 + s) * 256;
            var d = new byte[80 * 40 * 256];

            var padded = Clean(diskName, 16, "LEER").ToUpperInvariant();
            var idTxt = (Clean(id, 2, "00").ToUpperInvariant() + "00")[..2];
            byte idHi = ToPetscii(idTxt[0]), idLo = ToPetscii(idTxt[1]);

            int bamOff = Off(40, 0);
            d[bamOff + 0] = 40; d[bamOff + 1] = 3;       // directory at track 40 sector 3
            d[bamOff + 2] = 0x44;                        // DOS format
            for (int i = 4; i <= 28; i++) d[bamOff + i] = 0xA0;   // disk name pad
            for (int i = 0; i < padded.Length; i++) d[bamOff + 4 + i] = ToPetscii(padded[i]);
            d[bamOff + 0x16] = idHi; d[bamOff + 0x17] = idLo;
            d[bamOff + 0x19] = 0x33; d[bamOff + 0x1A] = 0x44;  // "3D"

            for (int s = 0; s < 2; s++)
            {
                int o = Off(40, 1 + s);
                d[o + 0] = (byte)(s == 0 ? 40 : 0);
                d[o + 1] = (byte)(s == 0 ? 2 : 0xFF);
                d[o + 2] = 0x44;                         // DOS format
                d[o + 3] = 0xBB;                         // matching complement
                d[o + 4] = idHi; d[o + 5] = idLo;
                d[o + 6] = 0xC0;                         // DOS version bytes
                for (int t = 0; t < 40; t++)
                {
                    int track = s * 40 + t + 1;
                    int e = o + 16 + t * 6;
                    // 40 sectors need a 40-bit mask, hence the ulong and five bitmap bytes.
                    ulong free = (1UL << 40) - 1;
                    // Sectors 0-3 of track 40 are in use, leaving 36 free.
                    if (track == 40) free &= ~0xFUL;     // header, both BAM sectors and the first directory sector
                    int fc = 0; for (int s2 = 0; s2 < 40; s2++) if ((free >> s2 & 1) != 0) fc++;
                    d[e] = (byte)fc;
                    for (int k = 0; k < 5; k++) d[e + 1 + k] = (byte)(free >> (8 * k));
                }
            }

            int dirOff = Off(40, 3);
            d[dirOff + 0] = 0; d[dirOff + 1] = 0xFF;     // end of the directory chain
            return d;
        }

        // -------- Atari 8-bit (DOS II) --------

        /// <summary>Atari DOS 2.0S single density (720 sectors): a VTOC with 707 free sectors and an
        /// empty directory.</summary>
        public static byte[] AtariDos2()
        {
            var d = new byte[92160];
            // Sector numbers start at 1, so sector 360 begins at byte 359*128.
            int vtoc = 359 * 128;                        // 45952 — byte address of the VTOC (sector 360)
            d[vtoc + 0] = 2;                             // DOS version
            d[vtoc + 1] = 0xC3; d[vtoc + 2] = 2; d[vtoc + 3] = 0xC3; d[vtoc + 4] = 2;  // 707 (0x2C3) free of 720

            for (int s = 0; s < 720; s++)
            {
                // a sector is free unless it's the boot area (0-3), the VTOC (360) or the directory (361-368)
                bool free = s != 0 && s > 3 && (s < 360 || s > 368);
                // Bitmap bits start at VTOC byte 10, with the most significant bit first.
                if (free) d[vtoc + 10 + s / 8] |= (byte)(0x80 >> (s % 8));
            }
            return d;
        }

        // -------- Apple II DOS 3.3 --------

        /// <summary>An unused DOS 3.3 volume (VTOC physical 17/0, 35 tracks × 16 sectors = 140 KB):
        /// the VTOC with the disk volume number, the 15 catalog sectors at 17/1-15 chained backwards.</summary>
        public static byte[] AppleDos33(int volume = 254)
        {
            int Off(int t, int s) => (t * 16 + s) * 256;
            var d = new byte[143360];

            int v = Off(17, 0);
            d[v + 1] = 17; d[v + 2] = 15; d[v + 3] = 3;   // catalog start, DOS version 3
            d[v + 6] = (byte)volume;
            // Allocation direction 1 means new sectors are taken upward from track 17.
            d[v + 0x27] = 122; d[v + 0x30] = 17; d[v + 0x31] = 1;     // max t/s pairs, last allocated track, allocation direction
            d[v + 0x34] = 35; d[v + 0x35] = 16;
            d[v + 0x36] = 0; d[v + 0x37] = 1;
            for (int t = 0; t < 35; t++)
            {
                // Used tracks have bitmap 0; free ones get all 16 sector bits set.
                bool used = t <= 2 || t == 17;            // boot tracks 0-2 and the catalog track
                int o = v + 0x38 + t * 4;
                d[o] = used ? (byte)0 : (byte)0xFF;
                d[o + 1] = used ? (byte)0 : (byte)0xFF;
            }
            for (int s = 15; s >= 1; s--)                 // catalog sectors 17/15 … 17/1
            {
                int o = Off(17, s);
                // Each catalog sector points to the one below it; 17/15 is the start given in the
                // VTOC.
                if (s > 1) { d[o + 1] = 17; d[o + 2] = (byte)(s - 1); }
                // s = 1 is the end of the chain, left zero; with no entries the catalog is empty
            }
            return d;
        }

        // -------- Apple II ProDOS --------

        /// <summary>An empty ProDOS volume (280 blocks = 143360 bytes): boot blocks, a volume
        /// directory with just the volume-directory header, and a volume bitmap with only the
        /// system blocks marked used.</summary>
        public static byte[] ProDos(string volumeName)
        {
            var d = new byte[143360];

            var name = new string((volumeName ?? "").ToUpperInvariant()
                .Where(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.').ToArray());
            // ProDOS names must begin with a letter, so a prefix is added when they don't.
            if (name.Length == 0 || name[0] < 'A' || name[0] > 'Z') name = "BLANK" + name;   // name rules
            if (name.Length > 15) name = name[..15];

            // directory blocks 2-5, each linked backwards/forwards (2 has no prev, 5 no next)
            for (int blk = 2; blk <= 5; blk++)
            {
                int o = blk * 512;
                // Link pointers are 16-bit little-endian; only the low byte is written, as blocks
                // 2-6 fit in it.
                d[o] = (byte)(blk == 2 ? 0 : blk - 1);
                d[o + 2] = (byte)(blk == 5 ? 0 : blk + 1);
            }

            // volume-directory header at byte 0x404
            int h = 0x404;
            // The high nibble 0xF marks the volume-directory header; the low nibble holds the name
            // length.
            d[h] = (byte)(0xF0 | name.Length);
            Encoding.ASCII.GetBytes(name).CopyTo(d, h + 1);
            var now = DateTime.Now;
            // Year mod 100 in seven bits, month in four, day in five.
            int date = (now.Year % 100) << 9 | now.Month << 5 | now.Day;
            d[h + 0x18] = (byte)date; d[h + 0x19] = (byte)(date >> 8);
            d[h + 0x1A] = (byte)now.Minute; d[h + 0x1B] = (byte)now.Hour;
            d[h + 0x1E] = 0xC3;                                            // access: destroy|rename|write|read
            d[h + 0x1F] = 0x27;                                            // entry length
            d[h + 0x20] = 13;                                              // entries per block
            d[h + 0x23] = 6;                                               // bitmap pointer: block 6
            // 280 = 0x118, written little-endian.
            d[h + 0x25] = 24; d[h + 0x26] = 1;                             // total blocks: 280

            // volume bitmap block 6: system blocks 0-6 used, the rest free
            int m = 6 * 512;
            // Bits are most significant first; a set bit marks a free block.
            for (int blk = 7; blk < 280; blk++) d[m + blk / 8] |= (byte)(0x80 >> (blk % 8));
            return d;
        }

        // Standard Amiga boot code: finds the dos.library resident and returns its init pointer in a0
        private static readonly byte[] AmigaBootCode = {
            0x43, 0xFA, 0x00, 0x18,                  // lea   dosname(pc),a1
            0x4E, 0xAE, 0xFF, 0xA0,                  // jsr   -96(a6)          ; FindResident
            0x4A, 0x80,                              // tst.l d0
            0x67, 0x0A,                              // beq   error
            0x20, 0x40,                              // movea.l d0,a0
            0x20, 0x68, 0x00, 0x16,                  // movea.l 22(a0),a0      ; rt_Init
            0x70, 0x00,                              // moveq #0,d0
            0x4E, 0x75,                              // rts
            0x70, 0xFF,                              // error: moveq #-1,d0
            0x4E, 0x75,                              // rts
            0x64, 0x6F, 0x73, 0x2E, 0x6C, 0x69, 0x62, 0x72, 0x61, 0x72, 0x79, 0x00
        };
    }
}

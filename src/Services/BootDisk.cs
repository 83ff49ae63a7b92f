/*
 * Reads the boot cylinder of an Amiga or Atari ST floppy through a flux device, works out the disk
 * format and which boot block it holds, and rewrites only the tracks whose contents would change.
 * Read picks the format by decoding the first track against several candidates, refines it from
 * the BPB on the Atari, and fills an image buffer sized for the whole disk. Load and Fetch share
 * that buffer and the set of tracks already read, so each track is fetched at most once. Write
 * then checks that the same disk is still inserted, builds a modified copy with NewAmiga or
 * NewAtari, and writes the tracks that differ.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static RetroFluxer.Services.MfmDisk;

namespace RetroFluxer.Services;

/// <summary>Der Bootbereich (erster Zylinder) einer Diskette: Amiga‑Boot‑Block bzw. Atari‑Bootsektor.</summary>
public sealed class BootDisk
{
    /// <summary>Welcher Bootblock auf der Diskette steht.</summary>
    public enum Kind { None, Standard, RetroFluxer, Custom }

    public bool Amiga { get; private init; }
    /// <summary>Die Diskettenstruktur, die zum Bootbereich passt.</summary>
    public MfmFormat Format { get; private set; }
    /// <summary>Die Diskette enthält ein Dateisystem (AmigaDOS‑Root‑Block bzw. FAT12‑Kopf). Ohne eines ist die Diskette
    /// vermutlich ein Spiel mit eigenem Lader, dessen Bootblock man nur per „Aus Datei …“ zurückschreiben kann.</summary>
    public bool HasFileSystem { get; private set; }

    /// <summary>
    /// Set only in Read, so after a Write it still describes the boot block that was read, not the
    /// one written.
    /// </summary>
    public Kind Current { get; private set; }
    /// <summary>
    /// A range on an array yields a new array, so callers get a copy of the first 1024 (Amiga) or
    /// 512 (Atari) bytes and cannot alter the image.
    /// </summary>
    public byte[] Boot => _img[..(Amiga ? 1024 : 512)];

    // Spuren, die schon beim Lesen geholt wurden, werden beim Schreiben nicht
    // noch einmal gelesen.
    private byte[] _img = [];
    /// <summary>
    /// Tracks (cylinder, head) already copied into _img; Write only compares and writes these, so
    /// any track a new image changes must be loaded first.
    /// </summary>
    private readonly HashSet<(int, int)> _read = [];
    private Action<int, int, bool> _progress;

    /// <summary>
    /// Only Read creates instances, so Format, Amiga and the buffer are always set before any other
    /// method runs.
    /// </summary>
    private BootDisk(MfmFormat f) => Format = f;

    public static BootDisk Read(IFluxDevice dev, bool amiga, Func<bool> cancel, Action<int, int, bool> progress = null)
    {
        progress?.Invoke(0, 0, false);
        dev.SeekTo(0, 0);
        var flux = dev.ReadTrack(3);

        // Erkennung über die Sektoren: Es gewinnt das Format mit den meisten gefundenen Sektoren,
        // bei Gleichstand das mit den wenigsten Sektoren je Spur.
        var cand = (amiga ? new[] { "amiga.amigados", "amiga.amigados_hd" }
                          : new[] { "atarist.720", "atarist.800", "atarist.880" })
            .Select(id =>
            {
                // Every candidate decodes the same flux, so the counts of found sectors can be
                // compared fairly.
                var t = SectorFormat.Create(id, 1, 0).NewTrack(0, 0);
                t.Add(flux);
                return (f: Get(id), t);
            })
            .OrderByDescending(x => x.t.Found)
            .ThenBy(x => x.f.Secs)
            .First();
        if (cand.t.Found == 0)
            throw new InvalidDataException(amiga
                ? Loc.Tr("Auf der Diskette wurde keine Amiga-Bootspur gefunden. Es wurde nichts geschrieben.")
                : Loc.Tr("Auf der Diskette wurde keine Atari-ST-Bootspur gefunden. Es wurde nichts geschrieben."));

        // The progress callback is kept so later Fetch calls during Write report through it too.
        var d = new BootDisk(cand.f) { Amiga = amiga, _progress = progress };
        // Beim Atari bestimmt der BPB im Bootsektor das Format.
        if (!amiga && !cand.t.Missing.Contains(1) && Bpb(cand.t.Bytes()) is { } f1)
        {
            d.Format = f1;
            d.HasFileSystem = true;
        }
        // Sektoren außerhalb des Formats gingen beim Schreiben verloren.
        if (!amiga && MfmDisk.DecodeTrack(flux, d.Format with { FirstSector = 0, Secs = 256 }, 0, 0).Keys
                 .Any(r => r < 1 || r > d.Format.Secs))
            throw new InvalidDataException(Loc.Tr("Die Bootspur hat zusätzliche Sektoren (Sonderformat oder Kopierschutz), die beim Schreiben verloren gingen. Es wurde nichts geschrieben."));

        // The buffer covers every cylinder including the extra ones, so ImageOffset works for any
        // track, but only tracks listed in _read hold real data.
        d._img = new byte[(d.Format.Cyls + d.Format.MaxExtraCyls) * d.Format.Heads * d.Format.TrackBytes];
        d.Load(dev, 0, 0, cancel);
        if (amiga)
        {
            // Ein Dateisystem hat die Diskette nur mit DOS‑Typ im Bootblock und gültigem Root‑Block.
            d.HasFileSystem = d._img.AsSpan(0, 3).SequenceEqual("DOS"u8) && d._img[3] <= 7 && d.ReadRoot(dev, cancel);
            // AmigaKind runs on the boot area whatever HasFileSystem says, so a disk without a
            // valid root block can still report Standard.
            d.Current = AmigaKind(d.Boot);
        }
        else
        {
            // The Atari side never reports Standard: a boot sector is either the RetroFluxer one,
            // bootable by checksum, or nothing.
            d.Current = BlankImage.IsAtariRetroFluxer(d._img) ? Kind.RetroFluxer
                      : BlankImage.AtariBootSum(d._img) == 0x1234 ? Kind.Custom     // startfähiger Bootsektor
                      : Kind.None;
        }
        return d;
    }

    /// <summary>Which boot block an Amiga boot area (1,024 bytes) holds; the virus scan of an ADF
    /// classifies with it too.</summary>
    internal static Kind AmigaKind(byte[] boot) =>
        BinaryPrimitives.ReadUInt32BigEndian(boot.AsSpan(4)) != BlankImage.AmigaBootSum(boot) ? Kind.None
            : Same(boot, BlankImage.AmigaBoot(null), 12) || Same(boot, Workbench2, 12) ? Kind.Standard
            : Same(boot, BlankImage.RetroFluxerBoot(true), 12) ? Kind.RetroFluxer
            : Kind.Custom;

    /// <summary>
    /// Compares from the offset to the end; with 12 it ignores the DOS type, checksum and root
    /// pointer. Arrays of different length never match.
    /// </summary>
    private static bool Same(byte[] a, byte[] b, int from) => a.AsSpan(from).SequenceEqual(b.AsSpan(from));

    /// <summary>Format aus dem BIOS‑Parameterblock eines Atari‑Bootsektors, oder null, wenn er nicht plausibel ist.</summary>
    private static MfmFormat Bpb(byte[] b)
    {
        // Little-endian 16-bit word at offset o, as the BPB stores it.
        int W(int o) => b[o] | b[o + 1] << 8;
        int secs = W(24), heads = W(26), total = W(19), fatSecs = W(22), reserved = W(14);
        if (W(11) != 512 || b[13] is not (1 or 2) || reserved == 0 || b[16] is not (1 or 2)
            || fatSecs > 12 || fatSecs == 0 || W(17) is > 512 or 0
            || secs < 9 || secs > 11 || heads is not (1 or 2))
            return null;
        // The format id is the sector count of 40 cylinders: 9 sectors × 2 heads gives
        // "atarist.720", 11 × 2 gives "atarist.880". An id with no known format yields null.
        var f = Get("atarist." + secs * heads * 40);
        // The total must exceed 70 cylinders and fit the format's maximum: with 9 × 2, 1260 is
        // rejected and 1440 (80 cylinders) passes.
        if (f == null || total <= 70 * secs * heads || total > (f.Cyls + f.MaxExtraCyls) * secs * heads)
            return null;
        return f;
    }

    private void Load(IFluxDevice dev, int cyl, int head, Func<bool> cancel)
    {
        // Without this check a second Load would read the track again and overwrite the stored
        // bytes.
        if (_read.Contains((cyl, head)))
            return;
        Fetch(dev, cyl, head, cancel).CopyTo(_img, ImageOffset(Format, cyl, head));
        _read.Add((cyl, head));
    }

    /// <summary>Spur lesen, bis alle (bzw. der gesuchte) Sektoren da sind; zwischendurch die Spur
    /// mit einem Hopser über Nachbarzylinder neu anfahren.</summary>
    private byte[] Fetch(IFluxDevice dev, int cyl, int head, Func<bool> cancel, int? only = null)
    {
        // Makes up to ten passes over the track and stops once Done is true. From the fourth pass
        // on, Add gets true as its second argument, and before the fifth and eighth pass the head
        // first moves three cylinders away and back.
        _progress?.Invoke(cyl, head, false);
        var t = SectorFormat.Create(Format.Id, 1, 0).NewTrack(cyl, head);
        // With only set, just that one sector has to be decoded; otherwise every sector of the
        // track.
        bool Done() => only is { } s ? !t.Missing.Contains(s) : t.Complete;
        for (int i = 0; i < 10 && !Done(); i++)
        {
            if (cancel())
                throw new OperationCanceledException();
            if (i == 4 || i == 7)
                dev.SeekTo(cyl > 3 ? cyl - 3 : cyl + 3, head);
            dev.SeekTo(cyl, head);
            t.Add(dev.ReadTrack(3), i >= 3);
        }
        if (!Done())
            throw new InvalidDataException(Loc.TrF($"Zylinder {cyl}, Seite {head} ist nicht vollständig lesbar (Sektor {string.Join(", ", t.Missing)}). Damit keine Daten verloren gehen, wurde nichts geschrieben."));
        _progress?.Invoke(cyl, head, true);
        return t.Bytes();
    }

    /// <summary>Prüft den AmigaDOS‑Root‑Block (Typ, Untertyp und Prüfsumme).</summary>
    private bool ReadRoot(IFluxDevice dev, Func<bool> cancel)
    {
        byte[] track;
        try
        {
            // Only sector 0 of cylinder 40, head 0 is needed; if it cannot be read, the disk
            // simply counts as having no file system.
            track = Fetch(dev, 40, 0, cancel, 0);
        }
        catch (InvalidDataException)
        {
            return false;
        }
        var blk = track.AsSpan(0, 512);
        uint sum = 0;
        // The 128 big-endian longwords must add up to zero, with uint wrapping, for the block
        // checksum to be valid.
        for (int i = 0; i < 512; i += 4)
            sum += BinaryPrimitives.ReadUInt32BigEndian(blk[i..]);
        return sum == 0
            && BinaryPrimitives.ReadUInt32BigEndian(blk) == 2
            && BinaryPrimitives.ReadUInt32BigEndian(blk[508..]) == 1;
    }

    // --- Schreiben ------------------------------------------------------

    public List<(int, int)> Write(IFluxDevice dev, string what, byte[] custom, Func<bool> cancel, Action writing = null)
    {
        // Without a file system, only writing a boot block from a file ("file") is allowed.
        if (!HasFileSystem && what != "file")
            throw new InvalidDataException(NoFileSystem);
        dev.SeekTo(0, 0);
        // Track 0 is read again and compared with the stored one, so a disk swapped since Read
        // stops the write before anything changes.
        if (!Fetch(dev, 0, 0, cancel).AsSpan().SequenceEqual(_img.AsSpan(0, Format.TrackBytes)))
            throw new InvalidDataException(Loc.Tr("Im Laufwerk liegt eine andere Diskette als eben. Es wurde nichts geschrieben."));

        var img = Amiga ? NewAmiga(what, custom) : NewAtari(dev, what, custom, cancel);
        // Tuples sort by cylinder, then head, so descending order writes cylinder 0, head 0 last.
        var changed = _read.Where(t =>
            {
                int o = ImageOffset(Format, t.Item1, t.Item2);
                return !img.AsSpan(o, Format.TrackBytes).SequenceEqual(_img.AsSpan(o, Format.TrackBytes));
            })
            .OrderByDescending(t => t)
            .ToList();
        // Nothing differs, so nothing is written and an empty list is returned.
        if (changed.Count == 0)
            return changed;
        if (cancel())
            throw new OperationCanceledException();

        dev.SeekTo(0, 0);
        // The measured revolution time is used when plausible; otherwise it comes from the rated
        // speed, e.g. 300 rpm gives 0.2 s.
        double rev = dev.ReadTrack(1).RevolutionSeconds;
        if (rev < 0.1 || rev > 0.3)
            rev = 60d / Format.Rpm;
        var opt = new MfmWriter.Options(3, true, 1, false, 0, 0, "auto", false, true, null, false, false, null, false, false);
        writing?.Invoke();
        foreach (var (cyl, head) in changed)
        {
            _progress?.Invoke(cyl, head, false);
            if (!MfmWriter.WriteTrack(dev, Format, img, opt, cyl, head, rev, _ => { }).Ok)
                throw new IOException(Loc.TrF($"Zylinder {cyl}, Seite {head} ließ sich nicht fehlerfrei schreiben. Die Diskette ist an dieser Stelle vermutlich beschädigt."));
            _progress?.Invoke(cyl, head, true);
        }
        return changed;
    }

    public static string NoFileSystem =>
        Loc.Tr("Die Diskette hat kein lesbares Dateisystem – vermutlich ein Spiel mit eigenem Lader. Ohne seinen eigenen Bootblock startet es nicht mehr. Möglich ist hier nur „Aus Datei …“, um den passenden Bootblock zurückzuschreiben.");

    private byte[] NewAmiga(string what, byte[] custom)
    {
        // Works on a copy so _img stays the state read from disk, which Write compares against.
        var img = (byte[])_img.Clone();
        // Gleicher DOS‑Typ (oder kein Dateisystem): den Bootblock aus der Datei unverändert übernehmen.
        if (what == "file" && (!HasFileSystem || custom.AsSpan(0, 4).SequenceEqual(img.AsSpan(0, 4))))
        {
            // The boot block checksum is only recomputed when the file carries a DOS type; other
            // blocks are written byte for byte.
            custom.CopyTo(img, 0);
            if (custom.AsSpan(0, 3).SequenceEqual("DOS"u8))
                BinaryPrimitives.WriteUInt32BigEndian(img.AsSpan(4), BlankImage.AmigaBootSum(img));
            return img;
        }
        // Zeiger auf den Root‑Block
        BinaryPrimitives.WriteUInt32BigEndian(img.AsSpan(8), (uint)(Format.Cyls * Format.Heads * Format.Secs / 2));
        // "none" clears the checksum and everything from byte 12 on, keeping the DOS type and the
        // root pointer just written (880 for 80 cylinders, 2 heads, 11 sectors).
        if (what == "none")
        {
            Array.Clear(img, 4, 4);
            Array.Clear(img, 12, 1012);
        }
        else
            BlankImage.InstallAmigaBoot(img, what == "rf" ? BlankImage.RetroFluxerBoot(true) : custom);
        return img;
    }

    private byte[] NewAtari(IFluxDevice dev, string what, byte[] custom, Func<bool> cancel)
    {
        // Maps a logical sector to its track: with 9 sectors and 2 heads, sector 10 lies on
        // cylinder 0, head 1.
        void LoadSector(int s) => Load(dev, s / (Format.Secs * Format.Heads), s / Format.Secs % Format.Heads, cancel);

        // A file counts as the RetroFluxer boot only on a disk with a file system; on other disks
        // it is taken as a plain boot sector.
        bool rf = what == "rf" || what == "file" && HasFileSystem && BlankImage.IsAtariRetroFluxer(custom);
        if (rf || HasFileSystem && Current == Kind.RetroFluxer)
        {
            // reservierte Sektoren und FATs
            int n = (_img[14] | _img[15] << 8) + _img[16] * (_img[22] | _img[23] << 8);
            // Loads the reserved sectors plus all FAT copies (count in byte 16 times sectors per
            // FAT), so changes there reach tracks that Write will compare.
            for (int s = 0; s < n; s++)
                LoadSector(s);
        }
        var img = (byte[])_img.Clone();
        if (HasFileSystem)
            BlankImage.FreeAtariRetroFluxer(img);
        if (rf)
        {
            // A trial install on a throwaway copy tells which sector the real install will use.
            int s = BlankImage.InstallAtariRetroFluxerBoot((byte[])img.Clone());
            int o = s / Format.Secs * Format.TrackBytes;
            int before = _read.Count;
            LoadSector(s);
            // If that sector's track was only now read, its real bytes are copied into img, which
            // was cloned before they were loaded.
            if (_read.Count > before)
                Array.Copy(_img, o, img, o, Format.TrackBytes);
            BlankImage.InstallAtariRetroFluxerBoot(img);
        }
        else if (what == "none")
            BlankImage.RemoveAtariBoot(img);
        else if (BlankImage.AtariBootSum(custom) == 0x1234
                 && (!HasFileSystem || custom.AsSpan(11, 19).SequenceEqual(img.AsSpan(11, 19))))
            custom.CopyTo(img, 0);
        else if (HasFileSystem)
            BlankImage.InstallAtariBoot(img, custom);
        else
            throw new InvalidDataException(Loc.Tr("Der Bootsektor in der Datei ist nicht startfähig (Prüfsumme). Es wurde nichts geschrieben."));
        return img;
    }

    // Standard‑Bootblock neuerer Workbench‑Versionen
    private static readonly byte[] Workbench2 =
        new byte[12].Concat(Convert.FromHexString("43FA003E70254EAEFDD84A80670C224008E9000600224EAEFE6243FA00184EAEFFA04A80670A20402068001670004E7570FF4E75646F732E6C69627261727900657870616E73696F6E2E6C696272617279"))
                    .Concat(new byte[931]).ToArray();
}

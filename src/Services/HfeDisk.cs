/*
 * Captures a disk through a Greaseweazle into an HFE image, and separately builds HFE bytes from
 * prepared per-track cell arrays. Read decodes up to three index-to-index revolutions of each
 * cylinder and side and keeps the one yielding the most sectors. Revolution cuts that window, and
 * Bits turns it into a fixed cell count via the PLL. Save writes a header, a
 * four-byte-per-cylinder lookup table and LSB-first packed cells, interleaving 256-byte chunks of
 * both sides in each 512-byte block. Build produces the same layout from a dictionary and fills
 * missing cylinders.
 */
using System.IO;
using System.Linq;

namespace RetroFluxer.Services;

// Greaseweazle → HFE: fester Takt, beste Umdrehung als Bitzellen.
public static class HfeDisk
{
    public static void Read(string port, string drive, MfmFormat f, MfmDisk.Options o,
                            string path, Action<int, int, double, string?> progress, Func<bool> cancel)
    {
        // Two cells per data bit over one revolution: 250 kbps at 300 rpm gives 2·250000·0.2 =
        // 100000 cells.
        int cells=(int)Math.Round(2d * f.RateKbps * 1000d * 60d / f.Rpm);
        var data=new byte[f.Cyls,f.Heads][];
        using var gw=new Greaseweazle(port) { ReverseRead=o.Reverse, HardSectored=o.HardSectors };
        try
        {
            // The density pin is driven only for "low" or "high"; any other value leaves it
            // untouched.
            gw.SelectDrive(drive); if(o.Density is "low"or"high")gw.SetPin(2,o.Density=="high");
            gw.SeekTo(0,0);
	    int done=0, total=f.Cyls*f.Heads;
            for(int t=0;t<f.Cyls;t++) for(int s=0;s<f.Heads;s++)
            {
                // Cancelling returns before Save, so no file is written, while finally still seeks
                // home and releases the drive.
                if(cancel()) return; progress(t,s,done*100.0/total,null);
                int head=o.HeadSwap?1-s:s;
                // The physical cylinder is t·Step plus a per-head offset, so Step 2 puts track 5
                // at cylinder 10; data stays filed under the logical side s.
                gw.SeekTo(t*o.Step+(head==0?o.Head0Offset:o.Head1Offset),head);
                var ft=gw.ReadTrack(3);
                int best=-1,score=-1;
                // Each revolution needs two index entries, so at most three and at most
                // Index.Count−1 revolutions are tried.
                for(int r=0;r<Math.Min(3,ft.Index.Count-1);r++)
                {
                    int s2=MfmDisk.DecodeTrack(Revolution(ft,r),f,t,s,o).Count;
                    if(s2>score){score=s2;best=r;}
                    // Stop early once every expected sector decodes.
                    if(s2>=f.Secs) break;
                }
                // With no complete window, best stays −1, so revolution 0 is used and the message
                // reports −1 sectors.
                data[t,s]=Bits(Revolution(ft,Math.Max(0,best)),f,cells);
                done++; progress(t,s,done*100.0/total,$"T{t}.{s}: Bitzellen ({cells} je Umdrehung) · {score}/{f.Secs} Sektoren erkannt");
            }
        }
        finally { try{gw.SeekTo(0,0);}catch{} gw.Release(); }
        Save(path,f,data,cells);
    }

    // eine Umdrehung: Flux im Index-Fenster [idx[r], idx[r+1])
    private static FluxTrack Revolution(FluxTrack ft,int r)
    {
        // Index holds gaps, not positions: the window starts at the sum of Index[0..r] and ends
        // Index[r+1] ticks later.
        long start=0; for(int i=0;i<=r && i<ft.Index.Count;i++)start+=ft.Index[i];
        long end=r+1<ft.Index.Count?start+ft.Index[r+1]:long.MaxValue;
        var f=new List<int>();
        // A flux interval belongs to the window when its end falls in (start, end].
        long p=0; foreach(int x in ft.Flux){p+=x;if(p<=start)continue;if(p>end)break;f.Add(x);}
        // Without a closing index the length defaults to 0.2 s of sample ticks; the result is
        // rebased to Index {0, len}.
        long len=end==long.MaxValue?(long)(0.2*ft.SampleFreq):end-start;
        return new FluxTrack{Flux=f,Index=new List<long>{0,len},SampleFreq=ft.SampleFreq};
    }

    private static byte[] Bits(FluxTrack ft,MfmFormat f,int cells)
    {
        long start=ft.Index.Count>0?ft.Index[0]:0;
        long end=ft.Index.Count>1?start+ft.Index[1]:long.MaxValue;
        var flux=new List<int>();
        long pos=0; foreach(int x in ft.Flux){pos+=x;if(pos<=start)continue;if(pos>end)break;flux.Add(x);}
        // Ticks per cell, e.g. 200000 ticks over 100000 cells gives 2.0.
        double per=(end==long.MaxValue?0.2*ft.SampleFreq:end-start)/cells;
        var bits=MfmDisk.Pll(flux,per,0.05,0.6);
        var o=new byte[cells]; Array.Copy(bits,o,Math.Min(bits.Length,cells));
        // Short PLL output is padded with alternating 0/1 cells up to the fixed count; longer
        // output was already cut by the copy.
        for(int i=bits.Length;i<cells;i++)o[i]=(byte)(i&1);
        return o;
    }

    // HFE aus {(Zyl,Kopf)→(Bits,Umdrehungszeit,gedoppelt)}
    public static byte[] Build(IReadOnlyDictionary<(int,int),(byte[] Bits,double RevSeconds,bool Doubled)> tracks)
    {
        int rate=250;
        if(tracks.Count>0)
        {
            var any=tracks.OrderBy(t=>t.Key.Item1).ThenBy(t=>t.Key.Item2).First().Value;
            // Cells per revolution over the revolution time give cells per second; two cells per
            // data bit and 1000 bits per kbit make the division by 2000 give kbps.
            rate=(int)Math.Round(any.Bits.Length/any.RevSeconds/2000d,MidpointRounding.ToEven);
            // Doubled tracks get a 0 cell before each cell, so the written cell rate is twice as
            // high.
            if(any.Doubled)rate*=2;
        }
        int cyls=tracks.Count==0?1:tracks.Keys.Max(k=>k.Item1)+1;
        // Packs 8 cells per byte with the first cell in bit 0, so 1,0,1,1,0,0,0,0 gives 13.
        byte[] HfeBytes(byte[] bits,bool dbl)=>(dbl?bits.SelectMany(x=>new byte[]{0,x}).ToArray():bits)
            .Chunk(8).Select(g=>(byte)g.Select((b,i)=>(b!=0?1<<i:0)).Sum()).ToArray();

        int sides=1;
        var offs=new List<byte>(); var blocks=new List<byte>();
        for(int c=0;c<cyls;c++)
        {
            bool has0=tracks.TryGetValue((c,0),out var a),has1=tracks.TryGetValue((c,1),out var b);
            if(!has0 && !has1)
            {
                // An empty cylinder gets 100 bytes per kbps, e.g. 25000 at 250, filled with 0x88
                // and rounded up to 25088.
                int ln=0x64*rate;            // HFE-Byte pro Seite ≈ 100 B/kHz
                // Offsets count 512-byte blocks after the header and lookup blocks; blocks stays a
                // multiple of 512 because every cylinder writes whole blocks.
                offs.AddRange(BitConverter.GetBytes((ushort)(blocks.Count/512+2)));
                offs.AddRange(BitConverter.GetBytes((ushort)ln));
                blocks.AddRange(Enumerable.Repeat((byte)0x88,(ln+511)&~511));
                continue;
            }
            if(has1)sides=2;
            var s2=new[]{has0?HfeBytes(a.Bits,a.Doubled):Array.Empty<byte>(),
                         has1?HfeBytes(b.Bits,b.Doubled):Array.Empty<byte>()};
            // Both sides are padded to the longer one, so the length field is twice that.
            int hl=s2.Max(x=>x.Length);
            int nb=((hl+255)/256);
            offs.AddRange(BitConverter.GetBytes((ushort)(blocks.Count/512+2)));
            offs.AddRange(BitConverter.GetBytes((ushort)(2*hl)));
            for(int i=0;i<nb;i++)
                foreach(var s in s2)
                {
                    // Chunk i of each side is copied, then filled to 256 bytes with 0x88; side
                    // lengths 600 and 0 give chunk 2 as 88 bytes plus 168 fill, and side 1 as all
                    // fill.
                    int o=Math.Min(s.Length,i*256),l=Math.Min(s.Length,(i+1)*256)-o;
                    blocks.AddRange(s.AsSpan(o,l).ToArray()); blocks.AddRange(Enumerable.Repeat((byte)0x88,256-l));
                }
        }

        var h=new List<byte>();
        h.AddRange("HXCPICFE"u8.ToArray());
        h.Add(0); h.Add((byte)cyls); h.Add((byte)sides);
        h.Add(0xFF); h.AddRange(BitConverter.GetBytes((ushort)rate)); h.AddRange(BitConverter.GetBytes((ushort)0));
        // Bytes 18–19 hold 1, the block where the lookup table follows the 512-byte header.
        h.Add(0xFF); h.Add(0x01); h.AddRange(BitConverter.GetBytes((ushort)1)); h.Add(0xFF); h.Add(0xFF);
        while(h.Count<512)h.Add(0xFF);
        while(offs.Count<512)offs.Add(0xFF);
        return h.Concat(offs).Concat(blocks).ToArray();
    }

    public static void Save(string path, MfmFormat f, byte[,][] tracks, int cells)
    {
        // 100000 cells give 12500 bytes per side, 25000 for both, and 49 blocks per cylinder.
        int tb = (cells + 7) / 8;
        int hl = tb * 2, lb = (hl + 511) / 512;
        int off = (f.Cyls * 4 + 511) / 512;       // 4 Byte je Spur, auf 512 aufgerundet
        var h = new byte[512];
        "HXCPICFE"u8.CopyTo(h);
        h[ 8] = 0;                                // Rev
        h[ 9] = (byte)f.Cyls;
        h[10] = (byte)f.Heads;
        h[11] = (byte)(f.Amiga ? 1 : 0);
        BitConverter.GetBytes((ushort)f.RateKbps).CopyTo(h, 12);
        BitConverter.GetBytes((ushort)f.Rpm).CopyTo(h, 14);
        h[16] = (byte)(f.Amiga ? 4 : f.Id.StartsWith("atarist") ? 2 : 7);
        h[17] = 1;
        BitConverter.GetBytes((ushort)1).CopyTo(h, 18);
        h[20] = 0xFF; h[21] = 0xFF; h[22] = 0xFF; h[23] = h[11]; h[24] = 0xFF; h[25] = h[11];
        for (int i = 26; i < 512; i++) h[i] = 0xFF;
        using var ms = new MemoryStream();
        ms.Write(h);
        var lut = new byte[off * 512];
        for (int i = 0; i < lut.Length; i++) lut[i] = 0xFF;
        // Track data follows the header block and the lookup blocks; 80 cylinders need 320 table
        // bytes, one block, so tracks start at block 2.
        int block = 1 + off;
        for (int c = 0; c < f.Cyls; c++)
        {
            BitConverter.GetBytes((ushort)(block + c * lb)).CopyTo(lut, c * 4);
            BitConverter.GetBytes((ushort)hl).CopyTo(lut, c * 4 + 2);
        }
        ms.Write(lut);
        for (int c = 0; c < f.Cyls; c++)
        {
            var buf = new byte[lb * 512];
            for (int s = 0; s < 2; s++)           // je Block: 256 Byte Seite 0, 256 Byte Seite 1
            {
                // Side 1 of a single-head format, or a null track, is written as zero bytes.
                var bits = s < f.Heads ? tracks[c,s] : null;
                for (int i = 0; i < tb; i++)
                {
                    int v = 0;
                    if (bits != null) for (int b = 0; b < 8 && i * 8 + b < bits.Length; b++) v |= bits[i * 8 + b] << b;
                    // Byte i of side s goes to block i/256 in half s, so i = 300, s = 1 lands at
                    // offset 812.
                    buf[i / 256 * 512 + s * 256 + i % 256] = (byte)v;
                }
            }
            ms.Write(buf);
        }
        File.WriteAllBytes(path, ms.ToArray());
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// Sektorsuche ("ibm.scan"): eine IBM-Spur unbekannten Aufbaus. Jede übliche Kombination aus FM/MFM,
/// Datenrate und Drehzahl wird durch die PLL geschickt; es gilt die mit den meisten lesbaren
/// Sektoren. Gefunden wird, was die ID-Felder nennen (C, H, R, N), in der Reihenfolge auf der Spur.
/// Optional schränken "rate" und "rpm" der Spur-Anweisung die Suche ein.
/// </summary>
public sealed class IbmScan(TrackDef def)
{
    /// <summary>FM/MFM, Datenrate in kbit/s und Drehzahl, mit der die Spur geschrieben wurde.</summary>
    private static readonly (bool Fm, int Rate, int Rpm)[] Modes =
    [
        (false, 250, 300), (false, 500, 300), (false, 500, 360), (false, 1000, 300),
        (true, 125, 300), (true, 250, 360),
    ];

    public sealed class ScanSector
    {
        public int C, H, R, N, Mark = 0xFB;
        public byte[]? Data;
        public bool Ok => Data is not null;
        /// <summary>
        /// N above 7 is capped at 0x8000 bytes, as in <see cref="IbmLayout"/>.
        /// </summary>
        public int Size => N <= 7 ? 128 << N : 0x8000;
    }

    public sealed class Result
    {
        public bool Fm;
        public int Rate, Rpm;
        public string Name => Fm ? "IBM FM" : "IBM MFM";
        /// <summary>Alle gefundenen ID-Felder in der Reihenfolge auf der Spur.</summary>
        public List<ScanSector> Sectors = new();
        public int Good => Sectors.Count(s => s.Ok);
        public int Missing => Sectors.Count(s => !s.Ok);

        /// <summary>Die Sektoren nach R geordnet; fehlende als Nullen ihrer Größe.</summary>
        public byte[] Image() => Sectors.OrderBy(s => s.R).SelectMany(s => s.Data ?? new byte[s.Size]).ToArray();

        /// <summary>Die Spur als Layout für Containerformate, dazu die gelesenen Daten nach R.</summary>
        public (IbmLayout, Dictionary<int, byte[]>) Container(int cyl, int head)
        {
            var lay = IbmLayout.ForContainer(Fm, Rate, Rpm, Sectors.Select(s => (s.C, s.H, s.R, s.N, s.Mark)).ToList(), cyl, head);
            var data = new Dictionary<int, byte[]>();
            foreach (var s in Sectors.Where(s => s.Ok)) data.TryAdd(s.R, s.Data!);
            return (lay, data);
        }
    }

    /// <summary>Sucht die Spur in allen Modi ab; null, wenn kein einziges ID-Feld gefunden wurde.</summary>
    public Result? Decode(FluxTrack t, double period, double phase, double lowpassUs)
    {
        int rate = def.Int("rate", 0), rpm = def.Int("rpm", 0);
        var flux = MfmDisk.Filtered(t, lowpassUs);
        Result? best = null;
        foreach (var (fm, r, m) in Modes)
        {
            if (rate != 0 && r != rate || rpm != 0 && m != rpm) continue;
            var res = new Result { Fm = fm, Rate = r, Rpm = m };
            Scan(Bits(t, flux, res, period, phase), res);
            // The first mode with the most good sectors wins, then the one with the most ID fields.
            if (res.Sectors.Count > 0 && (best is null || res.Good > best.Good
                || res.Good == best.Good && res.Sectors.Count > best.Sectors.Count))
                best = res;
        }
        return best;
    }

    /// <summary>Liest eine weitere Spuraufnahme im Modus von <paramref name="r"/> und ergänzt, was
    /// dort noch fehlt.</summary>
    public void Add(Result r, FluxTrack t, double period, double phase, double lowpassUs) =>
        Scan(Bits(t, MfmDisk.Filtered(t, lowpassUs), r, period, phase), r);

    /// <summary>
    /// The format's cells of one turn are spread over the measured turn, so a disk written at
    /// 360 rpm reads the same in a 300 rpm drive.
    /// </summary>
    private static byte[] Bits(FluxTrack t, List<int> flux, Result r, double period, double phase)
    {
        double cells = 2000.0 * r.Rate * 60 / r.Rpm;
        return MfmDisk.Pll(flux, t.RevolutionSeconds * t.SampleFreq / cells, period, phase);
    }

    /// <summary>
    /// ID and data marks as in <see cref="IbmLayout.Decode"/>; an ID field seen again (same C, H,
    /// R, N) is the same sector, and a data field fills it only while it has no good data yet.
    /// </summary>
    private static void Scan(byte[] b, Result r)
    {
        int idmark = IbmLayout.FmSync(0xfe);
        var dmarks = new HashSet<int> { IbmLayout.FmSync(0xfb), IbmLayout.FmSync(0xf8), IbmLayout.FmSync(0xfa), IbmLayout.FmSync(0xf9) };
        ScanSector? cur = null;
        int idp = -1;
        ulong d = 0;
        for (int bi = 0; bi < b.Length; bi++)
        {
            d = (d << 1) | b[bi];
            int p, dat = 0;
            if (!r.Fm)
            {
                if ((d & 0xffffffffffff) != 0x448944894489) continue;
                p = bi + 1; dat = IbmLayout.DataByte(b, p); p += 16;
            }
            else
            {
                int w = (int)(d & 0xffff);
                if (w != idmark && !dmarks.Contains(w)) continue;
                p = bi + 1;
                for (int i = 0; i < 8; i++) dat = (dat << 1) | (int)((d >> (14 - 2 * i)) & 1);
            }
            ushort crc = MfmDisk.Crc16(r.Fm ? (ushort)0xffff : (ushort)0xcdb4, dat);
            if (dat == 0xfe)
            {
                if (p + 96 > b.Length) break;
                var s = new int[6];
                for (int i = 0; i < 6; i++) { s[i] = IbmLayout.DataByte(b, p + i * 16); if (i < 4) crc = MfmDisk.Crc16(crc, s[i]); }
                cur = null;
                if (crc != (s[4] << 8 | s[5])) continue;
                cur = r.Sectors.FirstOrDefault(x => x.C == s[0] && x.H == s[1] && x.R == s[2] && x.N == s[3]);
                if (cur is null) r.Sectors.Add(cur = new ScanSector { C = s[0], H = s[1], R = s[2], N = s[3] });
                idp = p; bi = p + 96 - 1; d = 0;
            }
            else if (dat >= 0xf8 && dat <= 0xfb && cur is not null)
            {
                // A data mark more than 1600 cells after its ID does not belong to it.
                if (p - idp > 1600) { cur = null; continue; }
                int size = cur.Size;
                if (p + (size + 2) * 16 > b.Length) break;
                var buf = new byte[size];
                for (int i = 0; i < size; i++) { buf[i] = (byte)IbmLayout.DataByte(b, p + i * 16); crc = MfmDisk.Crc16(crc, buf[i]); }
                if (crc == (IbmLayout.DataByte(b, p + size * 16) << 8 | IbmLayout.DataByte(b, p + size * 16 + 16)) && cur.Data is null)
                { cur.Data = buf; cur.Mark = dat; }
                cur = null; bi = p + (size + 2) * 16 - 1; d = 0;
            }
        }
    }
}

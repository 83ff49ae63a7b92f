using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// MSA-Abbilder des Atari ST: Erkennung, Entpacken in ein ST-Abbild und
/// Packen aus einem ST-Abbild (je Spur Länge, dann 0xE5-RLE).
/// </summary>
public static class MsaImage
{
    /// <summary>
    /// All ten header bytes must be present before they are read.
    /// </summary>
    public static bool IsMsa(byte[] d) => d.Length >= 10 && d[0] == 0x0E && d[1] == 0x0F;

    /// <summary>Entpackt ein MSA-Abbild in ein rohes ST-Abbild.</summary>
    public static byte[] ToSt(byte[] msa)
    {
        if (!IsMsa(msa)) throw new InvalidDataException("Kein MSA-Abbild (Kennung 0E 0F fehlt).");
        int spt = (msa[2] << 8) | msa[3];
        // The header stores the number of sides less one, so 1 is added to get a count.
        int sides = ((msa[4] << 8) | msa[5]) + 1;
        int start = (msa[6] << 8) | msa[7];
        int end = (msa[8] << 8) | msa[9];
        return ImageInspector.UnpackMsa(msa, spt, sides, start, end) ?? throw new InvalidDataException("MSA-Abbild beschädigt.");
    }

    /// <summary>Packt ein ST-Abbild in MSA: je Spur Länge, dann 0xE5-RLE-Daten.</summary>
    public static byte[] FromSt(byte[] st, int spt, int sides)
    {
        int spurLen = spt * 512;
        // A partial track group at the end of the image is dropped.
        int spuren = st.Length / (spurLen * sides);
        // The header holds sectors per track, sides−1, start track 0 and end track spuren−1, all
        // big-endian.
        var kopf = new List<byte>(st.Length / 2) { 0x0E, 0x0F, (byte)(spt >> 8), (byte)spt, 0, (byte)(sides - 1), 0, 0, (byte)((spuren - 1) >> 8), (byte)(spuren - 1) };
        var spur = new List<byte>(spurLen);
        for (int t = 0; t < spuren; t++)
            for (int sd = 0; sd < sides; sd++)
            {
                int off = (t * sides + sd) * spurLen;
                spur.Clear();
                for (int i = 0; i < spurLen;)
                {
                    byte b = st[off + i];
                    int run = 1;
                    while (i + run < spurLen && st[off + i + run] == b && run < 0xFFFF) run++;
                    // Runs shorter than 4 would grow as a 4-byte code, but 0xE5 must always be
                    // escaped because it marks a run.
                    if (run >= 4 || b == 0xE5)
                    { spur.Add(0xE5); spur.Add(b); spur.Add((byte)(run >> 8)); spur.Add((byte)run); i += run; }
                    else { spur.Add(b); i++; }
                }
                // If packing does not shrink the track, it is stored raw with length spurLen.
                if (spur.Count < spurLen)
                { kopf.Add((byte)(spur.Count >> 8)); kopf.Add((byte)spur.Count); kopf.AddRange(spur); }
                else { kopf.Add((byte)(spurLen >> 8)); kopf.Add((byte)spurLen); kopf.AddRange(new ArraySegment<byte>(st, off, spurLen)); }
            }
        return kopf.ToArray();
    }
}

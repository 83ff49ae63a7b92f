/*
 * Adds or removes the 16-byte ATR header around a raw Atari disk image with 128-byte sectors.
 */
using System.IO;

namespace RetroFluxer.Services;

/// <summary>
/// ATR-Container: 16-Byte-Header (Kennung, Größe in Paragraphen, Sektorgröße) vor dem
/// rohen XFD-Diskimage.
/// </summary>
public static class AtrImage
{
    public static bool IsAtr(byte[] d) => d.Length >= 16 && d[0] == 0x96 && d[1] == 0x02;

    public static byte[] Wrap(byte[] img, int sectorSize = 128)
    {
        // Example: 720 sectors of 128 bytes make 92160 bytes, 5760 paragraphs (0x1680), stored as
        // 0x80, 0x16 in bytes 2–3 and 0 in byte 6; bytes 7–15 stay zero.
        long paragraphs = img.Length / 16;            // 16 Byte je Paragraph
        var atr = new byte[16 + img.Length];
        atr[0] = 0x96; atr[1] = 0x02;
        atr[2] = (byte)paragraphs; atr[3] = (byte)(paragraphs >> 8);
        atr[4] = (byte)sectorSize; atr[5] = (byte)(sectorSize >> 8);
        atr[6] = (byte)(paragraphs >> 16);
        Array.Copy(img, 0, atr, 16, img.Length);
        return atr;
    }

    public static byte[] Unwrap(byte[] atr)
    {
        // Data without the signature comes back unchanged; otherwise only 128-byte sectors pass,
        // and a copy without the header is returned.
        if (!IsAtr(atr)) return atr;
        int sectorSize = atr[4] | (atr[5] << 8);
        if (sectorSize != 128)
            throw new InvalidDataException($"ATR mit {sectorSize}-Byte-Sektoren (Double Density) wird nicht unterstützt.");
        return atr.AsSpan(16).ToArray();
    }
}

using System;
using System.IO;

namespace RetroFluxer.Services;

/// <summary>
/// Erkennt und verpackt das ATR-Format der Atari-Emulatoren (Altirra, Atari++ …):
/// eine 16-Byte-Kopfzeile (Sign 0x0296), danach reine Sektordaten.
///
/// Single Density nutzt 128-Byte-Sektoren — und denselben Datensatz wie ein
/// 90-KB-DOS-2.0-Image. Nur die Verpackung (und damit in der Regel die Endung)
/// unterscheidet sie. Double-Density-ATRs (256-Byte-Sektoren) werden beim
/// Entpacken abgelehnt.
/// </summary>
public static class AtrImage
{
    public static bool IsAtr(byte[] d) => d.Length >= 16 && d[0] == 0x96 && d[1] == 0x02;

    public static byte[] Wrap(byte[] img, int sectorSize = 128)
    {
        // The size is stored in 16-byte paragraphs, so a 92160-byte image gives 5760, and any
        // remainder under 16 bytes is dropped.
        long paras = img.Length / 16;
        var a = new byte[16 + img.Length];
        a[0] = 0x96; a[1] = 0x02;               // Signature 0x0296, LSB zuerst
        a[2] = (byte)paras; a[3] = (byte)(paras >> 8);   // low word of size (paragraphs)
        a[4] = (byte)sectorSize; a[5] = (byte)(sectorSize >> 8);
        a[6] = (byte)(paras >> 16);             // high part of size (paragraphs)
        Array.Copy(img, 0, a, 16, img.Length);
        return a;
    }

    public static byte[] Unwrap(byte[] atr)
    {
        // Input without the signature comes back as the same array, not a copy.
        if (!IsAtr(atr)) return atr;
        // The sector size is read little-endian from bytes 4 and 5.
        int ss = atr[4] | (atr[5] << 8);
        if (ss != 128)
            throw new InvalidDataException(
                $"ATR mit {ss}-Byte-Sektoren (Double Density) wird nicht unterstützt.");
        return atr.AsSpan(16).ToArray();
    }
}

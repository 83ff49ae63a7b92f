/*
 * Converts D64 and D71 sector images into G64 tracks and collects decoded reads back into a D71
 * image. Both encoders check the image size, take the ID bytes from track 18 and encode each track
 * through EncodeTrack and Gcr. The result is a dictionary keyed by half-track index, handed to
 * G64.Build. D71FromReads copies decoded sectors into a zero-filled image and counts those it
 * cannot fill. Offset locates a track's sectors in the flat image for all three.
 */
using System.IO;
namespace RetroFluxer.Services;

/// <summary>GCR-Encoder: D64-/D71-Bytes → GCR-Spuren mit Lückenbytes
/// zwischen den Sektoren.</summary>
public static class D64Gcr
{
    public const int D64Bytes = 174848;
    public static int? TracksOf(long length) => length is 174848 or 175531 ? 35
        : length is 196608 or 197376 ? 40 : null;

    public static byte[] ToG64(byte[] d64)
    {
        if (TracksOf(d64.Length) is not int tracks)
            throw new InvalidDataException($"Kein D64 ({d64.Length:N0} Byte).");
        int off18 = Offset(18);
        // Bytes 0xA2 and 0xA3 of track 18's first block become id1 and id2 in every sector header
        // on every track.
        byte id1 = d64[off18 + 0xA2], id2 = d64[off18 + 0xA3];
        var tk = new Dictionary<int, (byte[], int)>();
        for (int t = 1; t <= tracks; t++)
        {
            // The track's speed zone is stored with it and also selects the byte count and gap
            // length inside EncodeTrack.
            int sp = G64.StandardSpeed(t);
            tk[(t - 1) * 2] = (EncodeTrack(d64, Offset(t), t, t, id1, id2, sp), sp);
        }
        return G64.Build(tk);
    }

    // ── D71 (70-Spur-Diskette) ────────────────────────────────────────────
    // 349.696 Byte (351.062 mit Fehlerbytes) = die 35 Spuren der Vorderseite,
    // gefolgt von den 35 der Rückseite ab Byte 174.848.
    public static int? D71TracksOf(long length) =>
        length is 349696 or 351062 ? 70 : null;

    /// <summary>
    /// Both sides take their ID bytes from the front side's track 18, and each side becomes its own
    /// G64.
    /// </summary>
    public static (byte[] Side0, byte[] Side1) D71ToG64(byte[] d71)
    {
        if (D71TracksOf(d71.Length) is null)
            throw new InvalidDataException($"Kein D71 ({d71.Length:N0} Byte).");
        int off18 = Offset(18);
        byte id1 = d71[off18 + 0xA2], id2 = d71[off18 + 0xA3];
        var tk0 = new Dictionary<int, (byte[], int)>();
        var tk1 = new Dictionary<int, (byte[], int)>();
        for (int t = 1; t <= 35; t++)
        {
            int sp = G64.StandardSpeed(t);
            tk0[(t - 1) * 2] = (EncodeTrack(d71, Offset(t), t, t,
                id1, id2, sp), sp);
            // The back side starts at D64Bytes and uses track t's sector count, but its headers
            // carry t + 35, so back-side track 1 identifies itself as 36.
            tk1[(t - 1) * 2] = (EncodeTrack(d71, D64Bytes + Offset(t), t, t + 35,
                id1, id2, sp), sp);
        }
        return (G64.Build(tk0), G64.Build(tk1));
    }

    /// <summary>Zwei gelesene Seiten (je Spuren 1–35) zu einem D71 (349.696
    /// Byte, ohne Fehlerbytes); <paramref name="missing"/> zählt die fehlenden
    /// Sektoren.</summary>
    public static byte[] D71FromReads(C64ReadResult side0, C64ReadResult side1,
        out int missing)
    {
        var d71 = new byte[349696];
        missing = 0;
        // idOff sets the header track each side must show: side 0 expects t, side 1 expects t +
        // 35.
        foreach (var (r, baseOff, idOff) in new[] {
            (side0, 0, 1), (side1, D64Bytes, 36) })
        {
            for (int t = 1; t <= 35; t++)
            {
                Dictionary<int, byte[]>? secs = null;
                if (r.Tracks.TryGetValue((t - 1) * 2, out var read) && read.HasData)
                {
                    var (track, decoded) = G64.AnalyzeTrack(
                        (t - 1) * 2, read.Data, read.Zone);
                    // Sectors are taken only when the header track matches. A read from the wrong
                    // track counts every sector of that track as missing and leaves them zero.
                    if (track.HeaderTrack == t + idOff - 1) secs = decoded;
                }
                for (int s = 0; s < G64.StandardSectors(t); s++)
                    if (secs is not null && secs.TryGetValue(s, out var blk))
                        Array.Copy(blk, 0, d71, baseOff + Offset(t) + s * 256, 256);
                    else missing++;
            }
        }
        return d71;
    }
    private static int Offset(int track)
    {
        int off = 0;
        // Sums 256 bytes per standard sector over the tracks before the given one, so Offset(1) is
        // 0.
        for (int t = 1; t < track; t++) off += G64.StandardSectors(t) * 256;
        return off;
    }

    private static readonly byte[] NibbleToGcr =
    [
        0b01010, 0b01011, 0b10010, 0b10011, 0b01110, 0b01111, 0b10110, 0b10111,
        0b01001, 0b11001, 0b11010, 0b11011, 0b01101, 0b11101, 0b11110, 0b10101,
    ];
    /// <summary>Bytes je Umdrehung nach Drehzahlzone (0–3).</summary>
    private static readonly int[] TrackBytes = [6250, 6666, 7142, 7692];
    /// <summary>Lückenbytes zwischen Sektoren nach Drehzahlzone.</summary>
    private static readonly int[] SectorGap = [10, 13, 19, 9];

    /// <summary>Ein D64-Sektor wird mit Header-Block (Label, ID), Data-Block
    /// (256 Datenbytes + XOR-Prüfsumme) und Lückenbytes ($55) codiert; die
    /// Länge folgt der Drehzahlzone.</summary>
    private static byte[] EncodeTrack(byte[] d64, int off, int posTrack,
        int track, byte id1, byte id2, int zone)
    {
        var o = new List<byte>(TrackBytes[zone]);
        int count = G64.StandardSectors(posTrack);
        var raw = new List<byte>(260);
        for (int s = 0; s < count; s++)
        {
            // Block-Label: Sync, Info-Bytes
            o.AddRange([0xFF, 0xFF, 0xFF, 0xFF, 0xFF]);
            raw.Clear();
            // The header checksum is the XOR of sector, track and both ID bytes. With the two 0x0F
            // bytes this makes eight raw bytes, which Gcr turns into 10.
            raw.AddRange([8, (byte)(s ^ track ^ id2 ^ id1),
                (byte)s, (byte)track, id2, id1, 0x0F, 0x0F]);
            Gcr(raw, o);
            for (int i = 0; i < 9; i++) o.Add(0x55); // Header-Gap

            // Daten-Block: Sync, 256 Bytes + XOR-Prüfsumme
            o.AddRange([0xFF, 0xFF, 0xFF, 0xFF, 0xFF]);
            // Data block: marker 7, 256 sector bytes, their XOR sum and two zeros, 260 bytes that
            // Gcr encodes as 325.
            raw.Clear(); raw.Add(7); byte sum = 0;
            for (int d = 0; d < 256; d++)
            {
                byte b = d64[off + s * 256 + d];
                raw.Add(b); sum ^= b;
            }
            raw.Add(sum); raw.Add(0); raw.Add(0); // Prüfsumme + 2 Füllbytes
            Gcr(raw, o);

            for (int i = 0; i < SectorGap[zone]; i++) o.Add(0x55); // Sektor-Gap
        }
        // Auf die Spurlänge der Zone auffüllen bzw. kürzen
        while (o.Count < TrackBytes[zone]) o.Add(0x55);
        // Truncation cuts the tail of the last sector when the encoded sectors exceed the zone's
        // track length.
        if (o.Count > TrackBytes[zone]) o.RemoveRange(TrackBytes[zone], o.Count - TrackBytes[zone]);
        return o.ToArray();
    }

    /// <summary>
    /// Packs each group of four raw bytes into 40 bits, two five-bit codes per byte looked up by
    /// high and low nibble. The bits are written as five bytes, most significant first. A short
    /// final group would be padded with zero bytes, but 8 and 260 are multiples of four.
    /// </summary>
    private static void Gcr(List<byte> raw, List<byte> o)
    {
        for (int i = 0; i < raw.Count; i += 4)
        {
            ulong c = 0;
            for (int k = 0; k < 4; k++)
            {
                byte b = i + k < raw.Count ? raw[i + k] : (byte)0;
                c = (c << 10) | ((ulong)NibbleToGcr[b >> 4] << 5) | NibbleToGcr[b & 0xF];
            }
            for (int k = 4; k >= 0; k--) o.Add((byte)(c >> (k * 8)));
        }
    }
}

/// <summary>Eine Spur mit Hardware-Sektoren in IBM-Geometrie.</summary>
public sealed record ContainerTrack(int Cyl, int Head, IbmLayout Layout,
    Dictionary<IbmSector, byte[]> Data);

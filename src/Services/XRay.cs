/*
 * Holds the result of scanning a disk's tracks. Each XrayTrack carries per-angle bins, sector and
 * gap segments, and weak ranges. XrayDisk keys tracks by the cylinder and head they were read at,
 * and reruns Layout on every Put or PutAll. Layout infers the dominant encoding, whether cylinders
 * were stepped twice, the drive size, and the cylinder and side counts. Get, Tracks and the
 * geometry properties all depend on that inferred state.
 */
namespace RetroFluxer.Services;

using System.IO;

/// <summary>
/// XRay-Auswertung einer Disk: alle Spuren als Bit-Stream → welche Bereiche gelesen wurden,
/// welche Sektornummern erkannt.
/// </summary>
public sealed record XraySegment(XrayKind Kind, double Start, double End)
{
    public int Sector { get; init; } = -1;
    public int Size { get; init; }
    public int HeaderCyl { get; init; } = -1;
    public int Good { get; init; }
    public int Seen { get; init; }
    public bool SameBad { get; init; }
    public bool Deleted { get; init; }
    public bool NoData { get; init; }
    public int Bits { get; init; }
    public bool Rescued { get; init; }
    /// <summary>
    /// An Error segment counts as data only when it carries a size.
    /// </summary>
    public bool IsData => Kind is XrayKind.Good or XrayKind.DataEven or XrayKind.DataOdd or XrayKind.Demanded || Kind == XrayKind.Error && Size > 0;
    /// <summary>
    /// Angles are in revolutions; also testing a+1 catches segments running past the index, e.g.
    /// Start 0.95, End 1.05 contains 0.02.
    /// </summary>
    public bool Contains(double a) => a >= Start && a < End || a + 1 >= Start && a + 1 < End;
}

public sealed class XrayTrack
{
    public const int Bins = 7200;                                   // volle Umdrehung in Bins
    public int Cyl, Head;
    public bool Unformatted, Gcr;
    public double RevSeconds, CellUs;
    public int Revs, SectorsOk, SectorsTotal;
    public FluxTrack? GcrFlux;                                       // C64: das Flux fürs Analyse-Gremium
    public string Encoding = "";
    public XrayKind[] Kinds = new XrayKind[Bins];
    public byte[] Level = new byte[Bins];
    public List<XraySegment> Segments = new();
    public List<(double Start, double End)> Weak = new();
    /// <summary>
    /// 500 for non-GCR, 1000 for GCR, divided by the cell length; e.g. CellUs 2 on MFM gives 250,
    /// and a zero cell gives 0.
    /// </summary>
    public double Kbps => CellUs <= 0 ? 0 : (Gcr ? 1000 : 500) / CellUs;
    /// <summary>
    /// Most frequent header cylinder among the segments, or null when no segment read one.
    /// </summary>
    public int? HeaderCyl => Segments.Where(s => s.HeaderCyl >= 0).GroupBy(s => s.HeaderCyl).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
    public TrackReport Report = new();

    /// <summary>der Segment-Stapel an einem Winkel — Lücke schlägt Daten</summary>
    public XraySegment? At(double a) => Segments.Where(s => s.Contains(a)).OrderBy(s => s.IsData ? 1 : 0).FirstOrDefault();
}

public sealed class XrayDisk
{
    public XraySource Source;
    public string Title = "";
    public string? Protection;
    /// <summary>
    /// Keyed by the cylinder as read, which is the doubled number when Step is 2.
    /// </summary>
    readonly Dictionary<(int Cyl, int Head), XrayTrack> _tracks = new();
    public int Count => _tracks.Count;
    public int Step { get; private set; } = 1;                      // Doppelspur-Lesung: Spurnummer *2 (0,2,4,…)
    public int Cyls { get; private set; } = 80;
    public int Sides { get; private set; } = 2;
    /// <summary>40/80-Spur-5,25″</summary>
    public bool Is525 { get; private set; }
    public string Encoding { get; private set; } = "";
    public bool C64 => Encoding == "CBM-GCR";
    public string AnalysisSystem => C64 ? "c64" : Encoding is "IBM-MFM" or "IBM-FM" ? "atari" : "amiga";
    /// <summary>C64-GCR-Spuren als FluxTrack für das Analyse-Gremium</summary>
    public List<(int HalfTrack, FluxTrack Flux)> C64Tracks() => _tracks.Values.Where(t => t.GcrFlux is not null)
        .Select(t => (HalfTrack: t.Cyl * 2 / Step, Flux: t.GcrFlux!)).Where(x => x.HalfTrack <= 82 && (x.HalfTrack % 2 == 0 || x.HalfTrack == 69)).ToList();
    public void Put(XrayTrack t)
    {
        // An equal sector count also replaces the old track.
        if (_tracks.TryGetValue((t.Cyl, t.Head), out var old) && old.SectorsOk > t.SectorsOk) return;   // Retry ersetzt nur, wenn nicht schlechter
        _tracks[(t.Cyl, t.Head)] = t;
        Layout();
    }
    /// <summary>
    /// Unlike Put, overwrites unconditionally and runs Layout once after all tracks.
    /// </summary>
    public void PutAll(IEnumerable<XrayTrack> ts) { foreach (var t in ts) _tracks[(t.Cyl, t.Head)] = t; Layout(); }
    /// <summary>
    /// Takes a logical cylinder and scales it by Step to find the stored track.
    /// </summary>
    public XrayTrack? Get(int cyl, int head) => _tracks.GetValueOrDefault((cyl * Step, head));
    /// <summary>
    /// Odd physical cylinders under Step 2, and tracks beyond Cyls or Sides, are left out.
    /// </summary>
    public IEnumerable<XrayTrack> Tracks => _tracks.Values.Where(t => t.Cyl % Step == 0 && t.Cyl / Step < Cyls && t.Head < Sides).OrderBy(t => t.Cyl).ThenBy(t => t.Head);
    void Layout()
    {
        var all = _tracks.Values;
        // Encoding: MUSS vor Step entschieden werden
        Encoding = all.Where(t => t.Encoding != "").GroupBy(t => t.Encoding).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key ?? "";
        bool c64 = C64;
        // Formatcyl aus echten Headern: Fraktion, die auf cyl/2 vs. cyl schließt (alle Köpfe)
        int even = 0, odd = 0;
        // Cylinder 0 is skipped because 0/2 equals 0 and cannot tell the cases apart; e.g.
        // cylinder 10 with header 5 votes even, header 10 votes odd, each plus 1 on C64.
        foreach (var t in all.Where(t => t.Cyl >= 2 && t.Cyl % 2 == 0))
            if (t.HeaderCyl is int hc) { if (hc == t.Cyl / 2 + (c64 ? 1 : 0)) even++; else if (hc == t.Cyl + (c64 ? 1 : 0)) odd++; }
        // A tie keeps single stepping.
        Step = even > odd ? 2 : 1;
        var main = all.Where(t => !t.Unformatted && t.Cyl % Step == 0).ToList();
        int max = main.Count == 0 ? 0 : main.Max(t => t.Cyl / Step);
        double avgRev = all.Average(t => t.RevSeconds);
        // schnelle MFM-Disk mit kurzer Zelle MUSS vor Is525 geprüft werden
        bool amiDouble = Encoding == "IBM-MFM" && avgRev < 0.18 && main.Any(t => t.CellUs > 0 && t.CellUs < 1.4);
        bool gcr = Encoding == "Apple-GCR";
        // Mac-GCR hat 80 Spuren
        Is525 = c64 || Step == 2 || amiDouble || gcr || Encoding == "IBM-FM"
                || (Source != XraySource.ScpFile && max < 43 && Encoding != "Macintosh-GCR");
        bool n44 = Is525 && !amiDouble && max < 44;
        // The floor is 35 or 40 cylinders for small 5.25″ reads, otherwise 80, but never below
        // max+1; e.g. max 41 on 5.25″ gives 42.
        Cyls = Math.Max(n44 ? (c64 || gcr ? 35 : 40) : 80, max + 1);   // 35-Spur-5,25″
        // Two sides if any head-1 track exists, or if fewer than four tracks are known and the
        // format is neither C64 nor Apple GCR.
        Sides = main.Any(t => t.Head == 1) || (main.Count < 4 && !c64 && !gcr) ? 2 : 1;
    }

    // Geometrie — 3,5": 43 mm außen, 12,6 hub, Spur0 39,6, 135 tpi; 5,25": 65 mm, Hub 14,3,
    // Spur0 57,15; 48 tpi = 0,5292 mm Spurabstand, 96 tpi = 0,2646.
    public double OuterMm => Is525 ? 65.1 : 43;
    public double HubMm => Is525 ? 14.3 : 12.6;
    public double Track0Mm => Is525 ? 57.15 : 39.6;
    public double PitchMm => Is525 ? (Cyls <= 44 ? 0.5292 : 0.2646) : 0.1873;
    public int SectorsOk => Tracks.Sum(t => t.SectorsOk);
    public int SectorsTotal => Tracks.Sum(t => t.SectorsTotal);
    /// <summary>eine Spur-Bezeichnung für alle Ansichten</summary>
    public string TrackName(int cyl, int head) => C64 && Sides == 1 ? Loc.TrF($"Spur {cyl + 1}") : Loc.TrF($"Spur {(C64 ? cyl + 1 : cyl)} · Seite {head}");
}

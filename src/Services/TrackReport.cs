namespace RetroFluxer.Services;

/// <summary>What the analysis of one track found: its format, speed and length, and what is not
/// standard about it. Notes start with fixed words that the readers look for ("lange Spur",
/// "Weak", "Dichte", "Sektor…", "Sektorköpfe melden", "nur …").</summary>
public sealed class TrackReport
{
    public int Cyl, Head, Revs;
    /// <summary>"cyl.head", "Spur n" on the C64, or "Halbspur …" for a half track.</summary>
    public string Name = "";
    public string Format = "";
    public double Rpm;
    /// <summary>Length of the track against the standard length, in percent (0 = standard).</summary>
    public double LengthPct;
    /// <summary>Largest deviation of the bit cell from the track's own, in percent.</summary>
    public double DensityDev;
    /// <summary>Stretches written at another density, in percent of a revolution.</summary>
    public List<(double Start, double End, double Dev)> Zones = new();
    /// <summary>Bit cells that differ between revolutions.</summary>
    public int Unstable;
    /// <summary>Weak stretches and the bytes in them.</summary>
    public int Windows, WeakBytes;
    public bool Unformatted, Standard;
    public List<string> Notes = new();

    /// <summary>A formatted track that is not standard.</summary>
    public bool Anomalous => !Unformatted && !Standard;

    /// <summary>How the track map shows the track, as the analysis headline counts it: standard,
    /// own format, conspicuous or unformatted.</summary>
    public TrackState State => Unformatted ? TrackState.Skipped : Standard ? TrackState.Good
        : Format == "eigenes Format" ? TrackState.Custom : TrackState.Protected;

    public string Detail => Notes.Count > 0 ? string.Join("; ", Notes) : Format;
}

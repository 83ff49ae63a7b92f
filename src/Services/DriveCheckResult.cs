namespace RetroFluxer.Services;

/// <summary>Rating of one measurement of the drive check, from not rated to bad.</summary>
public enum CheckLevel { None, Good, Fair, Bad }

/// <summary>One measurement of the drive check with its value, rating and advice.</summary>
public sealed record CheckLine(string Id, string Name, string Value, CheckLevel Level, string Hint);

/// <summary>The result of one drive check with one disk.</summary>
public sealed class DriveCheckResult
{
    public string Drive = "";
    /// <summary>The encoding found on the disk, "" when none was recognised.</summary>
    public string Disk = "";
    public DateTime Time = DateTime.Now;
    /// <summary>Per track, the lowest good sector and where it starts in the revolution: a
    /// fingerprint of the disk.</summary>
    public Dictionary<(int Cyl, int Head), (int Sector, double Start)> Print = new();
    public List<CheckLine> Lines = new();

    /// <summary>The worst rating of all lines.</summary>
    public CheckLevel Level => Lines.Count == 0 ? CheckLevel.None : Lines.Max(l => l.Level);

    public CheckLine? Line(string id) => Lines.FirstOrDefault(l => l.Id == id);

    /// <summary>True when both runs measured the same disk: the same sectors lie at the same places
    /// on the tracks both have read.</summary>
    public bool SameDisk(DriveCheckResult other)
    {
        var both = Print.Keys.Where(other.Print.ContainsKey).ToList();
        if (both.Count == 0 || Disk != other.Disk) return false;
        return both.All(k =>
        {
            var (s1, a) = Print[k];
            var (s2, b) = other.Print[k];
            double d = Math.Abs(a - b) % 1;
            return s1 == s2 && Math.Min(d, 1 - d) < 0.01;
        });
    }
}

/*
 * Defines the entry record and the base that each disk filesystem derives from. Subclasses supply
 * listing, reading and the Do* edits. The base wraps each public edit in Change, which runs the
 * edit on the live image and puts back a clone if it throws. Names are checked against the
 * subclass's FixName, and clashes are found through Find with the subclass's Same. Open chooses
 * the subclass by extension, converting some formats first, and Save writes the image back through
 * a side file.
 */
using System.IO;

namespace RetroFluxer.Services;

/// <summary>Ein Eintrag im Dateisystem einer Floppy-Abbildung.</summary>
public sealed record FsEntry(string Name, bool IsDir, long Size, string Type, DateTime? Date,
    int Key, int Folder = 0, bool Locked = false);

/// <summary>Lesen und ändern, was auf einer formatierten Floppy-Abbildung liegt.</summary>
public abstract class DiskFs
{
    /// <summary>
    /// Supported searches this list for "*.ext;".
    /// </summary>
    public const string Pattern = "*.adf;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz;*.st;*.msa;*.stx;*.img;*.ima";

    /// <summary>Geladenes Abbild.</summary>
    protected byte[] D;

    protected DiskFs(byte[] d) => D = d;

    public abstract string Title { get; }
    public abstract string System { get; }
    public abstract int Root { get; }
    public abstract bool HasFolders { get; }
    public abstract (long Free, long Total) Space { get; }
    public abstract int MaxName { get; }

    public abstract List<FsEntry> List(int folder);
    public abstract byte[] Read(FsEntry e);
    public abstract string FixName(string name, bool folder = false);
    protected abstract void DoAdd(int folder, string name, byte[] data, string type);
    protected abstract void DoDelete(int folder, FsEntry e);
    protected abstract void DoRename(int folder, FsEntry e, string name);
    protected abstract void DoTitle(string name);

    /// <summary>
    /// Returns the live array, not a copy.
    /// </summary>
    public byte[] Image => D;

    /// <summary>Ersetzt das Abbild hinter dem Rücken des Dateisystems.</summary>
    public void Restore(byte[] image) => D = image;

    /// <summary>Gesetzt, wenn das Abbild zwar lesbar, aber nicht sicher änderbar ist.</summary>
    public string ReadOnly { get; protected set; }

    public virtual bool CanMove => false;

    /// <summary>Name der Datei, wenn sie auf die Festplatte geholt wird.</summary>
    public virtual string HostName(FsEntry e) => DeletedFiles.Safe(e.Name);

    protected virtual int DoMakeDir(int folder, string name) =>
        throw new DiskFsException(Loc.Tr("Dieses Dateisystem kennt keine Ordner."));

    protected virtual void DoMove(FsEntry e, int by) { }

    /// <summary>
    /// Relists the folder on each call and leaves case folding to Same.
    /// </summary>
    public FsEntry Find(int folder, string name) => List(folder).FirstOrDefault(e => Same(e.Name, name));

    protected virtual bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // Jede Änderung läuft auf dem Abbild; schlägt sie fehl, gilt wieder der Stand davor.
    private T Change<T>(Func<T> f)
    {
        if (ReadOnly != null) throw new DiskFsException(ReadOnly);
        // The full clone lets every partial write of a failed edit be undone.
        var backup = (byte[])D.Clone();
        try
        {
            return f();
        }
        catch (Exception ex)
        {
            D = backup;
            // These exceptions come from pointers leading outside the image, so they are reported
            // as damage. Other exceptions pass on unchanged after the rollback.
            if (ex is IndexOutOfRangeException or ArgumentException)
                throw new DiskFsException(Loc.Tr("Das Dateisystem im Abbild ist beschädigt."));
            throw;
        }
    }

    public void Add(int folder, string name, byte[] data, string type = "", bool replace = false) => Change(() =>
    {
        CheckName(name);
        var old = Find(folder, name);
        if (old is not null)
        {
            // Only files can be replaced. Because the old file is deleted inside the same Change,
            // a failing DoAdd brings it back.
            if (!replace || old.IsDir)
                throw new DiskFsException(Loc.TrF($"„{name}“ gibt es auf der Diskette schon."));
            DoDelete(folder, old);
        }
        DoAdd(folder, name, data, type);
        return 0;
    });

    public int MakeDir(int folder, string name) => Change(() =>
    {
        CheckName(name);
        if (Find(folder, name) != null)
            throw new DiskFsException(Loc.TrF($"„{name}“ gibt es auf der Diskette schon."));
        return DoMakeDir(folder, name);
    });

    public void Delete(int folder, FsEntry e) => Change(() => { DeleteTree(folder, e, 0); return 0; });

    private void DeleteTree(int folder, FsEntry e, int depth)
    {
        // A locked entry anywhere aborts the whole delete, and Change rolls back what was already
        // removed.
        if (e.Locked)
            throw new DiskFsException(Loc.TrF($"„{e.Name}“ lässt sich nicht ändern ({Loc.TrText(e.Type)})."));
        // More than 40 levels is taken as a looping folder structure.
        if (depth > 40)
            throw new DiskFsException(Loc.Tr("Das Dateisystem im Abbild ist beschädigt."));
        if (e.IsDir)
            while (List(e.Folder) is { Count: > 0 } items)
                DeleteTree(e.Folder, items[0], depth + 1);
        DoDelete(folder, e);
    }

    public void Rename(int folder, FsEntry e, string name) => Change(() =>
    {
        CheckName(name);
        var other = Find(folder, name);
        // An entry may keep a name that Same matches, for example when only the case changes.
        if (other is not null && other.Key != e.Key)
            throw new DiskFsException(Loc.TrF($"„{name}“ gibt es auf der Diskette schon."));
        DoRename(folder, e, name);
        return 0;
    });

    public void SetTitle(string name) => Change(() => { DoTitle(name); return 0; });

    public void Move(FsEntry e, int by) => Change(() => { DoMove(e, by); return 0; });

    private void CheckName(string name)
    {
        if (name.Length == 0) throw new DiskFsException(Loc.Tr("Der Name ist leer."));
        // A name is valid only if FixName returns it unchanged; otherwise the message suggests the
        // fixed form.
        string fixedName = FixName(name, true);
        if (fixedName != name)
            throw new DiskFsException(Loc.TrF($"„{name}“ ist auf dieser Diskette kein gültiger Name. Möglich wäre „{fixedName}“."));
    }

    protected static DiskFsException Full() => new(Loc.Tr("Auf der Diskette ist nicht genug Platz."));

    protected static string Trim(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>Alle Einträge unter einem Ordner, mit Pfad.</summary>
    public IEnumerable<(string Path, FsEntry Entry)> Walk(int folder, string prefix = "", int depth = 0)
    {
        // Lazily yields each entry with its slash-joined path before descending. Locked folders
        // and levels beyond 40 are not entered.
        foreach (var e in List(folder))
        {
            yield return (prefix + e.Name, e);
            if (e.IsDir && !e.Locked && depth < 40)
                foreach (var c in Walk(e.Folder, prefix + e.Name + "/", depth + 1))
                    yield return c;
        }
    }

    /// <summary>
    /// ".ima" ends the pattern without a semicolon, so it needs its own check.
    /// </summary>
    public static bool Supported(string path) =>
        Pattern.Contains("*" + Path.GetExtension(path).ToLowerInvariant() + ";")
        || Path.GetExtension(path).ToLowerInvariant() == ".ima";

    public static DiskFs Open(string path, out string saveExt, out int missing)
    {
        var data = File.ReadAllBytes(path);
        missing = 0;
        // Tells the caller which format to save. It changes where the image was converted, for
        // example .g64 to .d64 and .stx to .st.
        saveExt = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            switch (saveExt)
            {
                case ".adf":
                    return new AmigaFs(data);
                case ".d64":
                case ".d71":
                case ".d81":
                    return new CbmFs(data, saveExt == ".d64" ? 1541 : saveExt == ".d71" ? 1571 : 1581);
                case ".g64":
                case ".nib":
                case ".nbz":
                    var g64 = G64.Parse(data) ?? throw new DiskFsException(Loc.Tr("Das Abbild ist beschädigt."));
                    saveExt = ".d64";
                    // missing is passed out from ToD64; every other format leaves it 0.
                    return new CbmFs(g64.ToD64(out missing), 1541);
                case ".st":
                    return new FatFs(data, false);
                case ".msa":
                    return new FatFs(MsaImage.ToSt(data), false);
                case ".stx":
                    saveExt = ".st";
                    return new FatFs(StxImage.SectorImage(StxImage.Parse(data)), false);
                case ".img":
                case ".ima":
                    return new FatFs(data, true);
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or InvalidDataException)
        {
            // Malformed data while parsing is reported as a damaged filesystem. A DiskFsException
            // from the constructors passes through.
            throw new DiskFsException(Loc.Tr("Das Dateisystem im Abbild ist beschädigt."));
        }
        // Reached for every extension without a case above.
        throw new DiskFsException(Loc.Tr("Dateien lassen sich nur in Abbildern von Amiga, Commodore, Atari ST und PC bearbeiten."));
    }

    /// <summary>Schreibt erst in eine Nebendatei und ersetzt dann das Ziel.</summary>
    public void Save(string path)
    {
        var bytes = D;
        if (Path.GetExtension(path).Equals(".msa", StringComparison.OrdinalIgnoreCase))
        {
            // Sectors per track and sides are read little-endian from the boot sector. The length
            // must be a whole number of tracks, for example of 9 × 2 × 512 bytes.
            int sectors = D[24] | D[25] << 8;
            int sides = D[26] | D[27] << 8;
            if (sectors is < 1 or > 40 || sides is < 1 or > 2 || D.Length % (sectors * sides * 512) != 0)
                throw new DiskFsException(Loc.Tr("Die Geometrie passt nicht zu MSA. Bitte als ST speichern."));
            bytes = MsaImage.FromSt(D, sectors, sides);
        }
        // Moving a finished side file over the target keeps the old file if writing fails. The
        // finally removes any leftover side file.
        string tmp = path + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, true);
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }
}

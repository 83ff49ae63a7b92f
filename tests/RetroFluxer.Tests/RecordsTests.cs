using System.IO.Compression;
using RetroFluxer.Services;

namespace RetroFluxer.Tests;

/// <summary>What the program keeps for the user: the protection database with the copy advice,
/// the exported settings and the problem report.</summary>
public class RecordsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rf-rec").FullName;

    public void Dispose()
    {
        Directory.Delete(_dir, true);
        // Save and Record write the protection database beside the test binaries; deleting it
        // keeps other tests from seeing these entries.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "RetroFluxer.kopierschutz.json"));
    }

    [Fact]
    public void ProtectionDbRemembersWhatRanAndTheAdviceFollowsIt()
    {
        var report = new ProtectionReport { System = "c64", Level = 2, Headline = "Vorpal" };
        // With no database entry, a level-2 C64 protection leads to raw advice.
        Assert.True(CopyAdvisor.Advise("c64", report).Raw);

        var entry = ProtectionDb.FromReport(report, "Summer Games");
        entry.Runs.Add(new CopyRun { When = DateTime.Now, Raw = false, Method = "D64", Result = "läuft" });
        ProtectionDb.Save([entry]);
        var all = ProtectionDb.Load();
        // The title match ignores case, doubled spaces and punctuation, but not the system.
        Assert.Same(all.Single(), ProtectionDb.FindTitle(all, "c64", "summer  games!") ?? throw new Exception("not found"));
        Assert.Null(ProtectionDb.FindTitle(all, "amiga", "Summer Games"));

        var advice = CopyAdvisor.Advise("c64", report, "Summer Games");
        Assert.True(advice.FromDb);
        Assert.False(advice.Raw);
    }

    // The copy wizard (CopyWizardWindow.Analyze after MainWindow.WizAnalyzeAsync): a C64 disk read
    // on the stand-in, its report and the advice for its title; a copy recorded as not running
    // (CopyAdvisor.Record) turns the next advice for that title.
    [Fact]
    public void CopyWizardAdvisesANormalCopyOfAStandardDiskAndRemembersWhatDidNotRun()
    {
        using var standIn = new DeviceStandIn();
        C64Disk.Write(standIn.Port, "A", false, G64.Parse(D64Gcr.ToG64(BlankImage.D64("WIZARD", "W1")))!, null,
            CopyProtections.None, false, _ => { }, () => false);
        var res = C64Disk.Read(standIn.Port, "A", false, CopyProtections.Auto, _ => { }, () => false);
        var g = G64.Parse(res.G64)!;
        var report = ProtectionCheck.FromC64(g, res);
        var title = ImageInspector.DiskName(g.ToD64(out _))!;

        var advice = CopyAdvisor.Advise("c64", report, title);
        Assert.Equal((false, "Normale Kopie (D64)", false), (advice.Raw, advice.Method, advice.FromDb));

        // One copy recorded as not running turns the advice for this title to raw, taken from the
        // database.
        CopyAdvisor.Record(new WizardOutcome { SystemId = "c64", Title = title, Method = advice.Method, Copied = true, Result = "läuft nicht" }, report, "1.0");
        advice = CopyAdvisor.Advise("c64", report, title);
        Assert.Equal((true, true), (advice.Raw, advice.FromDb));
    }

    [Fact]
    public void SettingsExportAndImportAndAForeignFileIsRefused()
    {
        var s = new AppSettings { LastSystem = "atari", Retries = 7 };
        s.GetSystem("atari").Format = "atarist.720";
        var path = Path.Combine(_dir, "config.json");
        s.ExportConfiguration(path);
        var back = AppSettings.ReadConfiguration(path);
        Assert.Equal(7, back.Retries);
        Assert.Equal("atarist.720", back.GetSystem("atari").Format);

        // JSON that the export did not write is refused even when its keys are settings keys.
        File.WriteAllText(path, """{ "LastSystem": "spectrum" }""");
        Assert.Throws<InvalidDataException>(() => AppSettings.ReadConfiguration(path));
    }

    [Fact]
    public void ProblemReportSavesCleanedTextsAndTheFlux()
    {
        var scp = Path.Combine(_dir, "capture.scp");
        File.WriteAllBytes(scp, [1, 2, 3]);
        var settings = ProblemReport.SettingsText(new SystemSettings { Folder = @"C:\Users\someone\Disks", Format = "ibm.1440" });
        var zip = Path.Combine(_dir, "report.zip");
        // The whitespace-only entry is dropped and the flux is stored as flux.scp. The user name
        // in the folder path must not reach the report.
        ProblemReport.Save(zip, [("log.txt", "line one\nline two"), ("settings.json", settings), ("empty.txt", " ")], scp);
        using var z = ZipFile.OpenRead(zip);
        Assert.Equal(["log.txt", "settings.json", "flux.scp"], z.Entries.Select(e => e.FullName));
        using var r = new StreamReader(z.GetEntry("settings.json")!.Open());
        var text = r.ReadToEnd();
        Assert.DoesNotContain("someone", text);
        Assert.Contains("ibm.1440", text);
    }
}

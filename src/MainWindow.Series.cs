using System;
using System.Collections.Generic;
using System.Media;
using System.Threading.Tasks;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow
{
    // ============================================================
    //  Serie: Diskettenwechsel
    // ============================================================

    /// <summary>Eine Diskette der Serie löschen oder formatieren, das Ergebnis
    /// in die Liste schreiben und zählen.</summary>
    /// <returns>Neuer Stand der guten und schlechten Disketten.</returns>
    private async Task<(int Good, int Bad)> SeriesDiskAsync(SeriesWriteJob job,
        bool fmt, List<string> lines, int good, int bad)
    {
        job.Set(false, "");
        try {
            // When _seriesWork is set, it replaces the default erase for each disk.
            job.Ok = await (_seriesWork ?? EraseOneAsync)(fmt);
        }
        catch (Exception ex) {
            job.Set(false, Loc.TrText(ex.Message));
            _timer.Stop();
            SetDriveLed(DriveLed.Error);
        }
        // The disk number counts from 1. After 2 good and 1 bad disk, this one is number 4.
        int num = good + bad + 1;
        // This is checked before a plain failure, so a stopped, failed disk gets the abort text
        // instead of the job's error text.
        if (job.Stop && !job.Ok) {
            lines.Add(Loc.TrF($"✗ Diskette {num}: abgebrochen – sie ist unvollständig"));
            bad++;
        }
        else if (job.Ok) {
            good++;
            lines.Add(fmt
                ? Loc.TrF($"✓ Diskette {num}: formatiert")
                : Loc.TrF($"✓ Diskette {num}: gelöscht"));
        }
        else {
            bad++;
            lines.Add(Loc.TrF($"✗ Diskette {num}: {(job.Text.Length > 0 ? job.Text : Loc.Tr("nicht fertig"))}"));
        }
        Log(lines[lines.Count - 1], true, !job.Ok);
        // Erasing sounds on both outcomes, but formatting sounds only on failure. A stopped series
        // stays silent.
        if (_s.PlaySound && !job.Stop && (!fmt || !job.Ok))
            (job.Ok ? SystemSounds.Asterisk : SystemSounds.Hand).Play();
        return (good, bad);
    }

    /// <summary>Löscht oder formatiert die eingelegte Diskette der Serie wie der Hauptknopf;
    /// der Auftrag trägt sein Ergebnis in den Serienauftrag ein.</summary>
    private async Task<bool> EraseOneAsync(bool fmt)
    {
        await DoEraseAsync();
        return _seriesWrite?.Ok ?? false;
    }
}

/*
 * Recommends either a normal or a bit-exact RAW copy and keeps copy results in the protection
 * database. Advise starts from the disk's analysis level. If the database has an entry for the
 * given title, its recorded runs can override that choice, force a RAW copy or add a note to the
 * reason. Record appends a finished wizard run to the database and updates the entry's status.
 * Advise then sees that run the next time it is asked about the same title.
 */
using System.Linq;

namespace RetroFluxer.Services
{
    /// <summary>Empfehlung des Kopier-Assistenten.</summary>
    public sealed record CopyAdvice(bool Raw, string Method, string Why, bool FromDb = false);

    /// <summary>
    /// Empfehlung vor dem Kopieren: normale Kopie oder bitgenaue RAW Kopie?
    /// Entscheidungsgrundlage sind die Messwerte dieser Disk. Als Zusatz
    /// spricht die Kopierschutz-Datenbank: Was bei diesem Titel schon einmal
    /// lief bzw. nicht lief.
    /// </summary>
    public static class CopyAdvisor
    {
        /// <summary>
        /// Maps the system id and the raw flag to the method text. Any system id not listed falls
        /// through to the last two arms. For example, ("amiga", true) yields the SCP/IPF text.
        /// </summary>
        private static string MethodText(string system, bool raw)
            => (system, raw) switch
            {
                ("c64", false) => "Normale Kopie (D64)",
                ("c64", true) => "RAW Kopie (G64, bitgenau mit Dichte, Weak Bits und Spurlage)",
                ("atari", false) => "Normale Kopie (ST)",
                ("atari", true) => "RAW Kopie (SCP, bitgenau)",
                ("atari8", false) => "Normale Kopie (ATR)",
                ("atari8", true) => "RAW Kopie (ATX, mit Sektorlage und Kopierschutz)",
                ("apple2", false) => "Normale Kopie (DO/PO)",
                ("apple2", true) => "RAW Kopie (WOZ, bitgenau)",
                (_, false) => "Normale Kopie (ADF)",
                _ => "RAW Kopie (SCP bzw. IPF, bitgenau)"
            };

        public static CopyAdvice Advise(string system, ProtectionReport r, string title = "")
        {
            // Level 1 (anomalies) and level 2 or higher (protection) both choose RAW. Only level 0
            // chooses a normal copy.
            bool raw = r.Level > 0;
            string why = r.Level switch
            {
                0 => "Die Analyse fand nur Standardspuren ohne Auffälligkeiten – eine normale Kopie überträgt alles.",
                1 => "Die Analyse fand Auffälligkeiten (eigenes Format, ungewöhnliche Spuren). Eine bitgenaue Kopie überträgt sie mit.",
                _ => $"Kopierschutz erkannt ({r.Headline}). Nur eine bitgenaue Kopie überträgt ihn."
            };

            // Datenbank-Zusatz: was bei diesem Titel schon lief bzw. nicht lief.
            var e = title.Length > 0 ? ProtectionDb.FindTitle(ProtectionDb.Cached(), system, title) : null;
            // An empty title skips the database lookup, so the advice rests only on the analysis.
            if (e == null)
                return new CopyAdvice(raw, MethodText(system, raw), why);

            // The newest run marked as working takes precedence over everything else, including
            // the analysis. For example, a level-2 disk whose newest working run used Raw=false is
            // advised a normal copy.
            var worked = e.Runs.Where(x => x.Result == "läuft").OrderByDescending(x => x.When).FirstOrDefault();
            if (worked != null)
                return new CopyAdvice(worked.Raw, MethodText(system, worked.Raw),
                    $"Aus der Kopierschutz-Datenbank: Eine Kopie von „{e.Title}“ lief am {worked.When:dd.MM.yyyy} – {worked.Method}" +
                    $"{(worked.Drive.Length > 0 ? ", Laufwerk " + worked.Drive : "")}. Der Assistent übernimmt diese Kopierart.",
                    FromDb: true);

            // Only reached when no run ever worked. The newest failed run is then used.
            var failed = e.Runs.Where(x => x.Result == "läuft nicht").OrderByDescending(x => x.When).FirstOrDefault();
            // A failed normal copy forces RAW. The database reason replaces the analysis reason.
            if (failed != null && !failed.Raw)
                return new CopyAdvice(true, MethodText(system, true),
                    $"Aus der Kopierschutz-Datenbank: Die normale Kopie von „{e.Title}“ lief am {failed.When:dd.MM.yyyy} nicht – deshalb bitgenau kopieren.",
                    FromDb: true);
            // A failed RAW copy still recommends RAW but adds a warning. A TargetTest value means
            // the target disk was tested, so the hint differs.
            if (failed != null)
                return new CopyAdvice(true, MethodText(system, true), why +
                    $" Achtung: Laut Kopierschutz-Datenbank lief die RAW Kopie von „{e.Title}“ am {failed.When:dd.MM.yyyy} nicht" +
                    (failed.TargetTest.HasValue ? " – andere Zieldiskette oder anderes Laufwerk versuchen." : " (Zieldiskette war nicht getestet) – diesmal die Zieldiskette vorher testen."),
                    FromDb: true);

            // Covers an entry whose status says a copy works although no run is marked as working.
            // Its stored copy mode is appended as a note.
            if (e.Status == "Kopie läuft" && e.CopyMode.Length > 0)
                return new CopyAdvice(raw, MethodText(system, raw), why +
                    $" Laut Kopierschutz-Datenbank läuft eine Kopie von „{e.Title}“ ({e.CopyMode}).", FromDb: true);

            // FromDb stays false because the entry contributes no copy result.
            return new CopyAdvice(raw, MethodText(system, raw), why + $" „{e.Title}“ steht in der Kopierschutz-Datenbank, noch ohne Kopierergebnis.");
        }

        /// <summary>Schreibt ein Kopier-Ergebnis in die Kopierschutz-Datenbank.</summary>
        public static string Record(WizardOutcome o, ProtectionReport r, string version)
        {
            // Uses Load rather than the cached list, because this list is modified and then saved
            // back.
            var list = ProtectionDb.Load();
            var e = ProtectionDb.FindTitle(list, o.SystemId, o.Title);
            if (e == null)
            {
                // A title not yet in the database gets a new entry built from the current report.
                e = ProtectionDb.FromReport(r, o.Title);
                list.Add(e);
            }
            else if (e.ProtectionId == null && r.ProtectionId != null)
            {
                // Protection data is filled in only when the entry has none yet. An existing
                // ProtectionId is never overwritten.
                e.Protection = r.Headline;
                e.ProtectionId = r.ProtectionId;
            }
            e.Runs.Add(new CopyRun
            {
                When = o.When,
                Raw = o.Raw,
                Method = o.Method,
                Drive = o.Drive,
                TargetTest = o.TargetTest,
                Verified = o.Verified,
                Result = o.Result,
                Version = version
            });
            // A working result sets the status and remembers the method as the copy mode. A
            // failure downgrades the status only if no copy has worked before, so one success is
            // kept. The result "ungetestet" leaves the status unchanged.
            if (o.Result == "läuft")
            {
                e.Status = "Kopie läuft";
                e.CopyMode = o.Method;
            }
            else if (o.Result == "läuft nicht" && e.Status != "Kopie läuft")
                e.Status = "Kopie läuft nicht";
            e.Changed = System.DateTime.Now;
            // The whole list is written back. Both a new entry and an added run become visible
            // only through this save.
            ProtectionDb.Save(list);
            // Returns the title of the database entry that received the run.
            return e.Title;
        }

        /// <summary>Die Zeile für das Änderungsprotokoll.</summary>
        public static string Describe(WizardOutcome o) =>
            $"Kopier-Assistent: {o.System} · {(o.Title.Length > 0 ? o.Title + " · " : "")}{o.Protection} · {o.Method} · " +
            (o.Copied ? "kopiert" : "nicht kopiert") +
            (o.TargetTest is null ? "" : " · Zieldiskette " + (o.TargetTest == 0 ? "geeignet" : o.TargetTest == 1 ? "bedingt geeignet" : "nicht geeignet")) +
            (o.Verified is null ? " · nicht geprüft" : o.Verified == true ? " · Kopie geprüft: entspricht dem Original" : " · Kopie geprüft: Abweichungen") +
            (o.EmulatorStarted ? " · im Emulator gestartet" : "") +
            (o.BootProbe is null ? "" : o.BootProbe == true ? " · Startprobe: startet wie das Original" : " · Startprobe: startet anders") +
            (o.Result != "ungetestet" ? " · Kopie " + o.Result : "");
    }
}

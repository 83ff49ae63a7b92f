/*
 * Guides a floppy copy through seven steps: analyse the original, choose a RAW or normal copy,
 * optionally test the target disk, copy, verify, optionally start the result in an emulator, and
 * finish. The window does no disk work itself. Each action goes through Run, which awaits an async
 * method on the owning MainWindow and stores the result in a field, while Capture keeps that
 * step's log segment and track-map snapshot. Show(step) rebuilds the whole view from those fields
 * and the per-step arrays, so the click handlers only change state and then call Show. On finish
 * the outcome goes to the main window and may be recorded by CopyAdvisor, and on close every
 * temporary file from any run is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer
{
    /// <summary>
    /// Der Kopier-Assistent: hält das Original, die passende Kopierart, die Zieldiskette und
    /// die Kopie nachvollziehbar nebeneinander.
    ///
    /// Die Arbeit selbst erledigt das Hauptfenster; ein gelungener Kopierlauf wird am
    /// Ende in der Kopierschutz-Datenbank gesammelt (<see cref="Services.CopyAdvisor.Record"/>).
    /// </summary>
    public partial class CopyWizardWindow : Window
    {
        /// <summary>
        /// Step indices into Names and into the parallel arrays _log, _map, _st and _sub. The order
        /// is also the displayed order: Show prints step + 1 as "Schritt n von 7", and the report
        /// numbers its sections the same way.
        /// </summary>
        private const int SAnalyze = 0, SAdvice = 1, STest = 2, SCopy = 3, SVerify = 4, SEmu = 5, SDone = 6;

        /// <summary>
        /// Untranslated step titles, passed through Loc.Tr when shown. Their count of seven sets
        /// the length of every per-step array below.
        /// </summary>
        private static readonly string[] Names =
        {
            "Original analysieren", "Empfehlung",
            "Zieldiskette testen", "Kopieren",
            "Kopie prüfen", "Im Emulator testen", "Fertig"
        };

        /// <summary>
        /// Start time of the wizard. It appears in the report header and in the suggested report
        /// file name.
        /// </summary>
        private readonly DateTime _started = DateTime.Now;
        /// <summary>
        /// Log text per step, taken from the main window's log by Capture. Analyze, TestTarget,
        /// Copy and Verify clear their entry before running, so a repeated run replaces the old
        /// log. The boot probe appends to the emulator step's entry instead.
        /// </summary>
        private readonly string[] _log = new string[Names.Length];
        /// <summary>
        /// Optional track-map snapshot per step from WizMapSnapshot: Map is embedded in the report
        /// as base64 PNG data, and Cap and Note are the texts around it. An entry stays null until
        /// Capture runs with map set to true.
        /// </summary>
        private readonly (string Map, string Cap, string Note)?[] _map = new (string, string, string)?[Names.Length];
        /// <summary>
        /// State of each step. It starts as Pending, the enum's first member, and drives the colour
        /// and icon in the step list as well as the badge in the report.
        /// </summary>
        private readonly St[] _st = new St[Names.Length];
        /// <summary>
        /// Subtitle shown under each step name, for example "übersprungen" or "geeignet". The
        /// constructor fills it with empty strings first.
        /// </summary>
        private readonly string[] _sub = new string[Names.Length];
        private readonly MainWindow _m;
        private readonly string _sys;
        /// <summary>
        /// Outcome gathered across the steps. Finish hands it to the main window and to the
        /// protection database.
        /// </summary>
        private readonly WizardOutcome _o = new();
        /// <summary>
        /// Files of replaced analyses, copies and dropped normal copies. Cleanup deletes them
        /// together with the current ones, so nothing from an earlier attempt is left behind.
        /// </summary>
        private readonly List<string> _oldFiles = new();
        /// <summary>
        /// _step is the step on screen. _running is true while Run awaits work; it blocks both
        /// click handlers and closing. _finished makes sure the final step is marked Done only
        /// once.
        /// </summary>
        private int _step;
        private bool _running;
        private bool _finished;
        /// <summary>
        /// Result of each step. Null means the step has not run or its run failed, and Show uses
        /// that to choose between a start button and the stored result.
        /// </summary>
        private WizardAnalysis? _a;
        private CopyAdvice? _adv;
        private WizardCopy? _copy;
        /// <summary>
        /// Verdict 0 means the target disk is suitable, 1 means suitable with limits, and any other
        /// value means it should not be used, as ShowTestResult and TestTarget map it.
        /// </summary>
        private (int Verdict, string Detail)? _test;
        private (bool Same, string Detail)? _verify;
        private BootProbe.Result? _probe;

        /// <summary>
        /// Copies the system name, system id and source drive into the outcome. The header line
        /// names a target drive only when it differs from the source drive.
        /// </summary>
        public CopyWizardWindow(MainWindow m, string sys)
        {
            InitializeComponent();
            _m = m;
            _sys = sys;
            _o.System = m.WizSystemName;
            _o.SystemId = sys;
            _o.Drive = m.WizDrive;
            SysText.Text = m.WizTargetDrive != m.WizDrive
                ? Loc.TrF($"{m.WizSystemName} · Laufwerk {m.WizDrive} → {m.WizTargetDrive}")
                : Loc.TrF($"{m.WizSystemName} · Laufwerk {m.WizDrive}");
            // Every subtitle starts as a string before RefreshSteps reads it. The test step is
            // marked optional. The emulator step is marked not applicable for drive-to-drive
            // copies, because then no image of the copy exists (see ToEmu).
            for (int i = 0; i < _sub.Length; i++) _sub[i] = "";
            _sub[STest] = Loc.Tr("optional");
            _sub[SEmu] = m.WizTargetDrive != m.WizDrive ? Loc.Tr("entfällt (Laufwerk zu Laufwerk)") : Loc.Tr("optional");

            // Places the wizard near the owner's bottom-right corner, 30 px in from the right and
            // 60 px up from the bottom. The work area stands in for the owner's bounds when the
            // owner is maximised. Math.Max keeps the upper clamp bound at least equal to the lower
            // one, since Math.Clamp throws otherwise. Example: work area 0–1920 wide and window
            // 2000 wide gives bounds 0 and max(0, −80) = 0, so Left becomes 0.
            Loaded += (_, __) =>
            {
                if (Owner == null) return;
                Rect o = Owner.WindowState == WindowState.Maximized
                    ? SystemParameters.WorkArea
                    : new Rect(Owner.Left, Owner.Top, Owner.ActualWidth, Owner.ActualHeight);
                Rect w = SystemParameters.WorkArea;
                Left = Math.Clamp(o.Right - ActualWidth - 30, w.Left, Math.Max(w.Left, w.Right - ActualWidth));
                Top = Math.Clamp(o.Bottom - ActualHeight - 60, w.Top, Math.Max(w.Top, w.Bottom - ActualHeight));
            };
            // Refuses to close while Run is in progress; the message sends the user to the main
            // window to cancel.
            Closing += (_, e) =>
            {
                if (_running)
                {
                    MessageBox.Show(this, Loc.Tr("Gerade läuft ein Vorgang. Bitte warten oder ihn im Hauptfenster abbrechen."),
                        Loc.Tr("Kopier-Assistent"));
                    e.Cancel = true;
                }
            };
            // Deletes the temporary images and their info files when the window closes, whatever
            // step it stopped at.
            Closed += (_, __) => Cleanup();
            // Limits the four choice texts to the panel width minus 30, but never below 120, so
            // they wrap inside the panel.
            ChoicePanel.SizeChanged += (_, __) =>
            {
                double w = Math.Max(120, ChoicePanel.ActualWidth - 30);
                foreach (var t in new[] { RawChoiceText, RawChoiceSub, NormalChoiceText, NormalChoiceSub })
                    t.MaxWidth = w;
            };
            Show(SAnalyze);
        }

        private bool C64 => _sys == "c64";
        private string Drive => _m.WizDrive;
        private string TargetDrive => _m.WizTargetDrive;
        private bool TwoDrives => TargetDrive != Drive;
        /// <summary>
        /// Systems for which a single-drive RAW copy asks only for the target disk, as the copy
        /// step's instruction shows. Their analysis reads the image that the RAW copy later writes.
        /// </summary>
        private bool OwnImage => _sys is "c64" or "atari8" or "apple2";

        /// <summary>Das Bildformat der RAW-Kopie – so, wie es das aufrufende Fenster wählt.</summary>
        private string RawImage =>
            _m.WizDirect(true) ? Loc.Tr("Flux, Spur für Spur")
            : _sys == "c64" ? "G64"
            : _sys == "atari8" ? "ATX"
            : _sys == "apple2" ? "WOZ"
            : _sys == "atari" ? "SCP" : "SCP/IPF";

        /// <summary>
        /// Das Bildformat der normalen Kopie: D64, ATR, DO/PO, ST oder ADF – bzw. Spur für Spur,
        /// wenn direkt von Laufwerk zu Laufwerk kopiert wird.
        /// </summary>
        private string NormalImage =>
            _m.WizDirect(false) ? Loc.Tr("Spur für Spur")
            : _sys == "c64" ? "D64"
            : _sys == "atari8" ? "ATR"
            : _sys == "apple2" ? "DO/PO"
            : _sys == "atari" ? "ST" : "ADF";

        /// <summary>
        /// Picks the explanatory text for a step key and the current system. Arm order matters: the
        /// arms guarded by WizDirect come before the per-system arms, so drive-to-drive copying
        /// overrides them, and a wildcard system arm catches systems not named. Example:
        /// ("copyraw", "atari8") without direct copying yields the text with RawImage = "ATX". The
        /// final discard covers "verify" for the other systems and any unknown key.
        /// </summary>
        private string T(string what) => (what, _sys) switch
        {
            ("analyze", "c64") => Loc.Tr("RetroFluxer liest das Original nur lesend und bitgenau als G64 – mit Dichte je Spur, Weak Bits, Prüf- und Schlüsselspuren und der Lage jeder Spur zum Indexloch – und erkennt den Kopierschutz. Bei einer RAW Kopie wird genau dieses Abbild geschrieben; das Original muss nicht noch einmal gelesen werden."),
            ("analyze", "atari8") => Loc.Tr("RetroFluxer liest das Original nur lesend als ATX – jeden Sektor mit seiner Lage auf der Spur und seinem Status, mehrfach gelesen, um Weak Bits von Lesefehlern zu trennen – und findet doppelte, fehlerhafte und fehlende Sektoren. Bei einer RAW Kopie wird genau dieses Abbild geschrieben."),
            ("analyze", "apple2") => Loc.Tr("RetroFluxer liest das Original nur lesend als WOZ – den Bitstrom jeder Spur – und prüft, welche Spuren vom Standardformat (16 Sektoren) abweichen. Bei einer RAW Kopie wird genau dieses Abbild geschrieben."),
            ("analyze", _) => Loc.Tr("RetroFluxer liest das Original nur lesend mit fünf Umdrehungen je Spur und sucht nach Kopierschutz und Sonderformaten: eigene Spurformate, lange Spuren, Weak Bits, Dichteabweichungen. Das dauert etwa drei Minuten."),
            ("rawsub", _) when _m.WizDirect(true) =>
                Loc.Tr("Überträgt alles, auch Kopierschutz: Flux jeder Spur, direkt Spur für Spur ins Ziellaufwerk."),
            ("rawsub", "c64") => Loc.Tr("Überträgt alles, auch Kopierschutz: Dichte, Weak Bits, Schlüsselspuren, Spurlage. Schreibt das bei der Analyse gelesene Abbild."),
            ("rawsub", "atari8") => Loc.Tr("Überträgt Sektorlage, doppelte und fehlerhafte Sektoren und Weak Bits. Schreibt das bei der Analyse gelesene Abbild."),
            ("rawsub", "apple2") => Loc.Tr("Überträgt den Bitstrom jeder Spur, auch eigene Formate. Schreibt das bei der Analyse gelesene Abbild."),
            ("rawsub", "atari") => Loc.Tr("Überträgt alles, auch Kopierschutz: eigene Spurformate, lange Spuren, Weak Bits."),
            ("rawsub", _) => Loc.Tr("Überträgt alles, auch Kopierschutz: eigene Spurformate, lange Spuren, Weak Bits. Erkennt disk-analyse alle Spuren, wird ein IPF geschrieben, sonst das SCP."),
            ("copyraw", _) when _m.WizDirect(true) =>
                Loc.TrF($"RetroFluxer kopiert Spur für Spur: Spur in Laufwerk {Drive} als Flux lesen, in Laufwerk {TargetDrive} löschen, schreiben und prüfen – dann die nächste. Ohne Zwischenabbild."),
            ("copyraw", "c64") => Loc.Tr("Geschrieben wird das bei der Analyse gelesene G64 – mit Dichte, Weak Bits, Schlüsselspuren und Spurlage. Jede Spur wird zurückgelesen und bestätigt; scheitert eine, folgen neue Versuche nach gründlichem Löschen."),
            ("copyraw", "atari8" or "apple2") =>
                Loc.TrF($"Geschrieben wird das bei der Analyse gelesene {RawImage}. Jede Spur wird zurückgelesen und geprüft; scheitert eine, folgen neue Versuche mit anderen Einstellungen."),
            ("copyraw", "atari") => Loc.Tr("RetroFluxer liest das Original als rohen Flux (SCP) und schreibt ihn bitgenau auf die Zieldiskette. Jede Spur wird geprüft; scheitert eine, folgen neue Versuche mit anderen Einstellungen."),
            ("copyraw", _) => Loc.Tr("RetroFluxer liest das Original als rohen Flux (SCP) und erzeugt zusätzlich ein IPF. Erkennt disk-analyse alle Spuren, wird das IPF geschrieben, sonst bitgenau das SCP. Jede Spur wird geprüft; scheitert eine, folgen neue Versuche mit anderen Einstellungen."),
            ("copynormal", _) when _m.WizDirect(false) =>
                Loc.TrF($"RetroFluxer kopiert Spur für Spur: Sektoren in Laufwerk {Drive} lesen, die Spur in Laufwerk {TargetDrive} löschen, schreiben und prüfen – dann die nächste. Ohne Zwischenabbild."),
            ("copynormal", "c64") => Loc.Tr("RetroFluxer liest das Original als D64 und schreibt es auf die Zieldiskette; jede Spur wird geprüft. Findet es dabei einen Schutz, den ein D64 nicht überträgt, bietet es die bitgenaue Kopie an."),
            ("copynormal", _) => Loc.TrF($"RetroFluxer liest das Original als {NormalImage} und schreibt es auf die Zieldiskette; jede Spur wird geprüft."),
            ("verify", "c64") => Loc.Tr("Die Kopie wird bitgenau gelesen und mit dem Original verglichen: Sektordaten jeder Spur, Sonderspuren (Länge, Dichte) und ob derselbe Kopierschutz erkannt wird."),
            ("verify", "atari8") => Loc.Tr("Die Kopie wird als ATX gelesen und je Sektor mit dem Original verglichen: Lage auf der Spur, Status und Daten."),
            ("verify", "apple2") => Loc.Tr("Die Kopie wird als WOZ gelesen und je Spur verglichen: Sektordaten der Standardspuren, Länge und Sektorzahl der eigenen Formate."),
            _ => Loc.Tr("Die Kopie wird nur gelesen (fünf Umdrehungen je Spur) und Spur für Spur mit der Analyse des Originals verglichen – auch Spurformat, Spurlänge, Dichte und Weak Bits.")
        };

        // -------------------------------------------------------------- anzeigen

        private void Show(int step)
        {
            // Show is the only place the step view is built. It records the step, refreshes the
            // list, hides every optional panel and re-enables all buttons, and each case then
            // shows only what it needs. A case that forgets to set a panel visible leaves it
            // hidden.
            _step = step;
            // Only a Pending step becomes Active. A step revisited after Done, Warn, Skipped or
            // Failed keeps its state.
            if (_st[step] == St.Pending) _st[step] = St.Active;
            RefreshSteps();
            StepNo.Text = Loc.TrF($"Schritt {step + 1} von {Names.Length}");
            StepTitle.Text = Loc.Tr(Names[step]);

            ChoicePanel.Visibility = RunPanel.Visibility = ResultPanel.Visibility = BusyText.Visibility = Visibility.Collapsed;
            Instruction.Visibility = Visibility.Visible;
            SecondaryBtn.Visibility = ProbeBtn.Visibility = Visibility.Collapsed;
            ProbePanel.Visibility = Visibility.Collapsed;
            PrimaryBtn.IsEnabled = SecondaryBtn.IsEnabled = CloseBtn.IsEnabled = true;

            switch (step)
            {
                case SAnalyze:
                    StepText.Text = T("analyze");
                    InstructionText.Text = Loc.TrF($"Die ORIGINALDISKETTE in Laufwerk {Drive} einlegen – Schreibschutz aktivieren!");
                    // With a stored analysis, the step shows its result and offers re-analysis
                    // instead of starting over.
                    if (_a == null) Primary(Loc.Tr("Analyse starten"));
                    else
                    {
                        ShowAnalysisResult();
                        Primary(Loc.Tr("Weiter"));
                        Secondary(Loc.Tr("Erneut analysieren"));
                    }
                    break;

                case SAdvice:
                    Instruction.Visibility = Visibility.Collapsed;
                    ShowAnalysisResult();
                    StepText.Text = Loc.Tr("Aus der Analyse ergibt sich die passende Kopierart. Du kannst die Empfehlung übernehmen oder die andere Art wählen.");
                    ChoicePanel.Visibility = Visibility.Visible;
                    // _adv is set whenever this step is reached: Primary_Click and Secondary_Click
                    // move here only after Analyze produced _a and _adv, and TitleBox_TextChanged
                    // replaces _adv before calling Show. The badge marks the recommended option
                    // and says whether it came from the database.
                    string badge = _adv!.FromDb ? Loc.Tr("  – empfohlen (Datenbank)") : Loc.Tr("  – empfohlen");
                    RawChoiceText.Text = Loc.TrF($"RAW Kopie ({RawImage}, bitgenau)") + (_adv.Raw ? badge : "");
                    RawChoiceSub.Text = T("rawsub");
                    NormalChoiceText.Text = Loc.TrF($"Normale Kopie ({NormalImage})") + (!_adv.Raw ? badge : "");
                    NormalChoiceSub.Text = Loc.Tr("Nur die Sektordaten im Standardformat – schnell, für Disketten ohne Kopierschutz.");
                    // Pre-selects the recommendation only when neither option is checked. Analyze
                    // clears both options, so a new analysis re-applies the advice, while a choice
                    // the user made survives later visits.
                    if (RawChoice.IsChecked != true && NormalChoice.IsChecked != true)
                        (_adv.Raw ? RawChoice : NormalChoice).IsChecked = true;
                    Primary(Loc.Tr("Weiter"));
                    break;

                case STest:
                    // Adds a stronger hint when RAW is chosen, because protected tracks are less
                    // tolerant of weak spots on the target disk.
                    StepText.Text = Loc.Tr("Schreibt auf jede Spur ein Prüfmuster und liest es zurück. So zeigt sich vor dem Kopieren, ob die Zieldiskette taugt – bei Kopierschutz besonders wichtig, denn dichte und lange Spuren oder Weak Bits verzeihen keine schwachen Stellen.") +
                        (RawChoice.IsChecked == true ? Loc.Tr("\n\nFür diese Kopie empfohlen.") : Loc.Tr("\n\nFür eine normale Kopie meist nicht nötig."));
                    InstructionText.Text = Loc.TrF($"Die ZIELDISKETTE in Laufwerk {TargetDrive} einlegen. Ihr Inhalt geht verloren!");
                    if (_test == null)
                    {
                        Primary(Loc.Tr("Zieldiskette testen"));
                        Secondary(Loc.Tr("Überspringen"));
                    }
                    else
                    {
                        ShowTestResult();
                        Primary(Loc.Tr("Weiter"));
                        Secondary(Loc.Tr("Andere Diskette testen"));
                    }
                    break;

                case SCopy:
                    StepText.Text = T(RawChoice.IsChecked == true ? "copyraw" : "copynormal");
                    // Two drives need no disk swap. On one drive, a RAW copy for the systems in
                    // OwnImage needs only the target disk, since the image read during analysis is
                    // written. Every other case leaves the prompting for disks to the main window.
                    InstructionText.Text = TwoDrives ? Loc.TrF($"Original in Laufwerk {Drive}, Zieldiskette in Laufwerk {TargetDrive} – kein Wechsel nötig. RetroFluxer fragt vor dem Schreiben noch einmal nach.")
                        : OwnImage && RawChoice.IsChecked == true ? Loc.TrF($"Die ZIELDISKETTE in Laufwerk {Drive} einlegen – RetroFluxer fragt vor dem Schreiben noch einmal nach.")
                        : Loc.Tr("RetroFluxer fragt nach, wann die Original- und wann die Zieldiskette einzulegen ist.");
                    // A copy with zero written copies counts as none, so after a failed attempt
                    // the start button appears again.
                    if (_copy == null || _copy.Copies == 0)
                        Primary(Loc.Tr("Kopie starten"));
                    else
                    {
                        ShowCopyResult();
                        Primary(Loc.Tr("Weiter"));
                        Secondary(Loc.Tr("Noch einmal schreiben"));
                    }
                    break;

                case SVerify:
                    StepText.Text = T("verify");
                    InstructionText.Text = Loc.TrF($"Die KOPIE bleibt in Laufwerk {TargetDrive} – sie wird nur gelesen.");
                    if (_verify == null)
                    {
                        Primary(Loc.Tr("Kopie prüfen"));
                        Secondary(Loc.Tr("Überspringen"));
                    }
                    else
                    {
                        ShowVerifyResult();
                        Primary(Loc.Tr("Weiter"));
                        Secondary(Loc.Tr("Erneut prüfen"));
                    }
                    break;

                case SEmu:
                {
                    // Passes the written image path, or null when nothing was copied; a null name
                    // means no emulator fits and the step only offers to continue.
                    string? emu = _m.WizEmulatorName(_copy?.Written);
                    Instruction.Visibility = Visibility.Collapsed;
                    if (emu == null)
                    {
                        StepText.Text = Loc.Tr("Für das geschriebene Abbild ist kein Emulator verfügbar (oder es wurde nichts geschrieben). Dieser Schritt entfällt.");
                        Primary(Loc.Tr("Weiter"));
                    }
                    else
                    {
                        StepText.Text = Loc.TrF($"Startet das geschriebene Abbild in {emu} – so siehst du gleich, ob das Programm lädt. Getestet wird dabei das Abbild, nicht die Diskette; ob die Diskette selbst läuft, zeigt nur ein echter Rechner.");
                        // The boot probe button appears only when the main window allows a probe
                        // for this analysis, and any earlier probe result is shown again.
                        if (_m.WizCanProbe(_a))
                        {
                            StepText.Text += Loc.Tr("\n\nOder automatisch: Die Startprobe liest die Kopie zurück (falls noch nicht geprüft), startet Original und Kopie nacheinander in VICE im Hintergrund und vergleicht die Bildschirme. Das prüft die Diskette selbst, nicht nur das Abbild.");
                            ProbeBtn.Visibility = Visibility.Visible;
                            ShowProbe();
                        }
                        // Once the emulator has been started or a probe has run, the primary
                        // button only moves on.
                        Primary(_o.EmulatorStarted || _probe != null ? Loc.Tr("Weiter") : Loc.TrF($"In {emu} starten"));
                        Secondary(Loc.Tr("Überspringen"));
                    }
                    break;
                }

                case SDone:
                {
                    Instruction.Visibility = Visibility.Collapsed;
                    StepText.Text = Summary();
                    // Warn when nothing was copied or verification found differences. A copy that
                    // was never verified (Verified is null) still counts as Done.
                    St v = !_o.Copied ? St.Warn : _o.Verified == false ? St.Warn : St.Done;
                    string head = !_o.Copied ? Loc.Tr("Keine Kopie erstellt")
                        : _o.Verified == false ? Loc.Tr("Kopie erstellt – mit Abweichungen")
                        : _o.Verified == true ? Loc.Tr("Kopie erstellt und geprüft")
                        : Loc.Tr("Kopie erstellt");
                    SetResult(v, head, "");
                    // The question whether the copy runs on real hardware is shown only when a
                    // copy exists.
                    RunPanel.Visibility = _o.Copied ? Visibility.Visible : Visibility.Collapsed;
                    // Fills the final title from the advice-step title only while it is empty, so
                    // later edits survive a return to this step.
                    if (FinalTitleBox.Text.Length == 0) FinalTitleBox.Text = TitleBox.Text.Trim();
                    Primary(_o.Copied ? Loc.Tr("Speichern und beenden") : Loc.Tr("Assistent beenden"));
                    if (_a != null) Secondary(Loc.Tr("Kopierbericht …"));
                    SecondaryBtn.ToolTip = _a != null
                        ? Loc.Tr("Alles, was der Assistent gemacht hat, als HTML-Datei speichern – mit Spurkarten, Protokollen und Ergebnis; zum Aufheben, Weitergeben oder Drucken.")
                        : null;
                    // Marks the last step Done the first time it is shown only.
                    if (!_finished)
                    {
                        _finished = true;
                        _st[SDone] = St.Done;
                        RefreshSteps();
                    }
                    break;
                }
            }
        }

        private void Primary(string text) => PrimaryText.Text = text;
        private void Secondary(string text) { SecondaryBtn.Content = text; SecondaryBtn.Visibility = Visibility.Visible; }

        /// <summary>
        /// Rebuilds the list's ItemsSource on every call from anonymous objects whose Title, Sub,
        /// Weight, Brush and Icon the XAML template binds. Finished states use the TrackMap
        /// brushes, so their colours match the track map. The active step uses the Accent resource,
        /// and pending or skipped steps use a fixed muted brush.
        /// </summary>
        private void RefreshSteps()
        {
            var accent = (Brush)FindResource("Accent");
            var muted = new SolidColorBrush(Color.FromRgb(0x8A, 0x8F, 0x98));
            StepList.ItemsSource = Names.Select((n, i) =>
            {
                Brush b = _st[i] switch
                {
                    St.Done => TrackMap.BrushFor(TrackState.Good),
                    St.Warn => TrackMap.BrushFor(TrackState.Custom),
                    St.Prot => TrackMap.BrushFor(TrackState.Protected),
                    St.Failed => TrackMap.BrushFor(TrackState.Bad),
                    St.Active => accent,
                    _ => muted
                };
                string icon = _st[i] switch
                {
                    St.Done => "\uE73E",
                    St.Warn or St.Prot => "\uE7BA",
                    St.Failed => "\uE711",
                    St.Skipped => "\uE738",
                    St.Active => "\uE768",
                    _ => ""
                };
                return new
                {
                    Title = Loc.Tr(n),
                    Sub = Loc.TrText(_sub[i]),
                    Weight = i == _step ? FontWeights.Bold : FontWeights.Normal,
                    Brush = b,
                    Icon = icon
                };
            }).ToList();
        }

        /// <summary>
        /// Colours the result dot by state, falling back to Accent, and hides the detail text when
        /// it is empty.
        /// </summary>
        private void SetResult(St state, string head, string text)
        {
            ResultPanel.Visibility = Visibility.Visible;
            ResultDot.Background = state switch
            {
                St.Done => TrackMap.BrushFor(TrackState.Good),
                St.Warn => TrackMap.BrushFor(TrackState.Custom),
                St.Prot => TrackMap.BrushFor(TrackState.Protected),
                St.Failed => TrackMap.BrushFor(TrackState.Bad),
                _ => (Brush)FindResource("Accent")
            };
            ResultHead.Text = head;
            ResultText.Text = text;
            ResultText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowAnalysisResult()
        {
            // Level 2 shows as protection, level 1 as notable, and anything else as standard. At
            // most six features are listed, and the disk title is appended with quotes for the
            // current language. The advice reason and the analysis recommendation are added only
            // on the advice step.
            var r = _a!.Report;
            var feats = r.Features.Take(6).Select(f => "• " + Loc.TrText(f));
            SetResult(r.Level == 2 ? St.Prot : r.Level == 1 ? St.Warn : St.Done,
                (r.Level == 2 ? Loc.Tr("Kopierschutz erkannt: ") : r.Level == 1 ? Loc.Tr("Auffälligkeiten: ") : "") + Loc.TrText(r.Headline) +
                (_a.Title.Length > 0 ? (Loc.English ? " · “" + _a.Title + "”" : " · „" + _a.Title + "“") : ""),
                (r.Reason != null ? Loc.Tr("Erkannt an: ") + Loc.TrText(r.Reason) + "\n" : "") +
                (r.Features.Count > 0 ? string.Join("\n", feats) + "\n" : "") +
                (_step == SAdvice && _adv != null ? "\n" + Loc.TrText(_adv.Why) + (r.Recommendation.Length > 0 ? "\n" + Loc.TrText(r.Recommendation) : "") : ""));
        }

        private void ShowTestResult()
        {
            // Needs _test set; Show calls this only in the branch where it is not null.
            var (v, detail) = _test!.Value;
            SetResult(v == 0 ? St.Done : v == 1 ? St.Warn : St.Failed,
                v == 0 ? Loc.Tr("Zieldiskette geeignet") : v == 1 ? Loc.Tr("Zieldiskette nur bedingt geeignet") : Loc.Tr("Zieldiskette nicht verwenden"),
                detail + (v == 2 ? Loc.Tr("\n\nBitte eine andere Diskette einlegen und erneut testen.") : ""));
        }

        private void ShowCopyResult()
        {
            // Needs _copy set; Show calls this only after at least one copy was written.
            var c = _copy!;
            SetResult(c.AllVerified ? St.Done : St.Warn,
                c.AllVerified ? Loc.Tr("Kopie geschrieben – jede Spur geprüft") : Loc.Tr("Kopie geschrieben – nicht alle Spuren bestätigt"),
                c.Info);
        }

        private void ShowVerifyResult()
        {
            // Needs _verify set. The detail text points to the main window's track map for
            // track-level differences.
            var (same, detail) = _verify!.Value;
            SetResult(same ? St.Done : St.Warn,
                same ? Loc.Tr("Kopie entspricht dem Original") : Loc.Tr("Kopie weicht ab"),
                detail + Loc.Tr("\n\nDetails zeigt die Spurkarte im Hauptfenster."));
        }

        /// <summary>
        /// Builds the final step's text: one bullet per step outcome, a boot-probe bullet only when
        /// a probe ran, and a tip when a copy exists. Unrun steps read "nicht analysiert", "nicht
        /// getestet" and similar, so the summary works at any point the user reaches the end.
        /// </summary>
        private string Summary()
        {
            var l = new List<string>
            {
                Loc.Tr("Original: ") + (_a != null ? Loc.TrText(_a.Report.Headline) + (_a.Title.Length > 0 ? " („" + _a.Title + "“)" : "") : Loc.Tr("nicht analysiert")),
                Loc.Tr("Kopierart: ") + (_o.Method.Length > 0 ? Loc.TrText(_o.Method) : "–"),
                Loc.Tr("Zieldiskette: ") + (_test is { } t ? (t.Verdict == 0 ? Loc.Tr("geeignet") : t.Verdict == 1 ? Loc.Tr("bedingt geeignet") : Loc.Tr("nicht geeignet")) : Loc.Tr("nicht getestet")),
                Loc.Tr("Kopie: ") + (_copy is { Copies: > 0 } c ? (c.AllVerified ? Loc.Tr("geschrieben, jede Spur geprüft") : Loc.Tr("geschrieben, nicht alle Spuren bestätigt")) : Loc.Tr("nicht erstellt")),
                Loc.Tr("Vergleich mit dem Original: ") + (_verify is { } y ? (y.Same ? Loc.Tr("entspricht dem Original") : Loc.Tr("Abweichungen")) : Loc.Tr("nicht geprüft")),
                Loc.Tr("Emulator: ") + (_o.EmulatorStarted ? Loc.Tr("gestartet") : TwoDrives ? Loc.Tr("entfällt (Laufwerk zu Laufwerk)") : Loc.Tr("nicht getestet"))
            };
            if (_probe != null) l.Add(Loc.Tr("Startprobe: ") + (_probe.Ok == true ? Loc.Tr("startet wie das Original") : _probe.Ok == false ? Loc.Tr("startet anders als das Original") : Loc.Tr("unklar")));
            return string.Join("\n", l.Select(x => "• " + x)) +
                (_o.Copied ? Loc.Tr("\n\nTipp: Läuft die Kopie auf dem echten Rechner, gehört sie zu den sicheren Kopien – Original gut aufbewahren.") : "");
        }

        // -------------------------------------------------------------- Aktionen

        /// <summary>Stores the chosen copy in the outcome, at the advice step and when the wizard
        /// switches to RAW.</summary>
        private void StoreChoice()
        {
            // The stored method is the shown label of the checked option with the recommendation
            // badge removed. The longer badge is removed first: removing "  – empfohlen" first
            // would leave " (Datenbank)" behind in the database label.
            _o.Raw = RawChoice.IsChecked == true;
            _o.Method = (_o.Raw ? RawChoiceText.Text : NormalChoiceText.Text)
                .Replace(Loc.Tr("  – empfohlen (Datenbank)"), "").Replace(Loc.Tr("  – empfohlen"), "");
        }

        /// <summary>
        /// Ignored while a run is active. In each step, the first click runs the action and then
        /// shows the same step again with its result, and the next click moves on. A successful
        /// analysis moves straight to the advice step.
        /// </summary>
        private async void Primary_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            switch (_step)
            {
                case SAnalyze:
                    if (_a == null) { await Run(Analyze); if (_a != null) Show(SAdvice); }
                    else Show(SAdvice);
                    break;

                case SAdvice:
                    // The choice and the title typed on the advice step are stored in the outcome
                    // when leaving the step.
                    StoreChoice();
                    _o.Title = TitleBox.Text.Trim();
                    _st[SAdvice] = St.Done;
                    Show(STest);
                    break;

                case STest:
                    // TestTarget may leave _test null on failure, so Show(STest) offers the test
                    // again.
                    if (_test == null) { await Run(TestTarget); Show(STest); }
                    else Show(SCopy);
                    break;

                case SCopy:
                    // A copy with zero written copies is run again rather than advanced past.
                    if (_copy == null || _copy.Copies == 0) { await Run(Copy); Show(SCopy); }
                    else Show(SVerify);
                    break;

                case SVerify:
                    // Leaving verification goes through ToEmu, which skips the emulator step for
                    // drive-to-drive copies.
                    if (_verify == null) { await Run(Verify); Show(SVerify); }
                    else ToEmu();
                    break;

                case SEmu:
                    // Starts the emulator only while one is available and neither an emulator
                    // start nor a probe has happened yet; otherwise the click moves to the final
                    // step.
                    if (_m.WizEmulatorName(_copy?.Written) != null && !_o.EmulatorStarted && _probe == null)
                    {
                        // Only a successful start marks the step Done with the subtitle
                        // "gestartet"; otherwise the step is shown again unchanged.
                        if (_m.WizRunEmulator(_copy!.Written!))
                        {
                            _o.EmulatorStarted = true;
                            _st[SEmu] = St.Done;
                            _sub[SEmu] = Loc.Tr("gestartet");
                        }
                        Show(SEmu);
                        if (_o.EmulatorStarted) Primary(Loc.Tr("Weiter"));
                    }
                    else
                    {
                        // A Done step stays Done; any other state, including a probe that reported
                        // a different or unclear screen, is shown as Skipped.
                        if (_st[SEmu] != St.Done) _st[SEmu] = St.Skipped;
                        Show(SDone);
                    }
                    break;

                case SDone:
                    // Finish can refuse, for example when the user wants to enter a title, and the
                    // window then stays open.
                    if (Finish()) Close();
                    break;
            }
        }

        private bool Finish()
        {
            // Stores fixed German result words in the outcome; they are translated only for the
            // log message below.
            _o.Result = RunYes.IsChecked == true ? "läuft" : RunNo.IsChecked == true ? "läuft nicht" : "ungetestet";
            _o.Title = FinalTitleBox.Text.Trim();
            // With a copy and an analysis but no title, the user must confirm, since the database
            // record needs a title. Answering No returns false and puts focus on the title box.
            if (_o.Copied && _a != null && _o.Title.Length == 0 &&
                MessageBox.Show(this, Loc.Tr("Ohne Titel kann der Kopierlauf nicht in der Kopierschutz-Datenbank gespeichert werden.\n\nTrotzdem beenden?"),
                    Loc.Tr("Kopier-Assistent"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                FinalTitleBox.Focus();
                return false;
            }
            // The main window gets the outcome in every case that passes the title check, whether
            // or not a database record follows.
            _m.WizFinished(_o);
            if (_o.Copied && _a != null && _o.Title.Length > 0)
            {
                try
                {
                    // Record returns the name under which the run was stored, used in the log
                    // line. A failure only shows a warning; Finish still returns true and the
                    // window closes.
                    string who = CopyAdvisor.Record(_o, _a.Report, _m.WizVersion);
                    _m.WizLog(Loc.TrF($"Kopier-Assistent: „{who}“ in der Kopierschutz-Datenbank gespeichert ({Loc.TrText(_o.Method)} · Kopie {Loc.Tr(_o.Result)})."));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, Loc.Tr("Die Datenbank konnte nicht gespeichert werden:\n") + ex.Message,
                        Loc.Tr("Kopier-Assistent"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            return true;
        }

        /// <summary>
        /// On the advice step, a changed title asks CopyAdvisor again, because the advice receives
        /// the title. The view is rebuilt only when the recommended kind or its reason changed, and
        /// then the recommended option is checked, replacing a choice the user made.
        /// </summary>
        private void TitleBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_a == null || _step != SAdvice) return;
            var adv = CopyAdvisor.Advise(_sys, _a.Report, TitleBox.Text.Trim());
            if (adv.Raw == _adv?.Raw && adv.Why == _adv?.Why) return;
            _adv = adv;
            (adv.Raw ? RawChoice : NormalChoice).IsChecked = true;
            Show(SAdvice);
        }

        private async void Secondary_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            switch (_step)
            {
                case SAnalyze:
                    // Re-analysis: the old analysis files are kept for deletion, the result is
                    // cleared and the step is forced back to Active even if it was Done, then the
                    // analysis runs at once.
                    if (_a != null) _oldFiles.AddRange(_a.Files);
                    _a = null;
                    _st[SAnalyze] = St.Active;
                    Show(SAnalyze);
                    await Run(Analyze);
                    if (_a != null) Show(SAdvice);
                    break;

                case STest:
                    // Without a result the secondary button means skip; with a result it means
                    // test another disk, which discards the old verdict first.
                    if (_test == null)
                    {
                        _st[STest] = St.Skipped;
                        _sub[STest] = Loc.Tr("übersprungen");
                        Show(SCopy);
                    }
                    else
                    {
                        _test = null;
                        _st[STest] = St.Active;
                        await Run(TestTarget);
                        Show(STest);
                    }
                    break;

                case SCopy:
                    // Rewriting the copy keeps the old files for deletion and resets verification,
                    // because a previous verify result belongs to the previous copy.
                    if (_copy != null) _oldFiles.AddRange(_copy.Files);
                    _copy = null;
                    _verify = null;
                    _o.Verified = null;
                    _st[SVerify] = St.Pending;
                    _sub[SVerify] = "";
                    await Run(Copy);
                    Show(SCopy);
                    break;

                case SVerify:
                    if (_verify == null)
                    {
                        _st[SVerify] = St.Skipped;
                        _sub[SVerify] = Loc.Tr("übersprungen");
                        ToEmu();
                    }
                    else
                    {
                        _verify = null;
                        await Run(Verify);
                        Show(SVerify);
                    }
                    break;

                // Skipping overrides any earlier state of the emulator step, including a probe
                // result.
                case SEmu:
                    _st[SEmu] = St.Skipped;
                    _sub[SEmu] = Loc.Tr("übersprungen");
                    Show(SDone);
                    break;

                case SDone:
                    // On the final step the secondary button saves the HTML report, offered only
                    // when an analysis exists.
                    SaveReport();
                    break;
            }
        }

        /// <summary>
        /// Moves on from verification. One drive leads to the emulator step; two drives skip it,
        /// because a drive-to-drive copy leaves no image to start.
        /// </summary>
        private void ToEmu()
        {
            // Bei Laufwerk-zu-Laufwerk gibt es kein Abbild der Kopie, ein Start entfällt.
            if (!TwoDrives) { Show(SEmu); return; }
            _st[SEmu] = St.Skipped;
            _sub[SEmu] = Loc.Tr("entfällt (Laufwerk zu Laufwerk)");
            Show(SDone);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Runs the boot probe through the main window and appends its log to the emulator step
        /// without a map snapshot. A null probe leaves all states unchanged. Ok true, false or null
        /// becomes Done, Failed or Warn in the step list and the outcome. When no verification ran
        /// and the analysis holds a CopyG64, the verify step is marked Done with the note that the
        /// copy was read for the probe. Show then displays the result.
        /// </summary>
        private async void Probe_Click(object sender, RoutedEventArgs e)
        {
            if (_running || _a == null) return;
            await Run(async () =>
            {
                int mark = _m.WizLogMark;
                _probe = await _m.WizBootProbeAsync(_a);
                Capture(SEmu, mark, map: false);
                if (_probe == null) return;
                _o.BootProbe = _probe.Ok;
                _st[SEmu] = _probe.Ok == true ? St.Done : _probe.Ok == false ? St.Failed : St.Warn;
                _sub[SEmu] = _probe.Ok == true ? Loc.Tr("Startprobe: startet")
                    : _probe.Ok == false ? Loc.Tr("Startprobe: anderes Bild") : Loc.Tr("Startprobe: unklar");
                if (_verify == null && _a.CopyG64 != null) { _st[SVerify] = St.Done; _sub[SVerify] = Loc.Tr("für die Startprobe gelesen"); }
            });
            Show(SEmu);
        }

        private void ShowProbe()
        {
            // Shows the stored probe result with both screenshots; nothing is shown before a probe
            // has run.
            if (_probe == null) return;
            SetResult(_probe.Ok == true ? St.Done : _probe.Ok == false ? St.Failed : St.Warn,
                _probe.Ok == true ? Loc.Tr("Startprobe: Die Kopie startet wie das Original")
                : _probe.Ok == false ? Loc.Tr("Startprobe: Die Kopie startet anders") : Loc.Tr("Startprobe: unklar"),
                Loc.TrText(_probe.Verdict));
            ProbeOrig.Source = LoadImage(_probe.OrigPng);
            ProbeCopy.Source = LoadImage(_probe.CopyPng);
            ProbePanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Loads a PNG from an absolute path. With CacheOption OnLoad the file is read completely
        /// during EndInit, so the image does not keep the file open. Any failure, including a
        /// relative path that Uri rejects, returns null and the image stays empty.
        /// </summary>
        internal static System.Windows.Media.ImageSource? LoadImage(string p) { try { var b = new System.Windows.Media.Imaging.BitmapImage(); b.BeginInit(); b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; b.UriSource = new Uri(p); b.EndInit(); return b; } catch { return null; } }

        /// <summary>
        /// Schreibt den Kopierbericht: Das, was der Assistent gemacht hat, in einer HTML-Datei –
        /// zum Aufheben, zum Weitergeben und zum Ausdrucken. Jeder Prozessschritt mit Ergebnis,
        /// Spurkarte und Protokoll. Die Bilder stehen eingebettet in der Datei.
        /// </summary>
        private string BuildReport()
        {
            // Embeds a PNG as a base64 data URI so the report is a single file; a missing or
            // unreadable file gives an empty string.
            string Img(string? an)
            {
                try { return an != null && File.Exists(an) ? "<img src=\"data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(an)) + "\">" : ""; }
                catch { return ""; }
            }
            // Device descriptions from the main window: the device, then the original's drive,
            // then the copy's drive, used in the first table.
            var (g, di, dc) = _m.WizDevices();
            // Prefers the title from the final step and falls back to the advice-step title.
            string title = FinalTitleBox.Text.Trim().Length > 0 ? FinalTitleBox.Text.Trim() : TitleBox.Text.Trim();
            var sb = new StringBuilder();
            // All styling is inline. The print rule opens the details blocks and removes the log
            // height limit, so a printout shows every log.
            sb.Append("<!doctype html><html lang=\"" + Loc.Tr("de") + "\"><head><meta charset=\"utf-8\"><title>")
              .Append(H(Loc.Tr("Kopierbericht")) + (title.Length > 0 ? " – " + H(title) : ""))
              .Append("</title><style>")
              .Append("body{font-family:Segoe UI,Arial,sans-serif;max-width:900px;margin:24px auto;padding:0 16px;color:#1d2330;background:#fff;line-height:1.45}")
              .Append("h1{margin:0 0 4px;font-size:26px}h2{font-size:18px;margin:28px 0 8px;padding-bottom:4px;border-bottom:1px solid #dde1e8}")
              .Append(".sub{color:#5b6475}table{border-collapse:collapse;width:100%;margin:6px 0}td,th{border:1px solid #dde1e8;padding:5px 8px;text-align:left;vertical-align:top;font-size:14px}")
              .Append("th{background:#f3f5f8;width:30%}.badge{display:inline-block;padding:1px 9px;border-radius:10px;font-size:13px;font-weight:600;color:#fff;margin-left:8px;vertical-align:middle}")
              .Append(".ok{background:#2e9e5b}.warn{background:#d08a17}.prot{background:#8a4fd3}.bad{background:#cc3b3b}.none{background:#8a8f98}")
              .Append(".map{background:#1e2026;border-radius:8px;padding:8px;margin:8px 0}.map img{max-width:100%;display:block}.cap{color:#5b6475;font-size:13px;margin:2px 0 8px}")
              .Append("details{margin:6px 0}summary{cursor:pointer;color:#3b5bdb}pre{background:#f6f7f9;border:1px solid #e3e6eb;padding:8px;font-size:12px;white-space:pre-wrap;max-height:520px;overflow:auto}")
              .Append(".shots{display:flex;gap:12px}.shots div{flex:1}.shots img{width:100%;border:1px solid #dde1e8}ul{margin:4px 0 4px 20px;padding:0}")
              .Append("@media print{details{display:block}pre{max-height:none}}</style></head><body>");
            // The header shows the system, the start time, the current time as end time, and the
            // version from the main window.
            sb.Append("<h1>" + H(Loc.Tr("Kopierbericht")) + (title.Length > 0 ? " · " + H(title) : "") + "</h1>")
              .Append("<div class=\"sub\">" + H(_o.System) + " · " + H(_started.ToString("dd.MM.yyyy HH:mm")) + " – " + H(DateTime.Now.ToString("HH:mm")) + " · RetroFluxer " + H(_m.WizVersion) + "</div>");

            sb.Append("<h2>" + H(Loc.Tr("Ergebnis")) + "</h2><table>");
            // The shown result heading is used only on the final step; elsewhere the result reads
            // copied or not copied from the outcome.
            Row(sb, Loc.Tr("Ergebnis"), ResultHead.Text.Length > 0 && _step == SDone ? ResultHead.Text
                : _o.Copied ? Loc.Tr("Kopie erstellt") : Loc.Tr("Keine Kopie erstellt"));
            Row(sb, Loc.Tr("Läuft auf dem echten Rechner"), RunYes.IsChecked == true ? Loc.Tr("ja") : RunNo.IsChecked == true ? Loc.Tr("nein") : Loc.Tr("noch nicht getestet"));
            Row(sb, Loc.Tr("Kopierschutz"), _a != null ? Loc.TrText(_a.Report.Headline) : Loc.Tr("nicht analysiert"));
            Row(sb, Loc.Tr("Kopierart"), _o.Method.Length > 0 ? Loc.TrText(_o.Method) : "–");
            Row(sb, Loc.Tr("Greaseweazle"), g);
            Row(sb, Loc.Tr("Original"), di);
            Row(sb, Loc.Tr("Kopie"), dc);
            sb.Append("</table>");

            // Schritt 1 · Analyse
            Section(sb, SAnalyze);
            if (_a != null)
            {
                var rep = _a.Report;
                sb.Append("<table>");
                Row(sb, Loc.Tr("Urteil"), Loc.TrText(rep.Headline));
                if (rep.Reason != null) Row(sb, Loc.Tr("Erkannt an"), Loc.TrText(rep.Reason));
                if (rep.Description?.Length > 0) Row(sb, Loc.Tr("Beschreibung"), Loc.TrText(rep.Description));
                if (rep.Recommendation.Length > 0) Row(sb, Loc.Tr("Empfehlung der Analyse"), Loc.TrText(rep.Recommendation));
                sb.Append("</table>");
                if (rep.Features.Count > 0)
                {
                    sb.Append("<p><b>" + H(Loc.Tr("Merkmale")) + "</b></p><ul>")
                      .Append(string.Concat(rep.Features.Select(f => "<li>" + H(Loc.TrText(f)) + "</li>"))).Append("</ul>");
                }
                if (rep.Tracks.Count > 0)
                {
                    sb.Append("<details><summary>" + H(Loc.TrF($"Auffällige Spuren ({rep.Tracks.Count})")) + "</summary><table>");
                    foreach (var (span, why) in rep.Tracks) Row(sb, Loc.TrText(span), Loc.TrText(why));
                    sb.Append("</table></details>");
                }
            }
            StepDetails(sb, SAnalyze);

            // Schritt 2 · Empfehlung
            Section(sb, SAdvice);
            if (_adv != null)
            {
                sb.Append("<table>");
                Row(sb, Loc.Tr("Empfohlen"), (_adv.Raw ? Loc.Tr("RAW Kopie") : Loc.Tr("Normale Kopie")) + (_adv.FromDb ? Loc.Tr(" (aus der Kopierschutz-Datenbank)") : ""));
                Row(sb, Loc.Tr("Begründung"), Loc.TrText(_adv.Why));
                Row(sb, Loc.Tr("Gewählt"), _o.Method.Length > 0 ? Loc.TrText(_o.Method) : "–");
                sb.Append("</table>");
            }

            // Schritt 3 · Zieldiskette testen
            Section(sb, STest);
            // Pattern binding only names the nullable tuple; the explicit null test decides.
            if (_test is var tst && tst != null)
            {
                sb.Append("<table>").Append(RowS(Loc.Tr("Urteil"), tst.Value.Verdict == 0 ? Loc.Tr("geeignet") : tst.Value.Verdict == 1 ? Loc.Tr("bedingt geeignet") : Loc.Tr("nicht verwenden")))
                  .Append(RowS(Loc.Tr("Details"), tst.Value.Detail)).Append("</table>");
            }
            StepDetails(sb, STest);

            // Schritt 4 · Kopieren
            Section(sb, SCopy);
            if (_copy != null)
            {
                sb.Append("<table>");
                Row(sb, Loc.Tr("Geschrieben"), _copy.Copies > 0 ? (_copy.AllVerified ? Loc.Tr("ja, jede Spur zurückgelesen und bestätigt") : Loc.Tr("ja, nicht alle Spuren bestätigt")) : Loc.Tr("nein"));
                if (_copy.Info.Length > 0) Row(sb, Loc.Tr("Hinweis"), _copy.Info);
                // die Spur-Tabelle steckt im Protokoll von Schritt 4 – hier die wichtigsten Zahlen daraus
                string[] L = (_log[SCopy] ?? "").Split('\n');
                int retried = L.Count(x => x.Contains(Loc.Tr("Versuche")) || x.Contains("Versuche"));
                string? cells = L.FirstOrDefault(x => x.Contains("Langspuren") || x.Contains(Loc.Tr("Langspuren")));
                string? drive = L.FirstOrDefault(x => x.Contains("U/min") && (x.Contains("Laufwerk") || x.Contains(Loc.Tr("Laufwerk"))));
                if (drive != null) Row(sb, Loc.Tr("Laufwerk"), drive.Trim());
                if (cells != null) Row(sb, Loc.Tr("Lange Spuren"), cells.Trim());
                Row(sb, Loc.Tr("Spuren mit Wiederholungen"), retried.ToString());
                sb.Append("</table>");
            }
            StepDetails(sb, SCopy);

            // Schritt 5 · Kopie prüfen
            Section(sb, SVerify);
            if (_verify is var ver && ver != null)
            {
                sb.Append("<table>").Append(RowS(Loc.Tr("Urteil"), ver.Value.Same ? Loc.Tr("entspricht dem Original") : Loc.Tr("weicht ab"))).Append(RowS(Loc.Tr("Details"), ver.Value.Detail)).Append("</table>");
            }
            StepDetails(sb, SVerify);

            // Schritt 6 · Im Emulator testen
            Section(sb, SEmu);
            sb.Append("<table>");
            Row(sb, Loc.Tr("Emulator"), _o.EmulatorStarted ? Loc.Tr("gestartet") : TwoDrives ? Loc.Tr("entfällt (Laufwerk zu Laufwerk)") : Loc.Tr("nicht gestartet"));
            if (_probe != null)
            {
                Row(sb, Loc.Tr("Startprobe"), _probe.Ok == true ? Loc.Tr("startet wie das Original") : _probe.Ok == false ? Loc.Tr("startet anders als das Original") : Loc.Tr("unklar"));
                Row(sb, Loc.Tr("Details"), Loc.TrText(_probe.Verdict));
            }
            sb.Append("</table>");
            if (_probe != null)
            {
                sb.Append("<div class=\"shots\"><div><div class=\"cap\">" + H(Loc.Tr("Original")) + "</div>" + Img(_probe.OrigPng) + "</div><div><div class=\"cap\">" + H(Loc.Tr("Kopie")) + "</div>" + Img(_probe.CopyPng) + "</div></div>");
            }
            StepDetails(sb, SEmu);

            sb.Append("<p class=\"sub\" style=\"margin-top:30px\">" + H(Loc.TrF($"Erstellt mit RetroFluxer {_m.WizVersion} – Kopier-Assistent.")) + "</p></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Section heading "n · step name" with a badge whose class and text follow the step state.
        /// </summary>
        private void Section(StringBuilder sb, int step) =>
            sb.Append("<h2>" + (step + 1) + " · " + H(Loc.Tr(Names[step])) + "<span class=\"badge " + StateClass(step) + "\">" + H(StateText(step)) + "</span></h2>");

        /// <summary>
        /// HTML-encodes text, treating null as empty, so titles and log lines cannot break the
        /// markup.
        /// </summary>
        private static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

        /// <summary>Die zum Schritt gemerkten Zusatzinfos: Spurkarte, gezeigter Text, Protokoll.</summary>
        private void StepDetails(StringBuilder sb, int step)
        {
            // Matches only when a snapshot exists. The map is base64 data and is appended as is;
            // caption and note are encoded.
            if (_map[step] is (var map, var cap, var note))
            {
                if (cap.Length > 0) sb.Append("<div class=\"cap\">").Append(H(cap)).Append("</div>");
                if (map != null) sb.Append("<div class=\"map\"><img src=\"data:image/png;base64,").Append(map).Append("\"></div>");
                if (note.Length > 0) sb.Append("<div class=\"cap\">").Append(H(note)).Append("</div>");
            }
            if (!string.IsNullOrWhiteSpace(_log[step]))
            {
                // Line count for the summary: number of newlines plus one, so a single line
                // without a newline counts as 1.
                int n = _log[step].Count(c => c == '\n') + 1;
                sb.Append("<details><summary>" + H(Loc.TrF($"Protokoll ({n} Zeilen)")) + "</summary><pre>").Append(H(_log[step])).Append("</pre></details>");
            }
        }

        private string StateText(int i) => _st[i] switch
        {
            St.Done => Loc.Tr("erledigt"),
            St.Warn => Loc.Tr("mit Hinweisen"),
            St.Prot => Loc.Tr("Kopierschutz erkannt"),
            St.Failed => Loc.Tr("fehlgeschlagen"),
            St.Skipped => Loc.Tr("übersprungen"),
            St.Active => Loc.Tr("begonnen"),
            _ => Loc.Tr("nicht ausgeführt")
        };
        /// <summary>
        /// Skipped, Active and Pending all share the grey class.
        /// </summary>
        private string StateClass(int i) => _st[i] switch { St.Done => "ok", St.Warn => "warn", St.Prot => "prot", St.Failed => "bad", _ => "none" };

        private static void Row(StringBuilder sb, string k, string v) => sb.Append(RowS(k, v));

        /// <summary>Eine Tabellenzeile; Zeilenumbrüche im Wert werden zu &lt;br&gt;.</summary>
        private static string RowS(string k, string v) => "<tr><th>" + H(k) + "</th><td>" + H(v).Replace("\n", "<br>") + "</td></tr>";

        private void SaveReport()
        {
            string title = FinalTitleBox.Text.Trim().Length > 0 ? FinalTitleBox.Text.Trim() : TitleBox.Text.Trim();
            // Suggested name: "Kopierbericht", then the title or the system name, then the start
            // time. Characters Windows forbids in file names become underscores, for example a
            // title "A/B" gives "A_B".
            string name = Loc.Tr("Kopierbericht") + " " + (title.Length > 0 ? title : _o.System)
                + " " + _started.ToString("yyyy-MM-dd HH-mm");
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');

            var sfd = new SaveFileDialog
            {
                Title = Loc.Tr("Kopierbericht speichern"),
                FileName = name + ".html",
                InitialDirectory = _m.WizSaveDir,
                Filter = Loc.Tr("Kopierbericht (HTML)") + "|*.html",
                DefaultExt = ".html"
            };
            // Cancelling the dialog writes nothing.
            if (sfd.ShowDialog(this) != true) return;
            try
            {
                // Builds the report only after a file was chosen and writes it as UTF-8 without a
                // byte order mark. It is logged and then opened with the shell's default handler;
                // any failure shows a warning instead.
                File.WriteAllText(sfd.FileName, BuildReport(), new UTF8Encoding(false));
                _m.WizLog(Loc.TrF($"Kopierbericht gespeichert: {sfd.FileName}"));
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Loc.Tr("Der Bericht konnte nicht gespeichert werden:\n") + ex.Message,
                    Loc.Tr("Kopier-Assistent"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // -------------------------------------------------------------- Arbeit

        private void Capture(int step, int mark, bool map = true)
        {
            // Appends the main-window log written since mark to the step's log, with a newline
            // between runs, and optionally stores the current track map for the step. Callers take
            // the mark before starting their work, so the segment covers exactly that run.
            string seg = _m.WizLogSince(mark);
            _log[step] = string.IsNullOrEmpty(_log[step]) ? seg : _log[step] + "\n" + seg;
            if (map) _map[step] = _m.WizMapSnapshot();
        }

        /// <summary>
        /// Runs one wizard action. It refuses while the main window is busy, and otherwise disables
        /// the buttons, shows the busy text and sets _running, which blocks the click handlers and
        /// closing. Exceptions become a warning box instead of escaping the async void handlers.
        /// The finally block always restores the buttons and brings the wizard to the front, since
        /// the main window may have been active during the work.
        /// </summary>
        private async Task Run(Func<Task> work)
        {
            if (_m.WizBusy)
            {
                MessageBox.Show(this, Loc.Tr("Im Hauptfenster läuft gerade ein anderer Vorgang."), Loc.Tr("Kopier-Assistent"));
                return;
            }
            _running = true;
            PrimaryBtn.IsEnabled = SecondaryBtn.IsEnabled = CloseBtn.IsEnabled = false;
            BusyText.Visibility = Visibility.Visible;
            try { await work(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Loc.Tr("Kopier-Assistent"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _running = false;
                PrimaryBtn.IsEnabled = SecondaryBtn.IsEnabled = CloseBtn.IsEnabled = true;
                BusyText.Visibility = Visibility.Collapsed;
                Activate();
            }
        }

        /// <summary>
        /// Runs the analysis. A null result marks the step Failed and leaves _a and _adv unchanged.
        /// On success the advice, the protection details for the outcome and the detected title are
        /// stored.
        /// </summary>
        private async Task Analyze()
        {
            int mark = _m.WizLogMark;
            _log[SAnalyze] = "";
            var a = await _m.WizAnalyzeAsync();
            Capture(SAnalyze, mark);
            if (a == null)
            {
                _st[SAnalyze] = St.Failed;
                _sub[SAnalyze] = Loc.Tr("nicht gelesen – erneut versuchen");
                return;
            }
            _a = a;
            _adv = CopyAdvisor.Advise(_sys, a.Report, "");
            _o.Title = a.Title;
            _o.Protection = a.Report.Headline;
            _o.ProtectionId = a.Report.ProtectionId;
            // The detected title fills the title box only when the user has not typed one; the
            // advice then uses whatever title the box holds.
            if (TitleBox.Text.Trim().Length == 0) TitleBox.Text = a.Title;
            _adv = CopyAdvisor.Advise(_sys, a.Report, TitleBox.Text.Trim());
            _st[SAnalyze] = a.Report.Level == 2 ? St.Prot : a.Report.Level == 1 ? St.Warn : St.Done;
            _sub[SAnalyze] = a.Report.Level == 2 ? Loc.Tr("Kopierschutz erkannt")
                : a.Report.Level == 1 ? Loc.Tr("Auffälligkeiten") : Loc.Tr("Standardformat");
            // Clears both options so Show(SAdvice) pre-selects the new recommendation.
            RawChoice.IsChecked = NormalChoice.IsChecked = false;
        }

        /// <summary>
        /// Tests the target disk; a null result marks the step Failed and leaves _test null, so the
        /// test can be started again.
        /// </summary>
        private async Task TestTarget()
        {
            int mark = _m.WizLogMark;
            _log[STest] = "";
            _test = await _m.WizTestTargetAsync();
            Capture(STest, mark);
            if (_test == null)
            {
                _st[STest] = St.Failed;
                _sub[STest] = Loc.Tr("nicht getestet");
                return;
            }
            _o.TargetTest = _test.Value.Verdict;
            _st[STest] = _test.Value.Verdict == 0 ? St.Done : _test.Value.Verdict == 1 ? St.Warn : St.Failed;
            _sub[STest] = _test.Value.Verdict == 0 ? Loc.Tr("geeignet") : _test.Value.Verdict == 1 ? Loc.Tr("bedingt geeignet") : Loc.Tr("nicht verwenden");
        }

        /// <summary>
        /// Keeps the previous copy so its files are carried into the new copy's file list and
        /// deleted on close.
        /// </summary>
        private async Task Copy()
        {
            var old = _copy;
            int mark = _m.WizLogMark;
            _log[SCopy] = "";
            _copy = await _m.WizCopyAsync(RawChoice.IsChecked == true, _a);
            // The C64 protection question answered with RAW: the wizard goes on with the RAW copy;
            // the files of the dropped normal copy are still deleted on close.
            if (_copy.SwitchToRaw)
            {
                // A request to switch to RAW reruns the copy as RAW; the first copy's files go to
                // _oldFiles, and the RAW option is checked so later steps and texts follow RAW.
                _oldFiles.AddRange(_copy.Files); RawChoice.IsChecked = true; _copy = await _m.WizCopyAsync(true, _a);
                // The outcome names the RAW copy, as the advice step stores the RAW choice.
                StoreChoice();
            }
            Capture(SCopy, mark);
            if (old != null) _copy.Files.AddRange(old.Files);
            // Copied is true only when at least one copy was written. The step is Failed for none,
            // Done when every track was confirmed, and Warn otherwise.
            _o.Copied = _copy.Copies > 0;
            _st[SCopy] = _copy.Copies == 0 ? St.Failed : _copy.AllVerified ? St.Done : St.Warn;
            _sub[SCopy] = _copy.Copies == 0 ? Loc.Tr("nicht kopiert")
                : _copy.AllVerified ? Loc.Tr("geschrieben und geprüft") : Loc.Tr("nicht alle Spuren bestätigt");
        }

        /// <summary>
        /// Compares the copy with the original through the main window. A null result marks the
        /// step Failed; otherwise the outcome's Verified follows Same.
        /// </summary>
        private async Task Verify()
        {
            int mark = _m.WizLogMark;
            _log[SVerify] = "";
            _verify = await _m.WizVerifyAsync(_a);
            Capture(SVerify, mark);
            if (_verify == null)
            {
                _st[SVerify] = St.Failed;
                _sub[SVerify] = Loc.Tr("nicht geprüft");
                return;
            }
            _o.Verified = _verify.Value.Same;
            _st[SVerify] = _verify.Value.Same ? St.Done : St.Warn;
            _sub[SVerify] = _verify.Value.Same ? Loc.Tr("entspricht dem Original") : Loc.Tr("Abweichungen");
        }

        /// <summary>
        /// Deletes the current copy's files, the analysis files and every superseded file, each
        /// path once, together with its ".rfinfo.json" companion. Each deletion has its own try, so
        /// a locked or missing file does not stop the rest.
        /// </summary>
        private void Cleanup()
        {
            foreach (string f in (_copy?.Files ?? new List<string>()).Concat(_a?.Files ?? new List<string>()).Concat(_oldFiles).Distinct())
            {
                try { if (File.Exists(f)) File.Delete(f); } catch { }
                try { if (File.Exists(f + ".rfinfo.json")) File.Delete(f + ".rfinfo.json"); } catch { }
            }
        }

        /// <summary>
        /// Step state used by the step list, the result dot and the report badges. Pending is the
        /// default value of a new array element.
        /// </summary>
        private enum St
        {
            Pending,
            Active,
            Done,
            Warn,
            Prot,
            Failed,
            Skipped
        }
    }
}

/*
 * Lets the user pick a floppy drive, runs a FormatCheck against the device on a worker thread, and
 * shows each checked disk as a coloured verdict banner plus a growing result list that can be
 * saved as CSV. StartAsync owns a run: the worker's phase and result events are marshalled back to
 * the UI thread through the Dispatcher, and Stop, Other and window closing only set flags (_stop,
 * _again, _closing) that StartAsync acts on once the worker returns. Choose and FillDrives rebuild
 * the drive buttons, and Relabel redraws the text whenever Loc reports a language change.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class FormatWindow : Window
{
    readonly IDriveHost _host;
    readonly AppSettings _s;
    /// <summary>
    /// Results in the order they were checked; each one's Number is its 1-based position here.
    /// </summary>
    readonly List<FormatResult> _done = new();
    /// <summary>
    /// Optional device factory; when null a Greaseweazle is opened on the drive's port.
    /// </summary>
    readonly Func<IFluxDevice>? _open;
    /// <summary>
    /// Check currently running, kept so Now_Click can reach it; null outside a run.
    /// </summary>
    FormatCheck? _run;
    /// <summary>
    /// _closing and _again are set during a run and acted on only when StartAsync finishes;
    /// _detecting is true between a Detect phase and the next result.
    /// </summary>
    bool _running, _closing, _detecting, _again;
    /// <summary>
    /// Volatile because the worker thread polls it through the cancel predicate while the UI thread
    /// sets it.
    /// </summary>
    volatile bool _stop;
    /// <summary>
    /// Drive list last rendered; FillDrives compares against it to skip rebuilding, and Choose
    /// nulls it to force a rebuild.
    /// </summary>
    IReadOnlyList<ToolDrive>? _drives;

    public FormatWindow(IDriveHost host, AppSettings settings, Func<IFluxDevice>? open = null)
    {
        _host = host; _s = settings; _open = open;
        InitializeComponent();
        HelpViewer.Register(this, "ref-format");
        UpdateList();
        Choose();
        // Re-reads the drives each time the window is activated while the chooser shows, so a
        // device plugged in meanwhile appears.
        Activated += (_, _) => { if (Choosing) FillDrives(); };
        Loc.Changed += Relabel;
        // A close during a run is cancelled and turned into a stop request; StartAsync calls Close
        // again once the worker ends, and by then _running is false, so that second close goes
        // through.
        Closing += (_, e) =>
        {
            if (!_running) return;
            e.Cancel = true;
            _closing = true;
            Stop_Click(this, new RoutedEventArgs());
        };
        Closed += (_, _) => Loc.Changed -= Relabel;
    }

    public bool Running => _running;

    /// <summary>
    /// While a disk is being detected the neutral banner is left alone; otherwise the latest result
    /// is redrawn in the new language.
    /// </summary>
    void Relabel()
    {
        UpdateList();
        if (Choosing) Choose();
        else if (_done.Count > 0 && !_detecting) ShowResult(_done[^1]);
    }

    bool Choosing => Chooser.Visibility == Visibility.Visible;

    /// <summary>
    /// Verdict colours win over system colours, so a failed PC disk is red, not blue; an unlisted
    /// system gets the last colour.
    /// </summary>
    static Brush BrushFor(FormatResult r)
    {
        uint c = r.Verdict == FormatVerdict.Empty ? 0x5B6675u
               : r.Verdict == FormatVerdict.Failed ? 0xB3261Eu
               : r.Verdict == FormatVerdict.Unknown ? 0x7B3FA0u
               : r.System switch
               {
                   "Amiga" => 0xB8450Eu,
                   "C64" or "C128" or "C64 1581" => 0x3D3BB8u,
                   "PC" => 0x0B67B2u,
                   "Atari ST" => 0x1E7A3Cu,
                   "Atari XL/XE" => 0x7A5127u,
                   "Apple II" => 0x0B7A75u,
                   "Macintosh" => 0x475569u,
                   _ => 0x8A6100u,
               };
        // Splits the packed 0xRRGGBB value by shifting and truncating to bytes, e.g. 0xB8450E
        // gives R 0xB8, G 0x45, B 0x0E.
        var b = new SolidColorBrush(Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c));
        // Frozen so the brush is immutable and can be shared by the banner and every list row.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Builds the dot-separated detail line; empty parts are dropped, Size is skipped when Variant
    /// already contains it, and Ext loses its first character before upper-casing, so ".img" shows
    /// as IMG.
    /// </summary>
    static string Info(FormatResult r)
    {
        var parts = new[]
        {
            r.Name.Length > 0 ? Loc.TrF($"Name: {r.Name}") : "",
            r.Variant,
            r.FileSystem,
            r.Variant.Contains(r.Size) ? "" : r.Size,
            r.Geometry,
            r.Ext.Length > 0 ? Loc.TrF($"passendes Abbild: {r.Ext[1..].ToUpperInvariant()}") : "",
        };
        return string.Join(" · ", parts.Where(x => x.Length > 0));
    }

    /// <summary>
    /// Ignored during a run, because the chooser would hide the live banner.
    /// </summary>
    public void Choose()
    {
        if (_running) return;
        Chooser.Visibility = Visibility.Visible;
        Banner.Visibility = StartBtn.Visibility = Visibility.Collapsed;
        StateText.Text = Loc.Tr("Laufwerk wählen");
        DriveText.Text = Loc.Tr("RetroFluxer liest nur wenige Spuren, jede Diskette dauert nur Sekunden. Es wird nichts geschrieben.");
        _drives = null;
        FillDrives();
    }

    void FillDrives()
    {
        // Unchanged lists return early, so repeated activation does not recreate buttons.
        var now = _host.Drives();
        if (_drives != null && now.SequenceEqual(_drives)) return;
        _drives = now;

        DrivePanel.Children.Clear();
        foreach (var d in now)
        {
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = Loc.TrF($"Laufwerk {d.Drive}"), FontSize = 24, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
            text.Children.Add(new TextBlock { Text = d.TypeText, FontSize = 15, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
            if (d.Device.Length > 0) text.Children.Add(new TextBlock { Text = d.Device, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
            var button = new Button { Content = text, Style = (Style)FindResource("Primary"), MinWidth = 250, Margin = new Thickness(8), Padding = new Thickness(20, 12, 20, 12) };
            AutomationProperties.SetName(button, d.Text);
            // The task is not awaited; StartAsync handles its own errors and ignores clicks while
            // a run is active.
            button.Click += (_, _) => StartAsync(d);
            DrivePanel.Children.Add(button);
        }
        NoDevice.Visibility = now.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        OtherPanel.Visibility = now.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    void Custom_Click(object sender, RoutedEventArgs e)
    {
        // Needs at least one detected drive; the manual entry takes the first DriveInfo item plus
        // the selected unit text and type tag, with an empty device name.
        if (_drives is not { Count: > 0 }) return;
        StartAsync(new(_host.DriveInfo().Item1, (string)((ComboBoxItem)UnitBox.SelectedItem).Content, (string)((ComboBoxItem)TypeBox.SelectedItem).Tag, ""));
    }

    void Other_Click(object sender, RoutedEventArgs e)
    {
        // During a run this only requests a stop; _again makes StartAsync reopen the chooser when
        // the run ends.
        if (!_running) Choose(); else { _again = true; Stop_Click(sender, e); }
    }

    public async Task StartAsync(ToolDrive d)
    {
        // The host may refuse the tool, for example while another one runs, and then nothing
        // changes.
        if (_running || !_host.BeginTool(Loc.Tr("Diskettenformat erkennen"), d.Drive)) return;
        DriveText.Text = d.Text;
        Chooser.Visibility = Visibility.Collapsed;
        Banner.Visibility = OtherBtn.Visibility = Visibility.Visible;
        OtherBtn.IsEnabled = true;
        if (_done.Count > 0) ShowResult(_done[^1]);
        _running = true; _stop = false;
        StartBtn.Visibility = Visibility.Collapsed; StopBtn.Visibility = Visibility.Visible; StopBtn.IsEnabled = true;

        string? error = null;
        try
        {
            // The device is created and disposed on the worker thread; the probe flags follow the
            // type code, so "525_40" marks a 40-track drive and any code except "35" sets the
            // second flag.
            await Task.Run(() =>
            {
                using IFluxDevice dev = _open != null ? _open() : new Greaseweazle(d.Port);
                var run = new FormatCheck(dev, new ProbeDrive(d.Drive, d.Type == "525_40", d.Type != "35", "auto"));
                run.PhaseChanged += p => Dispatcher.BeginInvoke(() => ShowPhase(p));
                run.Done += r => Dispatcher.BeginInvoke(() => AddResult(r));
                _run = run;
                run.Run(() => _stop || _host.ToolCancelled);
            });
        }
        catch (Exception e) { error = Loc.TrText(e.Message); }

        // Waits for one dispatcher round so phase or result callbacks still queued by the worker
        // can run before the state below is reset.
        await Dispatcher.InvokeAsync(() => { });
        _run = null; _running = false; _detecting = false;
        NowBtn.Visibility = OtherBtn.Visibility = Busy.Visibility = StopBtn.Visibility = Visibility.Collapsed;
        StartBtn.Visibility = Visibility.Visible;
        // A run stopped without any disk and without an error goes back to the chooser.
        if (_done.Count > 0) ShowResult(_done[^1]);
        else if (error == null) _again = true;
        else Neutral(Loc.Tr("Unterbrochen"), Loc.Tr("Keine Diskette geprüft"), error);
        StateText.Text = error != null ? Loc.TrF($"Unterbrochen: {error}") : Loc.Tr("Beendet");

        // On success the host gets the summary line, so it must be computed by UpdateList
        // beforehand.
        _host.EndTool(Loc.Tr("Diskettenformat erkennen: ") + (error ?? SumText.Text), error == null);
        if (_closing) Close();
        else if (_again) Choose();
        _again = false;
    }

    void Stop_Click(object sender, RoutedEventArgs e)
    {
        // The worker sees this through the cancel predicate; the buttons are disabled so the
        // request cannot be repeated.
        _stop = true;
        StopBtn.IsEnabled = OtherBtn.IsEnabled = false;
        NowBtn.Visibility = Visibility.Collapsed;
        StateText.Text = Loc.Tr("Breche ab …");
    }

    void Now_Click(object sender, RoutedEventArgs e)
    {
        NowBtn.Visibility = Visibility.Collapsed;
        // Null-conditional because the run may already have ended when the click arrives.
        _run?.CheckNow();
    }

    void ShowPhase(FormatCheck.Phase p)
    {
        // After a stop, late phase events must not overwrite the aborting message.
        if (_stop) return;
        // Number the next disk will get once its result arrives.
        int n = _done.Count + 1;
        _detecting = p == FormatCheck.Phase.Detect;
        NowBtn.Visibility = _detecting ? Visibility.Collapsed : Visibility.Visible;
        Busy.Visibility = _detecting ? Visibility.Visible : Visibility.Collapsed;
        switch (p)
        {
            case FormatCheck.Phase.WaitInsert:
                StateText.Text = _done.Count == 0 ? Loc.Tr("Diskette einlegen") : Loc.Tr("Nächste Diskette einlegen");
                if (_done.Count == 0) Neutral(Loc.Tr("RetroFluxer wartet auf die Diskette."), Loc.Tr("Diskette einlegen"), Loc.Tr("Die Prüfung beginnt von selbst."));
                break;
            case FormatCheck.Phase.Detect:
                _host.NewDisk(Loc.TrF($"Diskettenformat erkennen · Diskette {n}"));
                StateText.Text = Loc.TrF($"Diskette {n} wird geprüft …");
                Neutral(Loc.TrF($"Diskette {n}"), Loc.Tr("Format wird erkannt …"), "");
                break;
            case FormatCheck.Phase.WaitRemove:
                StateText.Text = Loc.Tr("Fertig – Diskette herausnehmen und die nächste einlegen");
                break;
        }
    }

    /// <summary>
    /// Grey banner for waiting or detecting; the smaller font distinguishes it from a verdict,
    /// shown at 54.
    /// </summary>
    void Neutral(string lead, string big, string info)
    {
        Banner.Background = new SolidColorBrush(Color.FromRgb(0x3A, 0x44, 0x54));
        LeadText.Text = lead;
        BigText.Text = big;
        InfoText.Text = info;
        NoteText.Text = "";
        BigText.FontSize = 38;
    }

    void ShowResult(FormatResult r)
    {
        Busy.Visibility = Visibility.Collapsed;
        Banner.Background = BrushFor(r);
        (LeadText.Text, BigText.Text) = r.Headline;
        BigText.FontSize = 54;
        InfoText.Text = Info(r);
        NoteText.Text = r.Note;
    }

    void AddResult(FormatResult r)
    {
        _detecting = false;
        // Numbers are 1-based in arrival order, e.g. the third result gets 3.
        r.Number = _done.Count + 1;
        _done.Add(r);
        ShowResult(r);
        UpdateList();
        List.ScrollIntoView(List.Items[^1]);
        // Known and Likely verdicts sound the asterisk; every other verdict the exclamation.
        if (_s.PlaySound) (r.Verdict is FormatVerdict.Known or FormatVerdict.Likely ? System.Media.SystemSounds.Asterisk : System.Media.SystemSounds.Exclamation).Play();
        // Empty parts are dropped and the duration has one decimal, so 3.46 seconds logs as 3.5 s.
        _host.ToolLog(string.Join(" · ", new[] { Loc.TrF($"Diskette {r.Number}: {r.Short}"), Info(r), r.Note, Loc.TrF($"{r.Duration.TotalSeconds:0.0} s") }.Where(x => x.Length > 0)));
    }

    /// <summary>
    /// Read-only view of a result for the list's bindings; Tip stacks headline, details and note on
    /// separate lines.
    /// </summary>
    sealed record Row(FormatResult R)
    {
        public Brush Brush => BrushFor(R);
        public string Short => R.Short;
        public int Number => R.Number;
        public string Variant => string.Join(" ", new[] { R.Variant, R.FileSystem }.Where(x => x.Length > 0));
        public string Name => R.Name;
        public string Size => R.Size;
        public string Note => R.Note;
        public string Tip => string.Join("\n", new[] { string.Join(" ", R.Headline.Item1, R.Headline.Item2), Info(R), R.Note }.Where(x => x.Length > 0));
    }

    void UpdateList()
    {
        // A fresh list is assigned each time, so the list control always shows the current
        // results.
        List.ItemsSource = _done.Select(r => new Row(r)).ToList();
        SaveBtn.IsEnabled = ClearBtn.IsEnabled = _done.Count > 0;
        // The summary groups by Short, most frequent first: Short values A, B, A give two disks of
        // A, then one of B.
        SumText.Text = _done.Count == 0
            ? Loc.Tr("Noch keine Diskette geprüft")
            : (_done.Count == 1 ? Loc.Tr("1 Diskette") : Loc.TrF($"{_done.Count} Disketten")) + ": "
              + string.Join(" · ", _done.GroupBy(r => r.Short).OrderByDescending(g => g.Count()).Select(g => $"{g.Count()} {g.Key}"));
    }

    void Clear_Click(object sender, RoutedEventArgs e)
    {
        _done.Clear();
        UpdateList();
        // During a run only the list is cleared; the banner keeps showing the run.
        if (!_running) Choose();
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        var d = new SaveFileDialog
        {
            Title = Loc.Tr("Liste speichern"),
            Filter = Loc.Tr("CSV-Datei") + "|*.csv",
            FileName = Loc.TrF($"Diskettenformate {DateTime.Now:yyyy-MM-dd}.csv")
        };
        if (d.ShowDialog(this) != true) return;
        // Written as UTF-8 with a byte order mark; a write failure only shows a warning and keeps
        // the list.
        try { File.WriteAllText(d.FileName, FormatCheck.Csv(_done), new UTF8Encoding(true)); }
        catch (Exception e2) { MessageBox.Show(this, e2.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}

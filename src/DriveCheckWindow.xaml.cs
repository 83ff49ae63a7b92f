/*
 * Runs a drive measurement on a background task and shows up to three results side by side, with
 * lamps for the overall verdict. Start_Click takes the tool slot from the host and opens the
 * device on a worker. It then runs DriveCheck.Run with progress and stop callbacks, keeps the
 * result and calls Refresh. Refresh derives the verdict from all kept runs through
 * DriveCheck.Advice, updates lamps and texts, and rebuilds the table grid from scratch. The
 * _running, _stop and _closing flags link the buttons, the close guard and the worker, so a close
 * requested mid-run happens only after the run returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading.Tasks;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class DriveCheckWindow : Window
{
    /// <summary>
    /// Cap on kept results; when a completed run would exceed it, the oldest is dropped.
    /// </summary>
    private const int MaxRuns = 3;

    private readonly IDriveHost _host;
    private readonly System.Func<IFluxDevice>? _open;
    private readonly List<DriveCheckResult> _runs = new();
    private bool _running;
    private bool _closing;
    /// <summary>
    /// Set on the UI thread and polled by the worker through stop(), hence volatile.
    /// </summary>
    private volatile bool _stop;

    /// <summary>
    /// Indexed by the numeric CheckLevel value in BrushOf, so every level must map to 0–3 or the
    /// lookup throws.
    /// </summary>
    private static readonly Color[] Lamp =
    {
        Color.FromRgb(0x8a, 0x93, 0xa3),
        Color.FromRgb(0x2e, 0xad, 0x5b),
        Color.FromRgb(0xf5, 0xb7, 0x31),
        Color.FromRgb(0xe5, 0x48, 0x4d),
    };

    private static Brush BrushOf(CheckLevel l) => new SolidColorBrush(Lamp[(int)l]);

    public DriveCheckWindow(IDriveHost host, System.Func<IFluxDevice>? open = null)
    {
        _host = host;
        _open = open;
        InitializeComponent();
        HelpViewer.Register(this, "ref-drivecheck");

        // Drive changes are picked up while nothing is running; the table
        // belongs to its data and is not touched behind the user's back.
        Activated += (_, _) =>
        {
            if (!_running) DriveText.Text = _host.DriveInfo().Item5;
        };
        // Loc.Changed re-renders all texts on a language switch; the handler is removed on Closed
        // so the event no longer holds this window.
        Loc.Changed += Refresh;
        Closing += (_, e) =>
        {
            // While a run is active, closing is refused and turned into a stop request;
            // Start_Click then closes once the worker returns. If the host has already cancelled
            // the tool, the close goes through.
            if (_running && !_host.ToolCancelled) { e.Cancel = true; _closing = _stop = true; }
        };
        Closed += (_, _) => Loc.Changed -= Refresh;
        Refresh();
    }

    public bool Running => _running;

    private void Refresh()
    {
        var (level, head, advice) = DriveCheck.Advice(_runs);
        // Only the lamp matching the verdict is lit; for any other level all three stay idle.
        var idle = new SolidColorBrush(Color.FromRgb(0x2b, 0x30, 0x39));
        LampGood.Fill = level == CheckLevel.Good ? BrushOf(level) : idle;
        LampFair.Fill = level == CheckLevel.Fair ? BrushOf(level) : idle;
        LampBad.Fill = level == CheckLevel.Bad ? BrushOf(level) : idle;
        HeadText.Text = head;
        AdviceText.Text = advice;
        DriveText.Text = _host.DriveInfo().Item5;
        StartText.Text = _runs.Count == 0
            ? Loc.Tr("Messung starten")
            : Loc.Tr("Mit anderer Diskette messen");
        // Clearing is offered only when there are results and no run could add to them
        // concurrently.
        ClearBtn.Visibility = _runs.Count > 0 && !_running ? Visibility.Visible : Visibility.Collapsed;
        if (!_running)
            StatusText.Text = _runs.Count == 0
                ? Loc.Tr("Die Messung dauert etwa eine halbe Minute.")
                : "";
        BuildTable();
    }

    // One column for the row names, then a column per measurement. Rows are
    // grouped by measurement, a border separating them — consecutive elements
    // sit directly on top of one another.
    private void BuildTable()
    {
        Table.Children.Clear();
        Table.RowDefinitions.Clear();
        Table.ColumnDefinitions.Clear();
        if (_runs.Count == 0) return;

        Table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        foreach (var _ in _runs)
            Table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 210 });

        // Captured by Place, so each row must be fully placed before row is advanced.
        int row = 0;
        void Place(FrameworkElement e, int col, int span = 1)
        {
            Grid.SetRow(e, row); Grid.SetColumn(e, col); Grid.SetColumnSpan(e, span);
            Table.Children.Add(e);
        }
        void BeginRow() => Table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        TextBlock Cell(string s, string? style = null)
        {
            var t = new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap };
            if (style != null) t.Style = (Style)FindResource(style);
            return t;
        }

        BeginRow(); // header: one diskette per column
        for (int i = 0; i < _runs.Count; i++)
        {
            var head = new StackPanel { Margin = new Thickness(0, 0, 12, 8) };
            var title = Cell(Loc.TrF($"Messung {i + 1}"));
            title.FontWeight = FontWeights.SemiBold;
            head.Children.Add(title);
            string dd = (_runs[i].Disk.Length > 0 ? _runs[i].Disk + " · " : "")
                        + _runs[i].Time.ToString("HH:mm");
            // Marks a column whose disk matches an earlier column per SameDisk.
            if (_runs.Take(i).Any(x => x.SameDisk(_runs[i])))
                dd += " · " + Loc.Tr("dieselbe Diskette");
            head.Children.Add(Cell(dd, "Muted"));
            Place(head, i + 1);
        }
        row++;

        // Rows appear in every result even if they were dropped from one of the
        // measurements; a gap shows that, rather than an odd number of cells.
        foreach (var id in _runs.SelectMany(r => r.Lines).Select(l => l.Id).Distinct())
        {
            // Name and hint come from the newest run containing the row; Last cannot fail because
            // id was taken from some run.
            var template = _runs.Select(r => r.Line(id)).Last(l => l != null)!;
            BeginRow();
            var sep = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 0, 0, 0) };
            sep.SetResourceReference(Border.BorderBrushProperty, "Line");
            // Spans the label column plus every measurement column and shares the row with the
            // name, drawing a top rule above each group.
            Place(sep, 0, _runs.Count + 1);
            var name = Cell(template.Name);
            name.FontWeight = FontWeights.SemiBold;
            name.Margin = new Thickness(0, 9, 12, 0);
            Place(name, 0);
            for (int i = 0; i < _runs.Count; i++)
            {
                var l = _runs[i].Line(id);
                if (l == null) continue; // measurement skipped this row
                var cell = new DockPanel { Margin = new Thickness(0, 9, 12, 0) };
                var dot = new Ellipse { Width = 12, Height = 12, Fill = BrushOf(l.Level), Margin = new Thickness(0, 3, 8, 0),
                                        VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(dot, Dock.Left);
                cell.Children.Add(dot);
                cell.Children.Add(Cell(l.Value));
                cell.ToolTip = LevelText(l.Level);   // text alongside the colour, for colour-blind users
                Place(cell, i + 1);
            }
            row++;
            BeginRow();
            // Each id takes two grid rows, values then hint. With 2 runs and 3 ids the grid has 1
            // + 3·2 = 7 rows and 3 columns.
            var hint = Cell(template.Hint, "Muted");
            hint.Margin = new Thickness(0, 2, 12, 9);
            Place(hint, 1, _runs.Count);
            row++;
        }
    }

    private static string LevelText(CheckLevel l) => l switch
    {
        CheckLevel.Good => Loc.Tr("gut"),
        CheckLevel.Fair => Loc.Tr("grenzwertig"),
        CheckLevel.Bad => Loc.Tr("schlecht"),
        _ => Loc.Tr("nicht bewertet")
    };

    private async void Start_Click(object? sender, RoutedEventArgs e)
    {
        if (_running) return;
        var d = _host.DriveInfo();
        // Different drive than the previous measurements — a comparison
        // would be meaningless, so those start again.
        if (_runs.Count > 0 && _runs[0].Drive != d.Drive) _runs.Clear();
        if (!_host.BeginTool(Loc.Tr("Laufwerks-Check"))) return;

        _running = true; _stop = false;
        StartBtn.Visibility = ClearBtn.Visibility = Visibility.Collapsed;
        StopBtn.Visibility = Prog.Visibility = Visibility.Visible;
        Prog.Value = 0;

        // Either the Stop button or a host-side cancel ends the measurement.
        bool stop() => _stop || _host.ToolCancelled;
        // Called from the worker thread, so updates are marshalled to the UI dispatcher.
        void progress(string s, double p) => Dispatcher.BeginInvoke(() => { StatusText.Text = s; Prog.Value = p; });

        string? error = null;
        DriveCheckResult? r = null;
        try
        {
            r = await Task.Run(() =>
            {
                // Opened on the worker: a USB transfer while the dialog waits.
                using IFluxDevice dev = _open != null ? _open() : new Greaseweazle(d.Port);
                return DriveCheck.Run(dev, d.Drive, d.Type == "525_40", d.Type != "35",
                                      d.Density, progress, stop);
            });
        }
        catch (System.Exception ex) { error = Loc.TrText(ex.Message); }

        _running = false;
        // A run counts only if it raised no error and no stop was requested, even if the worker
        // returned a result.
        bool done = error == null && !stop();
        if (done)
        {
            _runs.Add(r!);
            // Example: runs 1, 2, 3 kept, run 4 added gives four entries, so run 1 is removed and
            // 2, 3, 4 remain.
            if (_runs.Count > MaxRuns) _runs.RemoveAt(0);
        }
        StartBtn.Visibility = Visibility.Visible;
        StopBtn.Visibility = Visibility.Collapsed;
        Prog.Visibility = Visibility.Hidden;
        Refresh();
        // Set after Refresh, which blanks the status once results exist and no run is active.
        StatusText.Text = error ?? (done ? "" : Loc.Tr("Messung abgebrochen."));
        if (done)
            foreach (var l in r!.Lines)
                _host.ToolLog($"{l.Name}: {l.Value} ({LevelText(l.Level)})");
        // HeadText is read after Refresh, so the log carries the verdict including the new run;
        // the success flag ignores an abort.
        _host.EndTool(Loc.Tr("Laufwerks-Check: ") + (error ?? (done ? HeadText.Text : Loc.Tr("Messung abgebrochen."))),
                      error == null);
        // Completes a close that was deferred by the Closing handler.
        if (_closing) Close();
    }

    private void Stop_Click(object? sender, RoutedEventArgs e)
    {
        // Only requests the stop; the worker ends the run when it next checks stop().
        _stop = true;
        StatusText.Text = Loc.Tr("Breche ab …");
    }

    private void Clear_Click(object? sender, RoutedEventArgs e)
    {
        _runs.Clear();
        Refresh();
    }
}

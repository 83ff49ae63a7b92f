/*
 * Draws a floppy disk as one or two disc plates with one coloured ring per track, fed either by an
 * image file loaded on a worker thread (LoadAsync) or live from the FluxMonitor.TrackRead event
 * during a scan. Live tracks are analysed on pool threads, at most two at a time, and handed to
 * the UI thread. Each result is tagged with a scan job number so that results from older scans are
 * dropped. The raw flux of each live read is also kept per track. RescueAsync later uses it to
 * re-read faulty tracks on the device, and marks recovered sectors back into the shown disk
 * through the dispatcher. UpdateTexts and Describe rebuild the titles, legend, statistics and
 * tooltip from the current XrayDisk. SavePng renders the same disk into a fixed-size PNG.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RetroFluxer.Controls;
using RetroFluxer.Services;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Pen = System.Windows.Media.Pen;

namespace RetroFluxer;

/// <summary>
/// Das Disketten-Röntgen: die Diskette als Scheibe, in der jede Spur eine
/// Farbe ist – Sektoren, Lücken, Weak Bits und eigenes Format. Öffnet sich in
/// einem eigenen Fenster.
/// </summary>
public sealed partial class DiskXrayWindow : Window
{
  /// <summary>
  /// Tooltip colours: grey for the row labels, and green, red and amber for value rows that
  /// Describe marks as good, bad or noteworthy.
  /// </summary>
  static readonly Brush TipLabel = new SolidColorBrush(Color.FromRgb(163, 170, 203));
  static readonly Brush TipGood = new SolidColorBrush(Color.FromRgb(74, 222, 128));
  static readonly Brush TipBad = new SolidColorBrush(Color.FromRgb(255, 120, 120));
  static readonly Brush TipWarn = new SolidColorBrush(Color.FromRgb(246, 196, 83));

  /// <summary>
  /// The disk on display. Null shows the empty panel. It is replaced by LoadAsync or by the first
  /// batch of a live job in AddLive, and read only on the UI thread.
  /// </summary>
  private XrayDisk? _disk;
  /// <summary>
  /// Cancels the image load in progress. Every LoadAsync replaces it, and a live takeover or
  /// closing the window cancels it. LoadAsync compares instances by reference to tell whether it is
  /// still the newest load.
  /// </summary>
  private CancellationTokenSource? _cts;
  /// <summary>
  /// True from BeginJob until AddLive has collected enough tracks of the new scan to replace the
  /// shown disk.
  /// </summary>
  private bool _newJob;
  /// <summary>
  /// Raised on every BeginJob. OnTrackRead captures it, so AddLive can drop results of an earlier
  /// scan and KeepFlux can group the kept flux by scan.
  /// </summary>
  private int _jobNo;
  /// <summary>
  /// The shown disk comes from a live scan rather than from a file. Rescue and the protection
  /// re-check at the end of a job only run in this state.
  /// </summary>
  private bool _live;
  /// <summary>
  /// Tracks of a new scan collected before the switch. Keyed by (cylinder, head), so a repeated
  /// read of the same track overwrites the earlier one.
  /// </summary>
  private readonly Dictionary<(int, int), XrayTrack> _pending = [];
  /// <summary>
  /// Caps concurrent track analyses at two, however fast the reader threads deliver tracks.
  /// </summary>
  private readonly SemaphoreSlim _slots = new(2);

  /// <summary>Host-Dienste. Ist eines gesetzt, darf Retten in diesem Fenster laufen.</summary>
  public IDriveHost? Host
  {
    get;
    init;
  }

  /// <summary>Öffnet das Gerät für die Rettung; ohne sie wird ein Greaseweazle geöffnet.</summary>
  public Func<IFluxDevice>? OpenDevice
  {
    get;
    init;
  }

  /// <summary>Die Rettung liest noch.</summary>
  public bool Rescuing => _rescuing;

  /// <summary>Was die Rettung bisher geborgen hat.</summary>
  public DiskRescue? Rescue => _rescue;

  /// <summary>Die angezeigte Diskette.</summary>
  public XrayDisk? Disk => _disk;

  /// <summary>
  /// Wires the view events, language change and the static flux monitor. Both static subscriptions
  /// are removed on Closed, since a static event would otherwise keep the window reachable.
  /// </summary>
  public DiskXrayWindow()
  {
    InitializeComponent();
    HelpViewer.Register(this, "ref-xray");
    View.HitChanged += ShowTip;
    // Pinning or moving over a track changes which single track the rescue bar offers, so the bar
    // is refreshed on every hit change.
    View.HitChanged += (_, _) => UpdateRescue();
    View.TrackOpened += OpenAnalysis;
    Closing += (_, e) =>
    {
      // Eine laufende Rettung erst anhalten, dann schließen.
      if (_rescuing && Host?.ToolCancelled == false)
      {
        // Closing is refused and the stop flag is raised instead. RescueAsync then calls Close
        // itself once the worker has finished and _rescuing is false again. If the host has
        // already cancelled the tool, the window closes at once.
        e.Cancel = true;
        _closeAfterRescue = _rescueStop = true;
      }
    };
    _liveTimer.Tick += (_, _) =>
    {
      // The timer stops itself, so it fires once per start. AddLive restarts it, which gives at
      // most one redraw every 250 ms while tracks stream in.
      _liveTimer.Stop();
      View.DataChanged();
      // The protection check runs only when no scan is active, because a disabled scan button
      // means a job is still running.
      if (ScanBtn.IsEnabled && _live)
        FindProtection();
      UpdateTexts();
    };
    FluxMonitor.TrackRead += OnTrackRead;
    Loc.Changed += UpdateTexts;
    Closed += (_, _) =>
    {
      FluxMonitor.TrackRead -= OnTrackRead;
      Loc.Changed -= UpdateTexts;
      // Abandons an image load that is still running, so its result is never applied to a closed
      // window.
      _cts?.Cancel();
    };
    UpdateTexts();
  }

  /// <summary>Die Rettung gilt nur für die Diskette, an der geröntgt wurde.</summary>
  private void ForgetRescue()
  {
    // Only the rescue result and its status note are dropped. The kept flux stays, because it
    // still belongs to the job it was measured in.
    _rescue = null;
    _rescueNote = "";
  }

  /// <summary>Hebt die Flussdaten einer Messung für die Rettung auf.</summary>
  private void KeepFlux(int cyl, int head, FluxTrack t, int job)
  {
    // Called on the reader thread. Reads made during a rescue are not kept, and without a host
    // there is no rescue to keep flux for.
    if (_rescuing || Host == null)
      return;
    // The track is packed before taking the lock, which keeps the time under the lock short.
    // RescueAsync copies _flux under the same lock.
    var row = new PackedFlux(t);
    lock (_flux)
    {
      // Neue Diskette: alte Abbildung fallenlassen.
      if (_fluxJob != job)
      {
        _flux.Clear();
        _fluxJob = job;
      }
      if (!_flux.TryGetValue((cyl, head), out var list))
        _flux[(cyl, head)] = list = [];
      // Example: with KeepReads at 3, the fourth read of track (10, 0) in the same job is ignored.
      if (list.Count < KeepReads)
        list.Add(row);
    }
  }

  // ------------------------------------------------------------------ Scanner-Fläche

  /// <summary>Der Scanner hat eine Neuvermessung begonnen.</summary>
  public void BeginJob(string title)
  {
    // While a rescue runs, the job number stays unchanged, so the disk being rescued is not
    // replaced by scan results.
    if (_rescuing)
      return;
    // Analyses still in flight carry the old number and will be ignored by AddLive.
    _jobNo = _jobNo + 1;
    _newJob = true;
    _pending.Clear();
    _liveTitle = title;
    // The disabled scan button doubles as the "job running" marker for the live timer, EndJob,
    // UpdateRescue and FindProtection's caller.
    ScanBtn.IsEnabled = false;
  }

  public void EndJob()
  {
    if (_rescuing)
      return;
    // The protection check is repeated once on the complete disk, after the per-track checks done
    // by the live timer.
    ScanBtn.IsEnabled = true;
    if (_live && _disk != null)
    {
      FindProtection();
      UpdateTexts();
    }
  }

  /// <summary>
  /// Spuren, die keinem sauberen Format entsprechen, können Kopierschutz oder
  /// fremdes Format sein. Die C64-Erkennung läuft in einem eigenen Faden;
  /// ein neuerer Aufruf überholt ein noch laufendes Ergebnis (<see cref="_protNo"/>).
  /// </summary>
  private int _protNo;

  /// <summary>
  /// MFM protection is computed synchronously. C64 protection runs on a worker, and its result is
  /// applied only if no newer call started and the same disk is still shown. As an async void
  /// method it must not throw, so failures of the detection are swallowed.
  /// </summary>
  private async void FindProtection()
  {
    var d = _disk;
    if (d == null)
      return;
    // Example: call 1 is still running when call 2 starts. When call 1 finishes, no is 1 but
    // _protNo is 2, so its result is discarded.
    var no = ++_protNo;
    if (!d.C64)
    {
      d.Protection = DiskXray.MfmProtection(d);
      return;
    }
    // C64-GCR steckt in den Bitzellen – eigene Analyse auf der Kurve.
    var tracks = d.C64Tracks();
    string? found = null;
    try
    {
      found = await Task.Run(() => DiskXray.C64Protection(tracks));
    }
    catch
    {
      // Ein Fehler in der Erkennung verschweigt den Schutz, statt das Röntgen zu stören.
    }
    // Both checks are needed: a newer call may target the same disk, and a new disk may have
    // arrived without a newer call.
    if (no != _protNo || !ReferenceEquals(d, _disk))
      return;
    d.Protection = found;
    UpdateTexts();
  }

  /// <summary>Die Nachricht kommt aus den Lesefäden – hier auf den Dispatcher.</summary>
  private void OnTrackRead(int cyl, int head, FluxTrack flux)
  {
    // The job number is read on the reader thread at arrival time, not after the analysis, so a
    // scan restarted during the analysis still marks this result as stale.
    var job = _jobNo;
    KeepFlux(cyl, head, flux, job);
    // Fire-and-forget. The analysis waits for a free slot on a pool thread, never on the reader
    // thread.
    _ = Task.Run(async () =>
    {
      await _slots.WaitAsync();
      try
      {
        var t = DiskXray.Analyze(flux, cyl, head);
        // AddLive touches the disk and the controls, so it is posted to the dispatcher.
        Dispatcher.BeginInvoke(() => AddLive(t, job));
      }
      catch
      {
        // Eine Spur, die sich nicht auswerten lässt, fehlt einfach.
      }
      finally
      {
        _slots.Release();
      }
    });
  }

  private void AddLive(XrayTrack t, int job)
  {
    // The job check drops results that arrive after BeginJob of a newer scan.
    if (LiveCheck.IsChecked != true || job != _jobNo)
      return; // Live-Durchsicht aus oder veraltete Messung
    if (_newJob)
    {
      _pending[(t.Cyl, t.Head)] = t;
      // Liegt schon eine Scheibe, wird sie erst nach vier Spuren der neuen ersetzt.
      if (_disk == null || _pending.Count >= 4)
      {
        _newJob = false;
        _live = true;
        // Ties the shown disk to the flux job number, which HasFlux compares to decide whether a
        // rescue is possible.
        _shownJob = job; // die Messungen derselben Neuvermessung bleiben aufgehoben
        ForgetRescue();
        _cts?.Cancel(); // ein noch ladendes Abbild wird verworfen
        Prog.Visibility = Visibility.Collapsed;
        // Without a title from BeginJob, the generic inserted-disk title is used.
        _disk = new XrayDisk { Source = XraySource.Flux, Title = _liveTitle == "" ? Loc.Tr("Eingelegte Diskette") : _liveTitle };
        _disk.PutAll(_pending.Values);
        _pending.Clear();
        View.Disk = _disk;
        UpdateTexts();
      }
      return;
    }
    if (!_live || _disk == null)
      return;
    // The rescue counts cylinders in format steps, so only physical cylinders on a step boundary
    // have a rescued track. Example with Step 2: physical cylinder 10 looks up rescue cylinder 5,
    // and cylinder 11 is skipped.
    if (_rescue is { } r && t.Cyl % r.Format.Step == 0 && r.Tracks.TryGetValue((t.Cyl / r.Format.Step, t.Head), out var rt))
      DiskXray.MarkFound(t, rt);
    _disk.Put(t);
    // Redraws are batched through the timer instead of happening per track.
    if (!_liveTimer.IsEnabled)
      _liveTimer.Start();
  }

  private readonly DispatcherTimer _liveTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

  // ------------------------------------------------------------------ Laden

  /// <summary>Der Scannen-Knopf wurde gedrückt.</summary>
  public event Action? ScanRequested;

  /// <summary>
  /// Loads a flux, track or sector image on a worker and shows it. Progress, result and error are
  /// applied only while this call's token source is still the newest one and no live scan has taken
  /// over.
  /// </summary>
  public async Task LoadAsync(string path)
  {
    _cts?.Cancel();
    // The new token source is set even during a rescue, so an older load is still superseded.
    var cts = _cts = new CancellationTokenSource();
    if (_rescuing)
      return; // die Scheibe bleibt so, wie die Rettung sie gerade hat
    _live = false;
    _disk = null;
    View.Disk = null;
    ForgetRescue();
    // Kept flux belongs to a scanned disk, not to a file, so it is dropped. HasFlux then stays
    // false for the loaded image.
    lock (_flux)
      _flux.Clear();
    EmptyText.Text = Loc.TrF($"Röntge {Path.GetFileName(path)} …");
    Prog.Value = 0;
    Prog.Visibility = Visibility.Visible;
    UpdateTexts();
    try
    {
      var disk = await Task.Run(() => DiskXray.Load(path, p => Dispatcher.BeginInvoke(() =>
      {
        // Progress callbacks of a superseded load can still be queued, so each one checks again
        // before touching the bar.
        if (ReferenceEquals(cts, _cts))
          Prog.Value = p;
      }), cts.Token));
      // A live scan that started during the load wins, and the loaded disk is discarded.
      if (!ReferenceEquals(cts, _cts) || _live)
        return;
      _disk = disk;
      View.Disk = disk;
    }
    catch (OperationCanceledException)
    {
      // A cancelled load leaves the window to whichever load or scan replaced it.
      return;
    }
    catch (Exception ex)
    {
      if (!ReferenceEquals(cts, _cts) || _live)
        return;
      EmptyText.Text = Loc.TrF($"„{Path.GetFileName(path)}“ lässt sich nicht anzeigen:\n{Loc.TrText(ex.Message)}");
    }
    finally
    {
      // Only the current load hides the progress bar, so a newer load's bar is not hidden by an
      // older one.
      if (ReferenceEquals(cts, _cts))
        Prog.Visibility = Visibility.Collapsed;
    }
    UpdateTexts();
  }

  private async void Open_Click(object sender, RoutedEventArgs e)
  {
    var dlg = new Microsoft.Win32.OpenFileDialog
    {
      Title = Loc.Tr("Abbild röntgen"),
      Filter = Loc.Tr("Flux-, Spur- und Sektorabbilder") + "|" + DiskXray.Pattern + "|" + Loc.Tr("Alle Dateien") + "|*.*",
    };
    if (dlg.ShowDialog(this) == true)
      await LoadAsync(dlg.FileName);
  }

  private void Window_DragOver(object sender, DragEventArgs e)
  {
    // Offers a copy only when the first dropped file has an extension the loader supports. Other
    // files get the no-drop cursor.
    e.Effects = e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0 && DiskXray.Supported(files[0])
      ? DragDropEffects.Copy : DragDropEffects.None;
    e.Handled = true;
  }

  private async void Window_Drop(object sender, DragEventArgs e)
  {
    // Only the first of several dropped files is loaded.
    if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
      await LoadAsync(files[0]);
  }

  private void Scan_Click(object sender, RoutedEventArgs e)
  {
    // Die Live-Durchsicht muss an sein, sonst kommt vom Scannen nichts an.
    LiveCheck.IsChecked = true;
    ScanRequested?.Invoke();
  }

  private void Reset_Click(object sender, RoutedEventArgs e)
  {
    View.ResetView();
  }

  // ------------------------------------------------------------------ Texte

  private static string EncodingText(string enc) => enc switch
  {
    "AmigaDOS" => Loc.Tr("AmigaDOS (MFM)"),
    "IBM-MFM" => Loc.Tr("IBM-Format (MFM)"),
    "IBM-FM" => Loc.Tr("IBM-Format (FM)"),
    "CBM-GCR" => "Commodore DOS (GCR)",
    "Apple-GCR" => "Apple II (GCR)",
    "Macintosh-GCR" => "Macintosh (GCR)",
    _ => Loc.Tr("eigenes Format"),
  };

  /// <summary>System, Diskettengröße und bei MFM die Dichte (kurze Bitzellen: HD).</summary>
  private static string SystemText(XrayDisk d)
  {
    // HD means more than half of the tracks in the disk's own encoding have bit cells under 1.4
    // µs. Example: 160 such tracks with 90 short ones gives 180 > 160, so HD. Exactly 80 would
    // count as DD.
    var hd = d.Encoding is "AmigaDOS" or "IBM-MFM"
        && d.Tracks.Count(t => t.Encoding == d.Encoding && t.CellUs < 1.4) * 2 > d.Tracks.Count(t => t.Encoding == d.Encoding);
    string enc = d.Encoding switch
    {
      "AmigaDOS" => "Amiga",
      "IBM-MFM" => hd ? "PC" : Loc.Tr("PC, Atari ST und andere"),
      "IBM-FM" => Loc.Tr("Einfache Dichte"),
      "CBM-GCR" => "C64",
      "Apple-GCR" => "Apple II",
      "Macintosh-GCR" => "Macintosh",
      _ => Loc.Tr("Eigenes Format"),
    };
    string size = d.Is525 ? Loc.Tr("5,25 Zoll") : Loc.Tr("3,5 Zoll");
    // The HD/DD suffix is added only for the two MFM encodings. Other systems show just system and
    // size.
    return enc + " · " + size + (d.Encoding is "AmigaDOS" or "IBM-MFM" ? (hd ? " HD" : " DD") : "");
  }

  private static string Numbers(XrayDisk d)
  {
    var all = d.Tracks.ToList();
    var parts = new List<string> { Loc.TrF($"{all.Count} Spuren") };
    if (d.SectorsTotal > 0)
      parts.Add(Loc.TrF($"{d.SectorsOk} von {d.SectorsTotal} Sektoren fehlerfrei"));
    // Formatted tracks without any decoded sector count as tracks in their own format. Unformatted
    // ones are counted separately.
    var plain = all.Count(t => !t.Unformatted && t.SectorsTotal == 0);
    var unformatted = all.Count(t => t.Unformatted);
    if (plain > 0)
      parts.Add(plain == 1 ? Loc.Tr("1 Spur im eigenen Format") : Loc.TrF($"{plain} Spuren im eigenen Format"));
    if (unformatted > 0)
      parts.Add(Loc.TrF($"{unformatted} unformatiert"));
    if (d.Source == XraySource.Flux && all.Count > 0)
      parts.Add(Loc.TrF($"Drehzahl {60.0 / all.Average(t => t.RevSeconds):0.0} U/min"));
    if (d.Protection != null)
      parts.Add(Loc.TrF($"Kopierschutz: {Loc.TrText(d.Protection)}"));
    return string.Join("   ·   ", parts);
  }

  private static string KindText(XrayKind k) => k switch
  {
    XrayKind.DataEven => Loc.Tr("Daten (gerader Sektor)"),
    XrayKind.DataOdd => Loc.Tr("Daten (ungerader Sektor)"),
    XrayKind.Header => Loc.Tr("Sektorkopf"),
    XrayKind.Sync => Loc.Tr("Sync"),
    XrayKind.Gap => Loc.Tr("Lücke"),
    XrayKind.Error => Loc.Tr("Lesefehler"),
    XrayKind.Weak => Loc.Tr("Instabil (Weak Bits)"),
    XrayKind.Density => Loc.Tr("Abweichende Dichte"),
    XrayKind.Raw => Loc.Tr("Eigenes Format"),
    XrayKind.Long => Loc.Tr("Lange Spur"),
    _ => Loc.Tr("Unformatiert"),
  };

  /// <summary>Erklärung der Farben: die Grundfarben immer, die übrigen nur, wenn sie vorkommen.</summary>
  private static List<XrayKind> LegendKinds(XrayDisk? d)
  {
    // The six base kinds are always listed. The optional kinds follow in this fixed order, and
    // only if some track contains them.
    var all = new List<XrayKind> { XrayKind.DataEven, XrayKind.DataOdd, XrayKind.Sync, XrayKind.Header, XrayKind.Gap, XrayKind.Error };
    if (d == null)
      return all;
    var used = new HashSet<XrayKind>(d.Tracks.SelectMany(t => t.Kinds.Distinct()));
    foreach (var k in new[] { XrayKind.Weak, XrayKind.Density, XrayKind.Long, XrayKind.Raw, XrayKind.None })
      if (used.Contains(k))
        all.Add(k);
    return all;
  }

  /// <summary>
  /// Rebuilds every text, the legend and the rescue bar from _disk. It runs after each data change
  /// and on a language switch, and the legend is regenerated from scratch each time.
  /// </summary>
  private void UpdateTexts()
  {
    var d = _disk;
    EmptyPanel.Visibility = d == null ? Visibility.Visible : Visibility.Collapsed;
    SaveBtn.IsEnabled = ResetBtn.IsEnabled = d != null;
    TitleText.Text = d == null ? Loc.Tr("Disketten-Röntgen") : d.Title;
    SubText.Text = d == null ? Loc.Tr("Die Diskette als Scheibe – gezeichnet aus den Flussdaten") : SystemText(d) + " · " +
      d.Source switch
      {
        XraySource.Flux => Loc.Tr("aus den gemessenen Flussdaten"),
        XraySource.TrackImage => Loc.Tr("Spurabbild – Lage wie im Abbild gespeichert"),
        _ => Loc.Tr("Sektorabbild – vereinfachte Darstellung ohne Messwerte"),
      };
    // Updates the rescue bar before the statistics line, because the bar depends on the same disk
    // state.
    UpdateRescue();
    InfoText.Text = d == null ? "" : Numbers(d);
    InfoText.Visibility = d == null ? Visibility.Collapsed : Visibility.Visible;
    Legend.Children.Clear();
    foreach (var k in LegendKinds(d))
    {
      var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 18, 1) };
      item.Children.Add(new Border
      {
        Width = 13,
        Height = 13,
        CornerRadius = new CornerRadius(3),
        Background = new SolidColorBrush(XrayRenderer.ColorOf(k)),
        Margin = new Thickness(0, 1, 7, 0),
      });
      item.Children.Add(new TextBlock { Text = KindText(k), FontSize = 12 });
      Legend.Children.Add(item);
    }
  }

  // ------------------------------------------------------------------ Tooltip

  /// <summary>Was unter dem Zeiger liegt: Spur, Sektor, Lage und Werte nebeneinander.</summary>
  private static (string, List<(string Key, string Value, Brush? Brush)>) Describe(XrayDisk d, XrayHit h)
  {
    var rows = new List<(string, string, Brush?)>();
    var head = d.TrackName(h.Cyl, h.Head);
    var t = h.Track;
    // A ring position without a track means that cylinder and head were never read.
    if (t == null)
      return (head, [(Loc.Tr("Zustand"), Loc.Tr("nicht gelesen"), null)]);
    // The angle is a fraction of one revolution measured from the index. Example: 0.25 becomes
    // 90°.
    var deg = h.Angle * 360;
    var flux = d.Source == XraySource.Flux;
    if (t.Unformatted)
    {
      rows.Add((Loc.Tr("Zustand"), Loc.Tr("unformatiert oder gelöscht (nur Rauschen)"), null));
      rows.Add((Loc.Tr("Position"), Loc.TrF($"{deg:0.0}° nach dem Index"), null));
      if (flux)
        rows.Add((Loc.Tr("Umdrehung"), Loc.TrF($"{t.RevSeconds * 1000:0.0} ms · {60.0 / t.RevSeconds:0.0} U/min"), null));
      return (head, rows);
    }
    var s = h.Segment;
    // Yields the default tuple (0, 0) when no weak range covers the angle. The check further down
    // relies on this.
    var weak = t.Weak.FirstOrDefault(w => h.Angle >= w.Start && h.Angle < w.End);
    // Zone bounds are in percent of the revolution, hence the angle times 100.
    var zone = t.Report.Zones.FirstOrDefault(z => h.Angle * 100 >= z.Start && h.Angle * 100 < z.End);
    // Data, header and error segments are described as a sector. Other positions are described as
    // sync or gap further down.
    if (s != null && (s.IsData || s.Kind is XrayKind.Header or XrayKind.Error))
    {
      head += " · " + (s.Sector >= 0 ? Loc.TrF($"Sektor {s.Sector}") : Loc.Tr("Sektor ohne lesbaren Kopf"));
      rows.Add((Loc.Tr(""), s.IsData ? Loc.TrF($"Daten, {s.Size} Byte") + (s.Deleted ? Loc.Tr(" (gelöscht markiert)") : "") : Loc.Tr("Sektorkopf"), null));
      var fluctuating = flux && s.Seen > 1;
      // The status checks run in priority order: missing data block, rescued, good on every
      // revolution, good on some, then bad. Example: Good 2 of Seen 3 gives the amber "only in 2
      // of 3 revolutions".
      if (s.NoData)
        rows.Add((Loc.Tr("Zustand"), Loc.Tr("Sektorkopf ohne Datenblock"), TipBad));
      else if (s.Rescued)
        rows.Add((Loc.Tr("Zustand"), Loc.Tr("gerettet (Prüfsumme stimmt)"), TipGood));
      else if (s.Good == s.Seen)
        rows.Add((Loc.Tr("Zustand"), Loc.Tr("in Ordnung (Prüfsumme stimmt)"), TipGood));
      else if (s.Good > 0)
        rows.Add((Loc.Tr("Zustand"), Loc.TrF($"nur in {s.Good} von {s.Seen} Umdrehungen lesbar"), TipWarn));
      else if (!fluctuating)
        rows.Add((Loc.Tr("Zustand"), Loc.Tr("Prüfsumme falsch"), TipBad));
      else
      {
        // Bei wiederholtem Lesen zeigt ein von Umdrehung zu Umdrehung
        // wechselnder Datenblock beschädigte Stellen, ein immer gleichbleibender
        // eher einen so geschriebenen Sektor.
        rows.Add((Loc.Tr("Zustand"), Loc.TrF($"Prüfsumme in allen {s.Seen} Umdrehungen falsch"), TipBad));
        if (s.IsData)
          rows.Add(("", s.SameBad ? Loc.Tr("liest sich jedes Mal gleich – vermutlich so geschrieben (auch als Kopierschutz üblich)") : Loc.Tr("liest sich jedes Mal anders – beschädigt oder Weak Bits"), TipBad));
      }
      // The cylinder named in the sector header is compared with the physical one. On C64 disks
      // the header counts from 1, hence the +1. A negative header cylinder means none was read.
      if (s.HeaderCyl >= 0 && s.HeaderCyl != h.Cyl + (d.C64 ? 1 : 0))
        rows.Add((Loc.Tr("Kopf meldet"), Loc.TrF($"Spur {s.HeaderCyl}"), TipWarn));
    }
    else if (s?.Kind == XrayKind.Sync)
      rows.Add((Loc.Tr(""), Loc.TrF($"Sync, {s.Bits} Bit"), null));
    else
    {
      var kind = t.SectorsTotal > 0 ? Loc.Tr("Lücke") : Loc.Tr("Daten im eigenen Format");
      // st is the distance forward from the pointer to the nearest segment start, en the distance
      // back to the nearest segment end, both wrapped into one revolution. Their sum is the gap
      // length. Example: end 0.30, start 0.35, pointer 0.32 gives 0.03 + 0.02 = 0.05, which is
      // 18.0°.
      var st = t.Segments.Select(x => (x.Start - h.Angle + 1) % 1.0).DefaultIfEmpty(double.NaN).Min();
      var en = t.Segments.Select(x => (h.Angle - x.End + 2) % 1.0).DefaultIfEmpty(double.NaN).Min();
      // A track with no segments yields NaN, and then only the kind is shown without a length.
      rows.Add((Loc.Tr(""), double.IsNaN(st) ? kind : kind + ", " + Loc.TrF($"{(st + en) * 360:0.0}° · {(st + en) * t.RevSeconds * 1000:0.00} ms"), null));
    }
    // The end angle is taken modulo 360 because a segment crossing the index ends past 1.0.
    // Example: an end of 1.02 shows as 7.2°, not 367.2°.
    rows.Add((Loc.Tr("Position"), s != null
      ? Loc.TrF($"{s.Start * 360:0.0}° bis {s.End * 360 % 360:0.0}° nach dem Index")
      : Loc.TrF($"{deg:0.0}° nach dem Index"), null));
    if (weak != (0, 0))
      rows.Add((Loc.Tr("Auffällig"), Loc.Tr("instabile Stelle (Weak Bits oder ohne Flusswechsel)"), TipWarn));
    if (zone != (0, 0, 0))
      rows.Add((Loc.Tr("Auffällig"), Loc.TrF($"Bitzellen {zone.Dev:+0.0;-0.0} % gegenüber dem Rest der Spur"), TipWarn));
    rows.Add((Loc.Tr("Kodierung"), EncodingText(t.Encoding) + (flux ? " · " + Loc.TrF($"{t.Kbps:0} kBit/s") : "") + " · " + Loc.TrF($"Bitzelle {t.CellUs:0.00} µs"), null));
    if (t.SectorsTotal > 0)
      rows.Add((Loc.Tr("Spur"), Loc.TrF($"{t.SectorsOk} von {t.SectorsTotal} Sektoren in Ordnung"), t.SectorsOk == t.SectorsTotal ? TipGood : TipBad));
    if (flux)
      rows.Add((Loc.Tr("Umdrehung"), Loc.TrF($"{t.RevSeconds * 1000:0.0} ms · {60.0 / t.RevSeconds:0.0} U/min") + (t.Revs > 1 ? " · " + Loc.TrF($"{t.Revs} ausgewertet") : ""), null));
    if (d.Source != XraySource.SectorImage)
      foreach (var n in t.Report.Notes.Where(n => !n.StartsWith("nur ")).Take(3))
        rows.Add((Loc.Tr("Merkmal"), Loc.TrText(n), TipWarn));
    // The disk-wide protection verdict is repeated only on tracks the report flags as anomalous.
    if (d.Protection != null && t.Report.Anomalous)
      rows.Add((Loc.Tr("Kopierschutz"), Loc.TrText(d.Protection), TipWarn));
    return (head, rows);
  }

  /// <summary>
  /// Fills a two-column grid with one row per described pair and places the tooltip near the
  /// pointer inside the view.
  /// </summary>
  private void ShowTip(XrayHit? h, System.Windows.Point pt)
  {
    if (h == null || _disk == null)
    {
      Tip.Visibility = Visibility.Collapsed;
      return;
    }
    var (head, rows) = Describe(_disk, h);
    TipTitle.Text = head;
    TipGrid.Children.Clear();
    TipGrid.RowDefinitions.Clear();
    foreach (var (key, value, color) in rows)
    {
      var r = TipGrid.RowDefinitions.Count;
      TipGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      var k = new TextBlock { Text = key, Foreground = TipLabel, FontSize = 12, Margin = new Thickness(0, 1, 12, 1) };
      var v = new TextBlock { Text = value, Foreground = color ?? Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) };
      Grid.SetRow(k, r);
      Grid.SetRow(v, r);
      Grid.SetColumn(v, 1);
      TipGrid.Children.Add(k);
      TipGrid.Children.Add(v);
    }
    Tip.Visibility = Visibility.Visible;
    // Measuring with unlimited space yields the tooltip's natural size before it is positioned.
    Tip.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
    var w = Tip.DesiredSize.Width;
    var ht = Tip.DesiredSize.Height;
    var x = pt.X + 22;
    var y = pt.Y + 18;
    // Overflow to the right flips the tooltip to the left of the pointer. Example: a view 800
    // wide, a tip 300 wide and the pointer at x 600 give 922 > 800, so x becomes 600 − 300 − 18 =
    // 282.
    if (x + w > View.ActualWidth)
      x = pt.X - w - 18;
    if (y + ht > View.ActualHeight)
      y = View.ActualHeight - ht - 2;
    // The final clamp keeps the tip inside the view even when it is wider than the space on either
    // side.
    Canvas.SetLeft(Tip, Math.Clamp(x, 0, Math.Max(0, View.ActualWidth - w)));
    Canvas.SetTop(Tip, Math.Max(0, y));
  }

  /// <summary>Öffnet die Spuranalyse mit der ganzen Diskette und wählt die angeklickte Spur.</summary>
  private void OpenAnalysis(XrayHit h)
  {
    var d = _disk;
    if (d == null)
      return;
    // Spuren in Zylindern des Formats; beim C64 ab Spur 1 gezählt.
    var reports = d.Tracks.Select(t =>
    {
      // Example: with Step 2, physical cylinder 34 becomes cylinder 17. On a C64 disk it is named
      // "Spur 18", elsewhere "17.0" for head 0.
      var r = t.Report;
      return new TrackReport
      {
        Cyl = t.Cyl / d.Step,
        Head = t.Head,
        Name = d.C64 ? $"Spur {t.Cyl / d.Step + 1}" : $"{t.Cyl / d.Step}.{t.Head}",
        Unformatted = r.Unformatted,
        Standard = r.Standard,
        Format = r.Format,
        LengthPct = r.LengthPct,
        DensityDev = r.DensityDev,
        Zones = r.Zones,
        Unstable = r.Unstable,
        Windows = r.Windows,
        WeakBytes = r.WeakBytes,
        Rpm = r.Rpm,
        Revs = r.Revs,
        Notes = r.Notes,
      };
    }).ToList();
    var win = new TrackAnalysisWindow("Spuranalyse: " + d.Title, SystemText(d), reports, d.AnalysisSystem) { Owner = this };
    // Comparison is hidden because this window has no second disk to compare with.
    win.CompareBtn.Visibility = Visibility.Collapsed;
    win.Show();
    // Selecting happens after Show, once the analysis window exists on screen.
    win.Select(h.Cyl, h.Head);
  }

  private void Close_Click(object sender, RoutedEventArgs e)
  {
    Close();
  }

  // ------------------------------------------------------------------ Rettung

  /// <summary>Wie oft eine Spur aufgehoben und bei der Rettung gelesen wird.</summary>
  private const int KeepReads = 3;
  /// <summary>
  /// Kept reads per (physical cylinder, head), at most KeepReads each, all from job _fluxJob.
  /// Reader threads write it and the rescue copies it, so every access takes the lock on the
  /// dictionary.
  /// </summary>
  private readonly Dictionary<(int, int), List<PackedFlux>> _flux = [];
  /// <summary>
  /// Starts at -1 so no job matches before the first read arrives. _shownJob below uses the same
  /// convention.
  /// </summary>
  private int _fluxJob = -1;
  private DiskRescue? _rescue;
  private string _liveTitle = "";

  private bool _rescuing;
  /// <summary>
  /// Set on the UI thread and polled by the rescue worker through RescueCancelled, hence volatile.
  /// </summary>
  private volatile bool _rescueStop;
  private bool _closeAfterRescue;
  private int _shownJob = -1;
  private string _rescueNote = "";

  /// <summary>Zur angezeigten Diskette liegen aufgehobene Flussdaten vor.</summary>
  private bool HasFlux
  {
    get
    {
      lock (_flux)
        return _fluxJob == _shownJob && _flux.Count > 0;
    }
  }

  /// <summary>
  /// Tracks without sectors compare 0 &lt; 0 and never count as faulty.
  /// </summary>
  private static bool Faulty(XrayTrack t) => t.SectorsOk < t.SectorsTotal;

  private void UpdateRescue()
  {
    var d = _disk;
    // Open tracks are the rescue's own open list once a rescue exists, otherwise the faulty tracks
    // of the shown disk.
    var open = d != null ? _rescue?.Open.Count ?? d.Tracks.Count(Faulty) : 0;
    // The bar needs a host and a live disk. Before any rescue it also needs faulty tracks and flux
    // kept for exactly the job on display.
    var show = Host != null && _live && d != null && (_rescuing || _rescue != null || open > 0 && HasFlux);
    RescueBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    if (!show)
      return;
    RescueStopBtn.Visibility = _rescuing ? Visibility.Visible : Visibility.Collapsed;
    var idle = ScanBtn.IsEnabled && !_rescuing;
    RescueAllBtn.Visibility = _rescuing || open == 0 ? Visibility.Collapsed : Visibility.Visible;
    RescueAllBtn.IsEnabled = idle;
    RescueAllText.Text = open == 1 ? Loc.Tr("1 Spur retten") : Loc.TrF($"{open} Spuren retten");
    var pin = View.Pinned;
    // Eine Spur, von der schon alles da ist, braucht keine Wiederholung.
    var one = pin?.Track is { } t && (_rescue?.Tracks.GetValueOrDefault((pin.Cyl, pin.Head)) is { } st ? !st.Complete : Faulty(t)) ? pin : null;
    // With only one open track, the single-track button would duplicate the all-tracks button, so
    // it is hidden.
    RescueOneBtn.Visibility = !_rescuing && open > 1 && one != null ? Visibility.Visible : Visibility.Collapsed;
    RescueOneBtn.IsEnabled = idle;
    if (one != null)
      RescueOneBtn.Content = Loc.TrF($"Nur {d!.TrackName(one.Cyl, one.Head)}");
    RescueSaveBtn.Visibility = !_rescuing && _rescue != null ? Visibility.Visible : Visibility.Collapsed;
    RescueText.Text = _rescueNote.Length > 0 ? _rescueNote
      : Loc.Tr("Rote Stellen lassen sich oft noch retten: RetroFluxer liest nur diese Spuren immer wieder, jedes Mal etwas anders.");
  }

  private async void RescueAll_Click(object sender, RoutedEventArgs e) => await RescueAsync(null);
  private async void RescueOne_Click(object sender, RoutedEventArgs e)
  {
    if (View.Pinned is { } h)
      await RescueAsync((h.Cyl, h.Head));
  }

  private void RescueStop_Click(object sender, RoutedEventArgs e)
  {
    // The worker sees the flag at its next cancellation check, so the rescue ends after the
    // current step.
    _rescueStop = true;
    RescueText.Text = Loc.Tr("Breche ab …");
  }

  /// <summary>Rettet auf einer Scheibe im Laufwerk: nur die defekten Spuren, nur die fehlenden Sektoren.</summary>
  public async Task RescueAsync((int Cyl, int Head)? only)
  {
    // The flag is set before BeginTool, so a second click during the host call cannot start
    // another rescue.
    if (_rescuing || Host == null || _disk is not { } disk || !_live)
      return;
    _rescuing = true;
    if (!Host.BeginTool(Loc.Tr("Disketten-Rettung")))
    {
      _rescuing = false;
      return;
    }
    _rescueStop = false;
    ScanBtn.IsEnabled = false;
    _rescueNote = Loc.Tr("Die bisherigen Lesungen werden ausgewertet …");
    UpdateRescue();
    var di = Host.DriveInfo();
    var forty = di.Type == "525_40";
    // Any drive type other than "35" counts as 5.25 inch. Only non-"525_40" 5.25 drives get the
    // density line handling.
    var drive525 = di.Type != "35"; // 5,25-Zoll-Laufwerk
    var densityLine = drive525 && !forty;
    // Sectors already rescued before this run, so Result and OnStep can report only what this run
    // added.
    var before = _rescue?.Rescued ?? 0;
    string? error = null;
    try
    {
      await Task.Run(() =>
      {
        using var dev = OpenDevice != null ? OpenDevice() : new Greaseweazle(di.Port);
        try
        {
          dev.SelectDrive(di.Drive);
          // An explicit density setting drives pin 2 (high sets it, low clears it). A 5.25 drive
          // with a density line but no setting gets it cleared. In every other case skip stays
          // null and the pin is left alone.
          bool? skip = di.Density is "low" or "high" ? di.Density == "high" : densityLine ? false : default(bool?);
          if (skip.HasValue)
            dev.SetPin(2, skip.Value);
          dev.SeekTo(0, 0);
          var r = _rescue;
          // The first run builds the rescue from a copy of the kept flux. The copy is taken under
          // the lock, so reader threads never see their lists enumerated. The callback reads
          // tracks the kept flux lacks, with KeepReads revolutions each, and returns null once
          // cancelled.
          if (r == null)
          {
            Dictionary<(int, int), List<PackedFlux>> flux;
            lock (_flux)
              flux = _flux.ToDictionary(x => x.Key, x => x.Value.ToList());
            r = DiskRescue.From(flux, disk, forty, drive525, (c, h) =>
            {
              if (RescueCancelled())
                return null;
              dev.SeekTo(c, h);
              return dev.ReadTrack(KeepReads);
            }) ?? throw new InvalidOperationException(Loc.Tr("Die Diskette hat kein bekanntes Sektorformat. Retten lassen sich nur Disketten, deren Sektoren eine Prüfsumme haben."));
            _rescue = r;
            // Tracks already decoded from the kept flux are marked on the UI thread before the
            // device reading starts.
            Dispatcher.BeginInvoke(() =>
            {
              foreach (var t in r.Tracks.Values)
                Mark(disk, r, t);
              Redraw();
            });
          }
          if (RescueCancelled())
            return;
          // Erkennt die Rettung die Diskette nicht wieder, auf Laufwerken ohne
          // feste Dichte noch einmal mit hoher Dichte prüfen.
          if (!r.SameDisk(dev))
          {
            var same = false;
            if (densityLine && di.Density is not ("low" or "high"))
            {
              skip = true;
              dev.SetPin(2, true);
              same = r.SameDisk(dev);
            }
            if (!same)
              throw new InvalidOperationException(Loc.Tr("Im Laufwerk liegt nicht mehr dieselbe Diskette. Bitte die Diskette noch einmal röntgen."));
          }
          // Each step is posted to the UI thread. The worker itself never touches the disk or the
          // controls.
          r.Run(dev, forty, densityLine, skip, only,
            s => Dispatcher.BeginInvoke(() => OnStep(disk, r, s, before)),
            RescueCancelled);
        }
        finally
        {
          // The head is parked at track 0 even after a failure, and the device is always released.
          // A failing seek must not stop the release.
          try { dev.SeekTo(0, 0); }
          catch
          {
            // Zurück an den Anfang – was auch immer vorher war.
          }
          dev.Release();
        }
      });
    }
    catch (Exception ex)
    {
      error = Loc.TrText(ex.Message);
    }
    // Waiting at background priority lets all OnStep calls still queued at normal priority run
    // first, so none of them overwrites the final note set below.
    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
    // An error replaces the summary. Otherwise Result reports what this run added.
    _rescueNote = error ?? Result(_rescue, before, only);
    Host.EndTool(Loc.Tr("Disketten-Rettung: ") + _rescueNote, error == null);
    _rescuing = false;
    ScanBtn.IsEnabled = true;
    Redraw();
    if (_closeAfterRescue)
      Close();
  }

  /// <summary>Abgebrochen per Stopp-Knopf oder über das Host.</summary>
  private bool RescueCancelled() => _rescueStop || Host!.ToolCancelled;

  private string Result(DiskRescue? r, int before, (int Cyl, int Head)? only)
  {
    if (r == null)
      return Loc.Tr("Rettung abgebrochen.");
    // Counts only this run. Example: 5 rescued before and 8 now gives "3 Sektoren gerettet."
    var n = r.Rescued - before;
    var line = n == 1 ? Loc.Tr("1 Sektor gerettet.")
      : n != 0 ? Loc.TrF($"{n} Sektoren gerettet.")
      : _rescueStop ? Loc.Tr("Rettung abgebrochen.")
      : Loc.Tr("Dieses Mal kam kein Sektor dazu.");
    // Sectors still missing while no track is open anymore cannot be read by the rescue at all, so
    // they are attributed to a format of their own.
    var note = r.Missing > 0 && r.Open.Count == 0
      ? Loc.Tr(" Was noch fehlt, liegt in einem eigenen Format (Kopierschutz).")
      : "";
    return line + (r.Missing == 0
      ? Loc.Tr(" Die Diskette ist jetzt vollständig – bitte das Abbild speichern.")
      : Loc.TrF($" Es fehlen noch {r.Missing} von {r.Total} Sektoren.") + (note.Length > 0 ? note
        : Loc.Tr(" Ein weiterer Versuch kann sich lohnen, auch nach dem Reinigen des Kopfes oder in einem anderen Laufwerk.")));
  }

  private void OnStep(XrayDisk disk, DiskRescue r, RescueStep s, int before)
  {
    Mark(disk, r, s.Track);
    _rescueNote = Loc.TrF($"Durchgang {s.Round} von {12} · {disk.TrackName(s.Track.Cyl, s.Track.Head)} · {s.How}\n{r.Rescued - before} Sektoren gerettet, {s.MissingAll} fehlen noch");
    // A step that found new sectors triggers a full redraw. Otherwise only the rescue bar text
    // changes.
    if (s.New.Count > 0)
      Redraw();
    else
      UpdateRescue();
  }

  private static void Mark(XrayDisk d, DiskRescue r, SectorTrack t)
  {
    // Rescue cylinders are mapped back to physical ones through the format. A track missing from
    // the display is simply skipped.
    var x = d.Tracks.FirstOrDefault(x => x.Cyl == r.Format.Physical(t.Cyl) && x.Head == t.Head);
    if (x != null)
      DiskXray.MarkFound(x, t);
  }

  /// <summary>Gerettete Sektoren in die Scheibe eintragen und neu zeichnen.</summary>
  private void Redraw()
  {
    if (_disk is { } d && _rescue is { } r)
    {
      // Every track the rescue has read is marked again. Completed tracks also lose their
      // instability count and weak-bit notes, because all their sectors are now present.
      foreach (var t in r.Tracks.Values.Where(t => t.Reads > 0))
      {
        Mark(d, r, t);
        if (t.Complete)
        {
          var x = d.Tracks.FirstOrDefault(x => x.Cyl == r.Format.Physical(t.Cyl) && x.Head == t.Head);
          if (x?.Report is { } rep)
          {
            rep.Unstable = 0; // was eben noch instabil war, ist da
            rep.Notes.RemoveAll(n => n.StartsWith("Weak Bits"));
          }
        }
      }
      // MFM protection is recomputed because it is derived from track state that just changed. C64
      // detection is left to FindProtection.
      if (!d.C64)
        d.Protection = DiskXray.MfmProtection(d);
    }
    View.DataChanged();
    UpdateTexts();
  }

  /// <summary>Als geprüftes Abbild in einem gängigen Format speichern.</summary>
  private void RescueSave_Click(object sender, RoutedEventArgs e)
  {
    if (_rescue is not { } r)
      return;
    // The save dialog offers only the extension of the rescue's own format.
    var ext = r.Format.Ext;
    var dlg = new Microsoft.Win32.SaveFileDialog
    {
      Title = Loc.Tr("Abbild speichern"),
      Filter = Loc.TrF($"Diskettenabbild (*{ext})|*{ext}"),
      DefaultExt = ext,
      AddExtension = true,
      FileName = Loc.Tr("Gerettete Diskette") + ext,
    };
    if (dlg.ShowDialog(this) != true)
      return;
    try
    {
      SaveRescued(dlg.FileName);
    }
    catch (Exception ex)
    {
      MessageBox.Show(this, ex.Message, Loc.Tr("Disketten-Rettung"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }
  }

  /// <summary>Das geprüfte Abbild schreiben.</summary>
  public void SaveRescued(string path)
  {
    // Callers must ensure a rescue exists. The image is written in full, and missing sectors stay
    // empty, as the note tells the user.
    var r = _rescue!;
    File.WriteAllBytes(path, r.Image());
    _rescueNote = Loc.TrF($"Gespeichert: {Path.GetFileName(path)}") +
      (r.Missing == 0 ? Loc.Tr(" – alle Sektoren vorhanden.") : Loc.TrF($" – {r.Missing} fehlende Sektoren sind leer."));
    UpdateRescue();
  }

  // ------------------------------------------------------------------ Bilddatei

  /// <summary>Die Scheibe als PNG speichern – aus denselben Zeichenroutinen wie das Fenster, nur größer.</summary>
  private void Save_Click(object sender, RoutedEventArgs e)
  {
    if (_disk is not { } d)
      return;
    var dlg = new Microsoft.Win32.SaveFileDialog
    {
      Title = Loc.Tr("Als Bild speichern"),
      Filter = Loc.Tr("PNG-Bild (*.png)|*.png"),
      FileName = string.Join("_", Path.GetFileNameWithoutExtension(d.Title).Split(Path.GetInvalidFileNameChars())) + Loc.Tr("-Röntgen") + ".png",
    };
    if (dlg.ShowDialog(this) != true)
      return;
    try
    {
      SavePng(d, dlg.FileName);
      HintText.Text = Loc.TrF($"Gespeichert: {Path.GetFileName(dlg.FileName)}");
    }
    catch (Exception ex)
    {
      MessageBox.Show(this, Loc.TrF($"Das Bild konnte nicht gespeichert werden:\n\n{ex.Message}"), Loc.Tr("Disketten-Röntgen"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }
  }

  /// <summary>
  /// Renders a fixed 1800 × 1180 picture at 96 dpi: header, plates, a magnifier over the first
  /// problem spot, a legend and a statistics box. Everything is drawn into one visual and encoded
  /// as PNG.
  /// </summary>
  public static void SavePng(XrayDisk d, string file)
  {
    Brush Br(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));
    var v = new DrawingVisual();
    const double dpi = 96;
    const double m = 394;
    // Pixels per millimetre, chosen so that the disk's outer diameter spans 394 pixels of radius.
    var mm = m / d.OuterMm;
    const double cy = 540;
    // Two sides are placed at x 448 and 1352, a single side at the centre, 900.
    double[] cxs = d.Sides == 2 ? [448, 1352] : [900];
    var plates = cxs.Select((x, i) => new XrayPlate(i, x, cy, mm)).ToList();
    using (var dc = v.RenderOpen())
    {
      dc.DrawRectangle(Br(11, 15, 30), null, new Rect(0, 0, 1800, 1180));
      foreach (var cx in cxs)
        dc.DrawEllipse(new RadialGradientBrush(new GradientStopCollection
        {
          new(Color.FromRgb(60, 62, 150), 0.84),
          new(Color.FromArgb(0, 40, 42, 110), 1),
        }), null, new System.Windows.Point(cx, cy), 460, 460);
      // The dark disc covers the centre of the glow, leaving only a halo ring around each plate.
      foreach (var cx in cxs)
        dc.DrawEllipse(Br(11, 15, 30), null, new System.Windows.Point(cx, cy), 390, 390);
      var logo = BitmapDecoder.Create(new Uri("pack://application:,,,/RetroFluxer;component/RetroFluxer.ico"), BitmapCreateOptions.None, BitmapCacheOption.OnLoad)
        .Frames.OrderByDescending(f => f.PixelWidth).First();
      dc.DrawImage(logo, new Rect(48, 34, 56, 56));
      dc.DrawText(T(Loc.Tr("Disketten-Röntgen"), 34, Br(232, 235, 247), true), new System.Windows.Point(122, 22));
      dc.DrawText(T(d.Title + "  ·  " + SystemText(d), 20, Br(163, 170, 203), false, 1620), new System.Windows.Point(122, 68));

      dc.DrawImage(XrayRenderer.Render(d, plates, 1800, 1180, 3), new Rect(0, 0, 1800, 1180));
      foreach (var p in plates)
      {
        var ft = T(p.Side == 0 ? (d.Sides == 1 ? Loc.Tr("Seite 0") : Loc.Tr("Seite 0 (unten)")) : Loc.Tr("Seite 1 (oben)"), 20, Br(200, 205, 230), true);
        dc.DrawText(ft, new System.Windows.Point(p.Cx - ft.Width / 2, 954));
      }
      // Lupe über der ersten defekten oder instabilen Stelle.
      var hit = d.Tracks.SelectMany(t => t.Segments.Where(s => s.Kind == XrayKind.Error).Select(s => (Track: t, Angle: (s.Start + s.End) / 2 % 1)))
        .Concat(d.Tracks.Where(t => t.SectorsTotal > 0)
          .SelectMany(t => t.Weak.Select(x => (Track: t, Angle: (x.Start + x.End) / 2))))
        .FirstOrDefault();
      int hp = hit.Track?.Head ?? 0;
      // Without a problem spot, the lens uses a fixed angle of 0.105 and a radius at 42% of the
      // cylinder count.
      double hr = hit.Track != null ? hit.Angle : .105;
      // The track radius in millimetres shrinks by one pitch per format cylinder, starting at the
      // track 0 radius.
      double hrad = d.Track0Mm - (hit.Track != null ? hit.Track.Cyl / d.Step : d.Cyls * .42) * d.PitchMm;
      // For head 1 the angle is taken as 1 − hr. Angle 0 points straight up and grows clockwise,
      // as the sine and cosine below show.
      double ang = (hp == 0 ? hr : 1 - hr) * 2 * Math.PI;
      // The lens scale makes one track pitch 11.6 pixels wide.
      double zoom = 11.6 / d.PitchMm;
      var media = new System.Windows.Point(plates[hp].Cx + Math.Sin(ang) * hrad * mm, cy - Math.Cos(ang) * hrad * mm);
      var tip = new System.Windows.Point(d.Sides == 2 ? 900 : 1627, 255);
      var stem = new Pen(Brushes.White, 2);
      var dir = tip - media;
      dir.Normalize();
      // The stem runs from the edge of the small marker circle to the lens rim, not from centre to
      // centre.
      dc.DrawLine(stem, media + dir * 15, tip - dir * 125);
      dc.DrawEllipse(null, new Pen(Brushes.White, 3), media, 15, 15);
      dc.PushClip(new EllipseGeometry(tip, 125, 125));
      dc.DrawRectangle(Br(13, 18, 36), null, new Rect(tip.X - 125, tip.Y - 125, 250, 250));
      dc.DrawImage(XrayRenderer.Render(d,
        [new XrayPlate(hp, 125 - Math.Sin(ang) * hrad * zoom, 125 + Math.Cos(ang) * hrad * zoom, zoom)],
        250, 250, 3), new Rect(tip.X - 125, tip.Y - 125, 250, 250));
      dc.Pop();
      dc.DrawEllipse(null, new Pen(Brushes.White, 4), tip, 125, 125);

      // Legende unter der Scheibe; die Schrift schrumpft, bis sie in eine Zeile passt
      var kinds = LegendKinds(d).Select(k => (k, KindText(k))).ToList();
      double size = 19;
      // Each entry takes 30 pixels for the swatch, the text, and 30 pixels of spacing. This
      // matches the 60 + width advance below. The size drops in 0.5 steps until the row fits 1704
      // pixels, or the size reaches 11.
      while (kinds.Sum(i => 30 + T(i.Item2, size, Brushes.White).Width + 30) > 1704 && size > 11)
        size -= .5;
      double lx = 48, ly = 1022;
      foreach (var (k, nm) in kinds)
      {
        dc.DrawRoundedRectangle(new SolidColorBrush(XrayRenderer.ColorOf(k)), null, new Rect(lx, ly + 4, 20, 20), 5, 5);
        var ft = T(nm, size, Br(200, 205, 230));
        dc.DrawText(ft, new System.Windows.Point(lx + 30, ly + 14 - ft.Height / 2));
        lx += 60 + ft.Width;
      }

      // Box mit den Zahlen links und der Adresse rechts
      dc.DrawRoundedRectangle(Br(21, 28, 53), new Pen(Br(39, 48, 85), 2), new Rect(48, 1076, 1704, 62), 14, 14);
      // The right-aligned mark is measured first, because the numbers get only the width that
      // remains beside it.
      var mark = T("www.diskscope.example", 20, Br(139, 143, 248));
      dc.DrawText(mark, new System.Windows.Point(1724 - mark.Width, 1107 - mark.Height / 2));
      // Die Zahlen schrumpfen, bis sie neben die Adresse passen
      double fs = 22;
      // The statistics shrink down to size 13 at most. Text that still does not fit is trimmed
      // with an ellipsis through the width limit given to T.
      while (T(Numbers(d), fs, Brushes.White, true).Width > 1600 - mark.Width && fs > 13)
        fs -= .5;
      var num = T(Numbers(d), fs, Br(232, 235, 247), true, 1600 - mark.Width);
      dc.DrawText(num, new System.Windows.Point(76, 1107 - num.Height / 2));
    }
    var bmp = new RenderTargetBitmap(1800, 1180, dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
    bmp.Render(v);
    var enc = new PngBitmapEncoder();
    enc.Frames.Add(BitmapFrame.Create(bmp));
    using var s2 = File.Create(file);
    enc.Save(s2);
  }

  /// <summary>
  /// Builds Segoe UI text at 1 pixel per DIP, matching the 96 dpi bitmap. A positive max limits the
  /// text to one line of that width with a character ellipsis.
  /// </summary>
  internal static FormattedText T(string s, double size, Brush b, bool bold = false, double max = 0)
  {
    var t = new FormattedText(s, Loc.Culture, FlowDirection.LeftToRight,
      new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
      size, b, 1);
    if (max > 0)
    {
      t.MaxTextWidth = max;
      t.MaxLineCount = 1;
      t.Trimming = TextTrimming.CharacterEllipsis;
    }
    return t;
  }
}

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RetroFluxer.Services;

namespace RetroFluxer;

/// <summary>
/// The label sheet: the labels of the chosen disks on their positions, page by page as they will
/// be printed. Positions already used on the sheet can be left free, labels moved to another
/// position, the design edited, and the sheet printed.
/// </summary>
public partial class LabelWindow : Window
{
    /// <summary>Device units per millimetre, as LabelSheet draws.</summary>
    private const double Mm = 96.0 / 25.4;

    private readonly AppSettings _s;
    private LabelSetup S => _s.Labels;
    private readonly ObservableCollection<DiskLabel> _labels = [];
    private readonly HashSet<int> _blocked = [];
    private int _page;
    /// <summary>The position the mouse went down on, over all pages; -1 when none.</summary>
    private int _from = -1;
    private bool _filling = true;

    public LabelWindow(AppSettings settings)
    {
        _s = settings;
        InitializeComponent();
        HelpViewer.Register(this, "ref-labels");
        List.ItemsSource = _labels;
        foreach (var st in LabelStock.All)
            SheetBox.Items.Add(new ComboBoxItem { Content = StockText(st), Tag = st.Id });
        SheetBox.SelectedItem = SheetBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == S.Preset) ?? SheetBox.Items[0];
        ColorCheck.IsChecked = S.Color;
        ContentsCheck.IsChecked = S.Contents;
        DateCheck.IsChecked = S.Date;
        NamesCheck.IsChecked = S.DiskNames;
        FillDesigns();
        _filling = false;
        _labels.CollectionChanged += (_, _) => Redraw();
        // The sheet and its options are kept for the next time.
        Closed += (_, _) => _s.Save();
        Redraw();
    }

    private static string StockText(LabelStock st) =>
        st.Id == "sleeve" ? Loc.Tr("Diskettenhülle 5,25″ (auf A4)")
        : st.Plain ? Loc.TrF($"Blankobogen {st.Inch}″ · {st.Width:0.#} × {st.Height:0.#} mm")
        : Loc.TrF($"{st.Products} · {st.Inch}″");

    private void FillDesigns()
    {
        _filling = true;
        DesignBox.Items.Clear();
        DesignBox.Items.Add(new ComboBoxItem { Content = Loc.Tr("Standard"), Tag = "" });
        foreach (var d in LabelDesigns.All)
            DesignBox.Items.Add(new ComboBoxItem { Content = d.Name, Tag = d.Id });
        // A design that no longer exists falls back to the standard label.
        DesignBox.SelectedItem = DesignBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == S.Design) ?? DesignBox.Items[0];
        S.Design = (string)((ComboBoxItem)DesignBox.SelectedItem).Tag;
        _filling = false;
    }

    // ─── Etiketten ──────────────────────────────────────────────────────────

    /// <summary>Puts the labels behind those already on the sheet and shows the page of the last one.</summary>
    public void Add(DiskLabel[] labels)
    {
        foreach (var l in labels) _labels.Add(l);
        _page = Math.Max(0, Pages - 1);
        Redraw();
    }

    /// <summary>
    /// Labels for image files. Written ones were just put on disk, so their label carries the day
    /// of writing instead of the file's date.
    /// </summary>
    public async Task AddAsync(string[] paths, bool written)
    {
        var names = S.DiskNames;
        // Reading the images touches the disk, so it runs off the UI thread.
        var labels = await Task.Run(() => paths.Select(p => DiskLabel.From(p, names)).ToArray());
        if (written)
            foreach (var l in labels) l.Date = DateTime.Now.ToString("d", Loc.Culture);
        Add(labels);
    }

    private async void Files_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Title = Loc.Tr("Abbilder wählen"),
            Filter = Loc.Tr("Disketten-Abbilder") + "|" + string.Join(";", Profiles.AllImageTypes.Select(x => "*" + x)),
        };
        if (dialog.ShowDialog(this) == true) await AddAsync(dialog.FileNames, false);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is DiskLabel l) _labels.Remove(l);
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => _labels.Clear();

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The page of the chosen label comes to the front.
        if (List.SelectedIndex >= 0 && !S.Sleeve && S.PerPage > 0)
            _page = LabelSheet.Slots(List.SelectedIndex + 1, _blocked)[^1] / S.PerPage;
        else if (List.SelectedIndex >= 0 && S.Sleeve)
            _page = List.SelectedIndex / LabelSheet.PerSleeve(S);
        Redraw();
    }

    // ─── Bogen und Gestaltung ───────────────────────────────────────────────

    private void Sheet_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_filling || SheetBox.SelectedItem is not ComboBoxItem { Tag: string id }) return;
        S.Use(id);
        // Positions of another sheet mean nothing on this one.
        _blocked.Clear();
        _page = 0;
        Redraw();
    }

    private void Design_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_filling || DesignBox.SelectedItem is not ComboBoxItem { Tag: string id }) return;
        S.Design = id;
        Redraw();
    }

    private void Option_Click(object sender, RoutedEventArgs e)
    {
        S.Color = ColorCheck.IsChecked == true;
        S.Contents = ContentsCheck.IsChecked == true;
        S.Date = DateCheck.IsChecked == true;
        if (S.DiskNames != (NamesCheck.IsChecked == true))
        {
            S.DiskNames = NamesCheck.IsChecked == true;
            foreach (var l in _labels) l.UseTitle(S.DiskNames);
            List.Items.Refresh();
        }
        Redraw();
    }

    private void EditDesign_Click(object sender, RoutedEventArgs e)
    {
        // Without a design of its own the standard label is the starting point; the chosen label
        // (or the first) shows how the fields fill.
        var design = LabelDesigns.Find(S.Design) ?? LabelDesign.New(LabelDesign.Template.Standard, S);
        var sample = List.SelectedItem as DiskLabel ?? _labels.FirstOrDefault() ?? new DiskLabel { Title = Loc.Tr("Titel"), Date = DateTime.Now.ToString("d", Loc.Culture) };
        var w = new LabelDesignWindow(design, S, sample) { Owner = this };
        w.ShowDialog();
        if (w.Saved != null) S.Design = w.Saved.Id;
        FillDesigns();
        Redraw();
    }

    // ─── Vorschau ───────────────────────────────────────────────────────────

    private int Pages => LabelSheet.Pages(_labels.Count, _blocked, S);

    private void Redraw()
    {
        int pages = Math.Max(1, Pages);
        _page = Math.Clamp(_page, 0, pages - 1);
        // The chosen label's position is outlined.
        int mark = -1;
        if (List.SelectedIndex >= 0 && !S.Sleeve && S.PerPage > 0)
            mark = LabelSheet.Slots(List.SelectedIndex + 1, _blocked)[^1] - _page * S.PerPage;
        PageImage.Source = new DrawingImage(LabelSheet.Page(_labels, _page, _blocked, S, true, mark).Drawing);
        PageText.Text = Loc.TrF($"Seite {_page + 1} von {pages}");
        PrevBtn.IsEnabled = _page > 0;
        NextBtn.IsEnabled = _page < pages - 1;
        PrintBtn.IsEnabled = _labels.Count > 0 && (S.Sleeve || S.PerPage > 0);
        RemoveBtn.IsEnabled = ClearBtn.IsEnabled = _labels.Count > 0;
    }

    private void Prev_Click(object sender, RoutedEventArgs e) { _page--; Redraw(); }
    private void Next_Click(object sender, RoutedEventArgs e) { _page++; Redraw(); }

    /// <summary>The position under the mouse over all pages, -1 beside the labels or on a sleeve.</summary>
    private int SlotAt(MouseEventArgs e)
    {
        if (S.Sleeve || S.PerPage == 0) return -1;
        var p = e.GetPosition(PageImage);
        int slot = LabelSheet.SlotAt(new Point(p.X / Mm, p.Y / Mm), S);
        return slot < 0 ? -1 : _page * S.PerPage + slot;
    }

    private void Page_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _from = SlotAt(e);
        if (_from >= 0) PageImage.CaptureMouse();
    }

    private void Page_MouseUp(object sender, MouseButtonEventArgs e)
    {
        PageImage.ReleaseMouseCapture();
        int from = _from, to = SlotAt(e);
        _from = -1;
        if (from < 0 || to < 0) return;
        int at = LabelSheet.Slots(_labels.Count, _blocked).IndexOf(from);
        if (from != to)
        {
            // Only a label can be moved; onto another label the two swap.
            if (at >= 0) LabelSheet.Move(_labels, _blocked, from, to);
        }
        else if (at >= 0) List.SelectedIndex = at;
        // A click on a free position keeps it free on the sheet, a second click gives it back.
        else if (!_blocked.Remove(from)) _blocked.Add(from);
        Redraw();
    }

    // ─── Drucken ────────────────────────────────────────────────────────────

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_labels.Count == 0) return;
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;
        // The sheet is printed at its own size: the positions are measured from the paper's edge.
        var pages = new LabelSheet.Paginator(_labels.ToList(), _blocked, S) { PageSize = new Size(S.PageWidth * Mm, S.PageHeight * Mm) };
        try { dialog.PrintDocument(pages, Loc.Tr("Disketten-Etiketten")); }
        catch (Exception ex) { MessageBox.Show(this, Loc.Tr("Drucken nicht möglich: ") + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    // ─── Name erfragen ──────────────────────────────────────────────────────

    /// <summary>
    /// Asks for a name in a small dialog. A name that <paramref name="exists"/> is only taken
    /// after the user agreed to replace it. Null when cancelled.
    /// </summary>
    public static string? AskName(Window owner, string title, string text, string name, Func<string, bool> exists)
    {
        var box = new TextBox { Text = name, Padding = new(4, 2, 4, 2), Margin = new(0, 8, 0, 12) };
        var ok = new Button { Content = Loc.Tr("OK"), IsDefault = true, MinWidth = 80, Padding = new(10, 4, 10, 4), Margin = new(0, 0, 6, 0) };
        var cancel = new Button { Content = Loc.Tr("Abbrechen"), IsCancel = true, MinWidth = 80, Padding = new(10, 4, 10, 4) };
        var w = new Window
        {
            Title = title, Owner = owner, Width = 420, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new(14),
                Children =
                {
                    new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                    box,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } },
                },
            },
        };
        string? result = null;
        ok.Click += (_, _) =>
        {
            var n = box.Text.Trim();
            if (n.Length == 0) { box.Focus(); return; }
            if (exists(n) && MessageBox.Show(w, Loc.TrF($"„{n}“ gibt es schon. Ersetzen?"), title,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            result = n;
            w.DialogResult = true;
        };
        w.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        w.ShowDialog();
        return result;
    }
}

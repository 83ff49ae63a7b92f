/*
 * Runs the editor window for one label design: it edits the design held by the canvas and lets the
 * user save it under a unique name. Every edit goes through Change or Step, which push a full copy
 * of the design onto the undo stack before the item is changed. Repeated edits of the same kind on
 * the same item share one undo step. The _filling flag is raised whenever the code itself writes
 * into the side-panel controls, so their change handlers don't record those writes as edits. Save
 * writes the design to LabelDesigns and sets _done, which lets Window_Closing close without
 * asking.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class LabelDesignWindow : Window
{
    /// <summary>
    /// The design and the selection live on the canvas; these two properties are the only link the
    /// window uses to read or replace them.
    /// </summary>
    private LabelDesign D { get => Canvas.Design; set => Canvas.Design = value; }
    private LabelItem? Sel => Canvas.Selected;

    public LabelDesign Saved { get; private set; } = null!;
    private readonly LabelSetup _setup;
    /// <summary>
    /// Each entry is a whole clone of the design, not a single edit, so undoing one step restores
    /// items, order and selection index together.
    /// </summary>
    private readonly Stack<LabelDesign> _undo = new();
    private readonly Stack<LabelDesign> _redo = new();
    private readonly Dictionary<string, TextBox> _place = new();
    /// <summary>
    /// Holds the key and the item of the last recorded edit. Step compares against it so that, for
    /// example, many text keystrokes on one item make one undo step; resetting it to default forces
    /// the next edit onto a new step.
    /// </summary>
    private (string Key, LabelItem? Item) _last;
    private bool _dirty, _done;
    /// <summary>
    /// Starts true so that filling the controls in the constructor raises no edits; the constructor
    /// clears it once everything is filled.
    /// </summary>
    private bool _filling = true;

    private static readonly string[] Palette = ["#000000", "#444444", "#8A8F98", "#FFFFFF", "#C62828", "#E67E00", "#F2C200",
        "#2E7D32", "#0B57A8", "#50439F", "#A0328C", "#6D4C2F"];
    private static readonly double[] Sizes =
        [5.0, 6.0, 6.5, 7.0, 8.0, 9.0, 10.0, 11.0, 12.0, 14.0, 16.0, 18.0, 20.0, 24.0, 28.0, 32.0, 36.0, 42.0, 48.0, 60.0, 72.0];
    private static readonly string[] ImageTypes = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"];

    // Meldung; vom Fenster geholt. Ohne (Designer) kann das Programm nachfragen.
    public Func<string, MessageBoxButton, MessageBoxResult> Ask;

    public LabelDesignWindow(LabelDesign design, LabelSetup setup, DiskLabel sample)
    {
        _setup = setup;
        InitializeComponent();
        HelpViewer.Register(this, "ref-labels");
        // The default shows a warning icon for plain OK messages and a question icon for every
        // other choice. The field is public and can be replaced by other code.
        Ask = (t, b) => MessageBox.Show(this, t, Title, b, b == MessageBoxButton.OK ? MessageBoxImage.Warning : MessageBoxImage.Question);
        D = design.For(setup);
        Canvas.Sample = sample;
        Canvas.Fold = LabelSheet.FoldOf(setup);
        // A new pick on the canvas clears _last, so the first edit on the newly picked item always
        // becomes its own undo step.
        Canvas.Picked += () => { _last = default; ShowItem(); };
        // Drag uses the "drag" key, which Step never merges, so each drag on the canvas can be
        // undone by itself.
        Canvas.Changing += () => Step("drag");
        Canvas.Changed += ShowPlace;
        Canvas.DoubleClicked += () =>
        {
            if (Sel?.Kind == LabelItemKind.Image) Choose_Click(this, new());
            else if (Sel?.Kind == LabelItemKind.Text) { TextBox.Focus(); TextBox.SelectAll(); }
        };
        // Picks one of three hints: sleeve fronts, folded labels with a back part above the fold
        // line, and otherwise the plain size in millimetres.
        HintText.Text = setup.Sleeve ? Loc.Tr("Vorderseite der Hülle; das Directory steht auf der Rückseite.")
            : Canvas.Fold > 0 ? Loc.Tr("Der Teil über der orangen Linie klebt auf der Rückseite. Was dort steht, muss um 180° gedreht sein.")
            : Loc.TrF($"{D.Width:0.#} × {D.Height:0.#} mm");
        FieldBox.Items.Add(new ComboBoxItem { Content = Loc.Tr("Eigener Text"), Tag = "" });
        foreach (var f in LabelDesign.Fields)
        {
            FieldBox.Items.Add(new ComboBoxItem { Content = LabelDesign.Field(f).Trim('{', '}'), Tag = f });
            var b = new Button
            {
                Content = LabelDesign.Field(f).Trim('{', '}'),
                Tag = LabelDesign.Field(f),
                Padding = new(8, 3, 8, 3),
                Margin = new(0, 0, 5, 5),
                FontSize = 11.5,
                Focusable = false,
                ToolTip = LabelDesign.About(f),
            };
            // Writes the placeholder over the current selection in the text box, or at the caret
            // when nothing is selected, and puts the caret right after it. The button is not
            // focusable, so the text box keeps its selection when the button is clicked.
            b.Click += (_, _) =>
            {
                TextBox.SelectedText = (string)b.Tag;
                TextBox.CaretIndex = TextBox.SelectionStart + TextBox.SelectionLength;
                TextBox.Focus();
            };
            FieldPanel.Children.Add(b);
        }
        // Leaves out families whose names start with a dot or contain the icon-font markers, drops
        // duplicate names and sorts the rest by the current culture, ignoring case.
        foreach (var n in Fonts.SystemFontFamilies.Select(f => f.Source)
            .Where(n => !n.StartsWith('.') && !n.Contains("MDL2") && !n.Contains("Fluent Icons"))
            .Distinct().OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
            FontBox.Items.Add(n);
        foreach (var c in Palette)
        {
            var sw = new Border
            {
                Width = 18, Height = 18, CornerRadius = new(4), Margin = new(0, 0, 2.5, 4),
                Cursor = Cursors.Hand,
                BorderThickness = new(1),
                Tag = c,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c)),
            };
            sw.SetResourceReference(Border.BorderBrushProperty, "MutedInk");
            // The swatch sets a fixed colour from the palette and then refreshes the panel, so the
            // colour text box and the system box show the new value.
            sw.MouseLeftButtonDown += (_, _) => { Change("color", i => i.Color = c); ShowItem(); };
            Swatches.Children.Add(sw);
        }

        // Wo es steht, als Zahl in Millimetern.
        foreach (var (key, name) in new[] { ("X", Loc.Tr("Von links")), ("Y", Loc.Tr("Von oben")),
                 ("W", Loc.Tr("Breite")), ("H", Loc.Tr("Höhe")) })
        {
            var box = _place[key] = new TextBox();
            box.TextChanged += (_, _) =>
            {
                // Accepts comma or dot as the decimal sign and parses with the invariant culture.
                // Values that aren't finite, are larger than 300 in either direction, or are width
                // or height below 0.1 are ignored, so the item keeps its old value while the user
                // is still typing.
                if (_filling || !double.TryParse(box.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double v) || !double.IsFinite(v) || Math.Abs(v) > 300
                    || ((key == "W" || key == "H") && v < 0.1)) return;
                Change(key, i => { if (key == "X") i.X = v; else if (key == "Y") i.Y = v; else if (key == "W") i.W = v; else i.H = v; });
            };
            var label = new TextBlock { Text = name, FontSize = 11.5, Margin = new(0, 0, 0, 2) };
            label.SetResourceReference(TextBlock.ForegroundProperty, "MutedInk");
            PlacePanel.Children.Add(new StackPanel { Margin = new(0, 0, 8, 6), Children =
            {
                label,
                box,
            } });
        }

        NameBox.Text = D.Name;
        _filling = false;
        ShowItem();
        ShowState();
    }

    // Ein Schritt vor jeder Änderung: die Versionen stehen im Arbeitsspeicher.
    private void Step(string key = "")
    {
        // Merging happens only for a named key other than "drag", and only when both the key and
        // the selected item match the last edit. Step() with no key always starts a new undo step,
        // which adding, deleting, reordering and templates rely on.
        bool same = key is not ("" or "drag") && _last.Key == key && ReferenceEquals(_last.Item, Sel);
        _last = (key, Sel);
        if (same) return;
        // A new edit makes the redo history invalid, so the redo stack is emptied.
        _undo.Push(D.Clone()); _redo.Clear();
        _dirty = true;
        ShowState();
    }

    private void Change(string key, Action<LabelItem> change)
    {
        // Programmatic fills and the case with no selection are dropped here. Every property
        // handler below can therefore call Change without checking either.
        if (_filling || Sel is null) return;
        Step(key);
        change(Sel);
        Canvas.InvalidateVisual();
    }

    private void ShowState()
    {
        UndoBtn.IsEnabled = _undo.Count > 0;
        RedoBtn.IsEnabled = _redo.Count > 0;
        SaveBtn.IsEnabled = NameBox.Text.Trim().Length > 0;
    }

    /// <summary>
    /// Shared by undo and redo: the current design moves onto the opposite stack and the popped one
    /// takes its place. The selection is kept by list position, not by reference, because the
    /// restored design is a different copy. If that position no longer exists, the selection is
    /// cleared.
    /// </summary>
    private void Back(Stack<LabelDesign> from, Stack<LabelDesign> to)
    {
        if (from.Count == 0) return;
        int at = Sel is null ? -1 : D.Items.IndexOf(Sel);
        to.Push(D.Clone());
        D = from.Pop();
        Canvas.Selected = at >= 0 && at < D.Items.Count ? D.Items[at] : null;
        // After undo or redo, the next edit must not merge with an edit that was just reverted.
        _last = default;
        _dirty = true;
        ShowItem(); ShowState();
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => Back(_undo, _redo);
    private void Redo_Click(object sender, RoutedEventArgs e) => Back(_redo, _undo);

    private void Add(LabelItem i)
    {
        // Adding always records an undo step, then selects the new item and returns focus to the
        // canvas so that arrow keys and Delete act on it.
        Step();
        D.Items.Add(i);
        Canvas.Selected = i;
        ShowItem();
        Canvas.Focus();
    }

    // Mitte des Bildteils.
    private Rect Middle(double w, double h)
    {
        // Centres a rectangle in the area below the fold and clamps its size to that area,
        // rounding to 0.1 mm. Example: with width 100, height 50 and fold 10, a request of 60 by 7
        // gives x = (100 − 60) / 2 = 20 and y = 10 + (40 − 7) / 2 = 26.5.
        double fold = Canvas.Fold;
        w = Math.Min(w, D.Width); h = Math.Min(h, D.Height - fold);
        return new Rect(Math.Round((D.Width - w) / 2, 1), Math.Round(fold + (D.Height - fold - h) / 2, 1), Math.Round(w, 1), Math.Round(h, 1));
    }

    private void AddText_Click(object sender, RoutedEventArgs e)
    {
        Add(new LabelItem { Text = Loc.Tr("Text"), Size = 12, Rect = Middle(D.Width * 0.6, 7) });
        TextBox.Focus(); TextBox.SelectAll();
    }

    private void AddBox_Click(object sender, RoutedEventArgs e)
        => Add(new LabelItem { Kind = LabelItemKind.Box, Color = "system", Rect = Middle(D.Width * 0.5, 8) });

    private string? PickFile()
    {
        var d = new OpenFileDialog
        {
            Title = Loc.Tr("Bild wählen"),
            Filter = Loc.Tr("Bilder") + "|" + string.Join(";", ImageTypes.Select(t => "*" + t)),
        };
        return d.ShowDialog(this) == true ? d.FileName : null;
    }

    // Leere Bildstelle ersetzen, sonst neues Bild mittig.
    private void AddImage_Click(object sender, RoutedEventArgs e)
    {
        var file = PickFile();
        if (file is not null) AddImage(() => LabelDesign.Import(file));
    }

    public void AddImage(Func<byte[]> load, bool replace = false)
    {
        byte[] bytes;
        BitmapSource? pic;
        // Only exceptions that LabelDesign.IsBadImage accepts lead to the message. Other
        // exceptions pass through, and a null picture ends the call without any change.
        try { bytes = load(); pic = LabelDesign.Picture(bytes); }
        catch (Exception ex) when (LabelDesign.IsBadImage(ex)) { Ask(Loc.Tr("Das Bild lässt sich nicht lesen: ") + ex.Message, MessageBoxButton.OK); return; }
        if (pic is null) return;

        // Decides which item receives the image. A selected image item is used when replace is set
        // or when it has no image yet. Otherwise, without replace, the first empty image item is
        // used. When replace is set but the selection is not an image, a new item is added.
        var target = Sel is { Kind: LabelItemKind.Image } s && (replace || s.Image is null) ? s
            : replace ? null : D.Items.FirstOrDefault(i => i is { Kind: LabelItemKind.Image, Image: null });
        if (target is not null)
        {
            Step();
            target.Image = bytes;
            Canvas.Selected = target;
            ShowItem();
            return;
        }

        // A new image takes 60 % of the height below the fold, keeps the picture's aspect ratio,
        // and is scaled down to fit 80 % of the width. Example: width 100, height 50, no fold and
        // a 400 × 100 pixel picture give h = 30, w = 120 and k = 80 / 120. The result is 80 × 20,
        // placed at (10, 15).
        double h = (D.Height - Canvas.Fold) * 0.6;
        double w = h * pic.PixelWidth / pic.PixelHeight;
        double k = Math.Min(1, D.Width * 0.8 / w);
        Add(new LabelItem { Kind = LabelItemKind.Image, Image = bytes, Rect = Middle(w * k, h * k) });
    }

    private void Choose_Click(object sender, RoutedEventArgs e)
    { var file = PickFile(); if (file is not null) AddImage(() => LabelDesign.Import(file), true); }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // The copy cursor appears only when the dropped files include at least one with an image
        // extension, compared without regard to case.
        e.Effects = Dropped(e) is null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    private static string? Dropped(DragEventArgs e)
        => e.Data.GetData(DataFormats.FileDrop) is string[] files ? files.FirstOrDefault(f => ImageTypes.Contains(Path.GetExtension(f).ToLowerInvariant())) : null;

    private void Window_Drop(object sender, DragEventArgs e)
    {
        string? file = Dropped(e);
        if (file is not null) AddImage(() => LabelDesign.Import(file));
        e.Handled = true;
    }

    // Bilddatei zuerst, dann Bild, dann Text.
    private void Paste()
    {
        try
        {
            // Only the first file in the drop list with an image extension is used. The rest are
            // ignored.
            var file = Clipboard.GetFileDropList().Cast<string>().FirstOrDefault(f => ImageTypes.Contains(Path.GetExtension(f).ToLowerInvariant()));
            if (file is not null)
            {
                AddImage(() => LabelDesign.Import(file));
                return;
            }
            if (Clipboard.ContainsImage() is true && Clipboard.GetImage() is BitmapSource bitmap)
            {
                // The clipboard bitmap is converted to 24-bit BGR before it is imported.
                AddImage(() => LabelDesign.Import(new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0)));
                return;
            }
            if (Clipboard.ContainsText() is true && Clipboard.GetText().Trim() is { Length: > 0 } text)
                Add(new LabelItem { Text = text.Length > 2000 ? text[..2000] : text, Size = 12, Rect = Middle(D.Width * 0.8, 14) });
        }
        catch (COMException) { }
    }

    // Kopie versetzt, sonst liegt sie genau über dem Original.
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (Sel is null) return;
        var copy = Sel.Clone();
        copy.X = copy.X + 2;
        copy.Y = copy.Y + 2;
        // Add records the undo step and selects the copy, so the next edit acts on the copy and
        // not on the original.
        Add(copy);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Sel is null) return;
        Step();
        // Removal goes by reference, and the selection is cleared so that no panel keeps showing
        // the deleted item.
        D.Items.Remove(Sel);
        Canvas.Selected = null;
        ShowItem();
    }

    // Bringt die Stelle eine Ebene nach vorn oder nach hinten.
    private void Order(int by)
    {
        if (Sel is null) return;
        // Moves the item by one place in the list. At either end the call returns before Step, so
        // no empty undo step is recorded.
        int from = D.Items.IndexOf(Sel), to = from + by;
        if (to < 0 || to >= D.Items.Count) return;
        Step();
        var item = Sel;
        D.Items.Remove(item);
        D.Items.Insert(to, item);
        Canvas.InvalidateVisual();
    }

    private void Front_Click(object sender, RoutedEventArgs e) => Order(1);
    private void Back_Click(object sender, RoutedEventArgs e) => Order(-1);

    private void Template_Click(object sender, RoutedEventArgs e)
    {
        // The menu is built again on every click, so it lists the designs that are saved at that
        // moment.
        var menu = new ContextMenu { PlacementTarget = TemplateBtn, Placement = PlacementMode.Bottom };
        foreach (var (t, name) in new[] { (LabelDesign.Template.Standard, Loc.Tr("Standard")),
                 (LabelDesign.Template.Picture, Loc.Tr("Mit Bild links")),
                 (LabelDesign.Template.Background, Loc.Tr("Bild im Hintergrund")),
                 (LabelDesign.Template.Empty, Loc.Tr("Leer")) })
        {
            var m = new MenuItem { Header = name };
            m.Click += (_, _) => UseTemplate(t);
            menu.Items.Add(m);
        }
        // Eigene Gestaltungen stehen unter den festen.
        var mine = LabelDesigns.All.Where(d => d.Id != D.Id).ToList();
        if (mine.Count > 0) menu.Items.Add(new Separator());
        foreach (var d in mine)
        {
            // Underscores are doubled because a WPF menu header treats a single underscore as an
            // access-key marker.
            var m = new MenuItem { Header = d.Name.Replace("_", "__") };
            // Only the items of the chosen design are taken; the name, Id and size of the current
            // design stay as they are.
            m.Click += (_, _) => UseItems(d.For(_setup).Items);
            menu.Items.Add(m);
        }
        menu.Items.Add(new Separator());
        var save = new MenuItem { Header = Loc.Tr("Als eigene Vorlage speichern …") };
        save.Click += (_, _) =>
        {
            string? name = LabelWindow.AskName(this, Loc.Tr("Vorlage speichern"),
                Loc.Tr("Speichert die Gestaltung als Vorlage. Sie steht danach hier und in der Liste „Gestaltung“."),
                NameBox.Text.Trim(), n => Own(n) is not null);
            if (name is not null) SaveAsTemplate(name);
        };
        menu.Items.Add(save);
        menu.IsOpen = true;
    }

    private static LabelDesign? Own(string name) => LabelDesigns.All.FirstOrDefault(d => d.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));

    // Als Gestaltung sichern - gleicher Name überschreibt, sonst neu.
    public void SaveAsTemplate(string name)
    {
        var copy = D.Clone();
        // The Id is chosen so that saving overwrites the right entry. A design that already has
        // this name, ignoring case, keeps its Id. Otherwise the name of the design being edited
        // reuses D.Id, and any other name gets a new Id with 32 hex digits. A clone is saved, so D
        // itself keeps its name and Id.
        copy.Id = Own(name)?.Id ?? (name == NameBox.Text.Trim() ? D.Id : Guid.NewGuid().ToString("N"));
        copy.Name = name;
        try { LabelDesigns.Put(copy); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Ask(Loc.Tr("Speichern nicht möglich: ") + ex.Message, MessageBoxButton.OK); }
    }

    // Ersetzt die Stellen. Das Rückgängig bringt die alte Gestaltung zurück.
    public void UseTemplate(LabelDesign.Template t) => UseItems(LabelDesign.New(t, _setup).Items);

    private void UseItems(List<LabelItem> items)
    {
        Step();
        // The whole item list is replaced. Step runs first, so a single undo brings back the old
        // items.
        D.Items = items;
        Canvas.Selected = null;
        ShowItem();
    }

    private void ShowItem()
    {
        Visibility On(bool v) => v ? Visibility.Visible : Visibility.Collapsed;
        Canvas.InvalidateVisual();
        var i = Sel;
        Props.Visibility = i is null ? Visibility.Collapsed : Visibility.Visible;
        NoneText.Visibility = i is null ? Visibility.Visible : Visibility.Collapsed;
        // Without a selection only the placeholder text is shown; the property controls are left
        // as they were.
        if (i is null) return;
        _filling = true;
        TextPanel.Visibility = On(i.Kind == LabelItemKind.Text);
        ImagePanel.Visibility = On(i.Kind == LabelItemKind.Image);
        ColorPanel.Visibility = On(i.Kind != LabelItemKind.Image);
        KindText.Text = i.Kind switch { LabelItemKind.Text => Loc.Tr("Text"), LabelItemKind.Image => Loc.Tr("Bild"), _ => Loc.Tr("Fläche") };
        // The text is written only when it differs. Assigning it anyway would raise Text_Changed
        // and could move the caret while the user is typing.
        if (TextBox.Text != i.Text) TextBox.Text = i.Text;
        ShowField();
        if (!FontBox.Items.Contains(i.Font)) FontBox.Items.Add(i.Font);
        FontBox.SelectedItem = i.Font;
        SizeBox.Items.Clear();
        // The item's own size is added to the fixed sizes, and duplicates are removed before
        // sorting. A size such as 13 therefore still shows up as selected. The list is rebuilt for
        // each item.
        foreach (double s in Sizes.Append(i.Size).Distinct().Order())
            SizeBox.Items.Add(new ComboBoxItem { Content = s.ToString("0.#", Loc.Culture), Tag = s, IsSelected = s == i.Size });
        BoldCheck.IsChecked = i.Bold; ItalicCheck.IsChecked = i.Italic; ShrinkCheck.IsChecked = i.Shrink; FillCheck.IsChecked = i.Fill;
        // There is no button for justified text, so justified text shows as left-aligned.
        AlignLeft.IsChecked = i.Align is TextAlignment.Left or TextAlignment.Justify;
        AlignCenter.IsChecked = i.Align == TextAlignment.Center;
        AlignRight.IsChecked = i.Align == TextAlignment.Right;
        // Am Inhalt bleibt, was getippt wird, das Feld wird nicht umgestellt.
        SystemCheck.IsChecked = i.Color == "system";
        // While the colour box has focus, the user's partly typed value stays in place; "system"
        // shows as an empty box.
        if (!ColorBox.IsKeyboardFocused) ColorBox.Text = i.Color == "system" ? "" : i.Color;
        OpacitySlider.Value = Math.Round(i.Opacity * 100);
        OpacityText.Text = Loc.TrF($"Deckkraft {OpacitySlider.Value:0} %");
        // The turn radio buttons keep their angle as a string in Tag and are compared with the
        // item's Turn as text.
        foreach (RadioButton b in TurnPanel.Children) b.IsChecked = (string)b.Tag == i.Turn.ToString();
        _filling = false;
        ShowPlace();
    }

    // Was gerade am Rahmen steht, in der Vorschau geschoben oder als Zahl geändert.
    private void ShowPlace()
    {
        if (Sel is not { } i) return;
        // Saves and restores the flag instead of clearing it, so a call made while _filling is
        // already set leaves it set.
        bool f = _filling;
        _filling = true;
        // A box that has keyboard focus is skipped, so typing into one of the place boxes is not
        // overwritten by its own change.
        foreach (var (key, box) in _place)
            if (!box.IsKeyboardFocused)
                box.Text = (key == "X" ? i.X : key == "Y" ? i.Y : key == "W" ? i.W : i.H).ToString("0.##", Loc.Culture);
        _filling = f;
    }

    private void Text_Changed(object sender, TextChangedEventArgs e)
    {
        Change("text", i => i.Text = TextBox.Text);
        // The field display follows the text only for typed input; while filling, ShowItem calls
        // ShowField itself.
        if (!_filling) ShowField();
    }

    // Bezug zum Datensatz als Text, z. B. {Titel}.
    private void ShowField()
    {
        if (Sel is not { } i) return;
        bool f = _filling; _filling = true;
        string? field = LabelDesign.FieldOf(i.Text);
        // Picks the combo entry whose Tag is the field name, or the entry with an empty Tag ("own
        // text") when the text holds no single field.
        FieldBox.SelectedItem = FieldBox.Items.Cast<ComboBoxItem>().First(x => (string)x.Tag == (field ?? ""));
        FieldText.Text = field is null ? Loc.Tr("Auf jedem Etikett gleich. Platzhalter im Text, z. B. {Titel}, füllen sich für jede Diskette selbst.").Replace("{Titel}", LabelDesign.Field("Titel"))
            : LabelDesign.About(field);
        _filling = f;
    }

    private void Field_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_filling || FieldBox.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        // Writing the text box raises Text_Changed, which records the text edit. Choosing "own
        // text" sets a default word and selects it so it can be typed over.
        TextBox.Text = tag.Length > 0 ? LabelDesign.Field(tag) : Loc.Tr("Text");
        if (tag.Length == 0) { TextBox.Focus(); TextBox.SelectAll(); }
    }

    private void Font_Changed(object sender, SelectionChangedEventArgs e)
        { if (FontBox.SelectedItem is string font) Change("font", i => i.Font = font); }

    private void Size_Changed(object sender, SelectionChangedEventArgs e)
    { if (SizeBox.SelectedItem is ComboBoxItem { Tag: double s }) Change("size", i => i.Size = s); }

    /// <summary>
    /// The key includes the checkbox name. Clicking the same box again merges into one undo step,
    /// while a different box starts a new one. All four flags are read back from the boxes in one
    /// go.
    /// </summary>
    private void Check_Click(object sender, RoutedEventArgs e) => Change("check" + ((CheckBox)sender).Name, i =>
    {
        i.Bold = BoldCheck.IsChecked == true; i.Italic = ItalicCheck.IsChecked == true;
        i.Shrink = ShrinkCheck.IsChecked == true; i.Fill = FillCheck.IsChecked == true;
    });

    /// <summary>
    /// The item's alignment is read from the radio buttons: centre, then right, otherwise left.
    /// </summary>
    private void Align_Click(object sender, RoutedEventArgs e) => Change("align", i => i.Align = AlignCenter.IsChecked == true ? TextAlignment.Center : AlignRight.IsChecked == true ? TextAlignment.Right : TextAlignment.Left);

    // Erst beim vollständigen Wert, sonst würde das Feld beim ersten Buchstaben wechseln - und weg ist er.
    private void Color_Changed(object sender, TextChangedEventArgs e)
    {
        string v = ColorBox.Text.Trim();
        if (_filling || !Regex.IsMatch(v, "^#?[0-9A-Fa-f]{6}$")) return;
        // The colour is stored in one form: for example "c62828" and "#c62828" both become
        // "#C62828".
        Change("color", i => i.Color = "#" + v.TrimStart('#').ToUpperInvariant());
        _filling = true;
        SystemCheck.IsChecked = false;
        _filling = false;
    }

    private void System_Click(object sender, RoutedEventArgs e)
    { Change("color", i => i.Color = SystemCheck.IsChecked == true ? "system" : "#000000"); ShowItem(); }

    private void Opacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_filling) return;
        OpacityText.Text = Loc.TrF($"Deckkraft {OpacitySlider.Value:0} %");
        // The slider runs from 0 to 100 percent, and the item stores opacity as 0 to 1.
        Change("opacity", i => i.Opacity = OpacitySlider.Value / 100);
    }

    private void Turn_Click(object sender, RoutedEventArgs e)
    {
        int turn = int.Parse((string)((RadioButton)sender).Tag);
        if (Sel is null || Sel.Turn == turn) return;
        Change("turn", i =>
        {
            // The frame is swapped only when the turn changes by 90 or 270 degrees, and it is
            // swapped around its centre. Example: X 10, Y 20, W 40, H 10 turned from 0 to 90
            // becomes X 25, Y 5, W 10, H 40. The centre stays at (30, 25).
            if ((i.Turn + turn) % 180 != 0)
            {
                double x = Math.Round(i.X + (i.W - i.H) / 2, 1), y = Math.Round(i.Y + (i.H - i.W) / 2, 1);
                (i.X, i.Y, i.W, i.H) = (x, y, i.H, i.W);
            }
            i.Turn = turn;
        });
        ShowPlace();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Das gilt auch im Textfeld.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S) { if (SaveBtn.IsEnabled) Save_Click(this, e); e.Handled = true; return; }
        // Im Textfeld gibt Escape den Fokus an die Vorschau zurück.
        if (Keyboard.FocusedElement is TextBoxBase)
        {
            if (e.Key == Key.Escape) { Canvas.Focus(); e.Handled = true; }
            return;
        }
        // The key is marked handled by default, and each branch that does not use it sets Handled
        // back to false.
        e.Handled = true;

        // Ctrl+Z, Ctrl+Y, Ctrl+V and Ctrl+D work wherever focus is outside a text box. Delete,
        // arrows and Tab work only when the canvas has focus.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z) { Back(_undo, _redo); return; }
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Y) { Back(_redo, _undo); return; }
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.V) { Paste(); return; }
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.D) { Copy_Click(this, e); return; }
        if (!Canvas.IsKeyboardFocused) { e.Handled = false; return; }
        if (e.Key == Key.Delete) { Delete_Click(this, e); return; }
        if (e.Key is Key.Left or Key.Up or Key.Right or Key.Down && Sel is not null)
        {
            // Umschalt = 2 mm, Strg = 0,1 mm, Pfeil allein 0,5 mm.
            double by = Keyboard.Modifiers == ModifierKeys.Shift ? 2 : Keyboard.Modifiers == ModifierKeys.Control ? 0.1 : 0.5;
            // All nudges share the "keys" key, so a run of arrow presses on one item is undone in
            // one step. Values are rounded to 0.01 mm so repeated 0.1 mm steps don't pile up
            // binary noise.
            Change("keys", i =>
            {
                i.X = Math.Round(i.X + (e.Key == Key.Left ? -by : e.Key == Key.Right ? by : 0), 2);
                i.Y = Math.Round(i.Y + (e.Key == Key.Up ? -by : e.Key == Key.Down ? by : 0), 2);
            });
            ShowPlace();
            return;
        }
        if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None && D.Items.Count > 0)
        {
            // Tab walks through the items in list order and wraps from the last item to the first.
            // With no selection it starts at the first item.
            Canvas.Selected = D.Items[(Sel is null ? 0 : D.Items.IndexOf(Sel) + 1) % D.Items.Count];
            _last = default;
            ShowItem();
            return;
        }
        e.Handled = false;
    }

    private void Name_Changed(object sender, TextChangedEventArgs e)
    {
        // The name is not part of the undo history. Changing it only marks the design as changed
        // and enables or disables Save.
        if (_filling) return;
        _dirty = true;
        ShowState();
    }

    public bool Save()
    {
        string name = NameBox.Text.Trim();
        if (name.Length == 0) return false;
        // Der Name muss unter den Gestaltungen eindeutig sein.
        if (LabelDesigns.All.Any(d => d.Id != D.Id && d.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)))
        {
            Ask(Loc.TrF($"Eine Gestaltung mit dem Namen „{name}“ gibt es schon. Bitte einen anderen Namen eingeben."), MessageBoxButton.OK);
            NameBox.Focus();
            return false;
        }
        D.Name = name;
        try { LabelDesigns.Put(D); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Ask(Loc.Tr("Speichern nicht möglich: ") + ex.Message, MessageBoxButton.OK); return false; }
        // Saved is set only after a successful write, so a caller can read it once the window has
        // closed after a save. _done stops the closing prompt.
        Saved = D;
        _done = true;
        return true;
    }

    private void Save_Click(object sender, RoutedEventArgs e) { if (Save()) Close(); }
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_done || !_dirty) return;
        var r = Ask(Loc.Tr("Änderungen an der Gestaltung speichern?"), MessageBoxButton.YesNoCancel);
        // Cancel keeps the window open, Yes closes only if Save succeeds, and No closes without
        // saving.
        e.Cancel = r == MessageBoxResult.Cancel || (r == MessageBoxResult.Yes && !Save());
    }
}

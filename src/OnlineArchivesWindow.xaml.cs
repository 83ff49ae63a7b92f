/*
 * A WPF dialog that lets the user search or browse an online disk-image archive, step back through
 * opened folders, and download an image either into a session folder or into a configured download
 * folder. Every network action goes through RunAsync, which allows one operation at a time and
 * keeps its CancellationTokenSource in _work as the busy flag. SyncButtons derives every control
 * state from that flag, the history stack and the current selection. A view is pushed onto
 * _history when a folder opens and popped by Back. CaptureBrowseState and the constructor let a
 * caller reopen the dialog at the same place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class OnlineArchivesWindow : Window
{
    /// <summary>
    /// One client shared by all instances, with a 45-second limit per request.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(45),
    };

    private readonly OnlineArchives _archives = new(Http);
    /// <summary>
    /// Invoked only when an image is used, so the session folder is resolved at download time
    /// rather than when the window opens.
    /// </summary>
    private readonly Func<string> _sessionFolder;
    private readonly string _downloadRoot;
    /// <summary>
    /// Earlier views, with the view to return to on top.
    /// </summary>
    private readonly Stack<View> _history = new();
    /// <summary>
    /// An empty label marks the start state, for which SetEntries shows the input hint.
    /// </summary>
    private View _view = new("", new List<OnlineArchives.Entry>());
    /// <summary>
    /// Non-null exactly while RunAsync is running.
    /// </summary>
    private CancellationTokenSource? _work;
    /// <summary>
    /// Set on Closed so that work finishing late does not write to the controls of a closed window.
    /// </summary>
    private bool _closed;

    internal string? DownloadedFile { get; private set; }

    /// <summary>
    /// A Stack enumerates top first, so Reverse yields oldest first, and the constructor pushes in
    /// that order to rebuild the same top. With history A,B (B on top) the array is [A,B], and
    /// pushing A then B puts B back on top.
    /// </summary>
    internal BrowseState CaptureBrowseState() => new(
        SearchBox.Text, _view, _history.Reverse().ToArray(), Results.SelectedItem as OnlineArchives.Entry);

    internal OnlineArchivesWindow(Func<string> sessionFolder, string downloadRoot, BrowseState? state)
    {
        _sessionFolder = sessionFolder;
        // A blank or whitespace setting falls back to the Desktop folder.
        _downloadRoot = string.IsNullOrWhiteSpace(downloadRoot)
            ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            : downloadRoot;
        InitializeComponent();
        if (state is not null)
        {
            SearchBox.Text = state.SearchText;
            foreach (var view in state.History)
                _history.Push(view);
            _view = state.Current;
        }
        SetEntries(_view);
        // Set after SetEntries so the item is already in ItemsSource. A null state clears the
        // selection.
        Results.SelectedItem = state?.Selected;
        Loaded += (_, _) =>
        {
            if (Results.SelectedItem is OnlineArchives.Entry saved)
                Results.ScrollIntoView(saved);
            SearchBox.Focus();
        };
        Closed += (_, _) =>
        {
            _closed = true;
            // Cancels pending work; RunAsync then skips its UI updates because _closed is set.
            _work?.Cancel();
        };
    }

    internal sealed record View(string Label, List<OnlineArchives.Entry> Entries);

    internal sealed record BrowseState(
        string SearchText,
        View Current,
        View[] History,
        OnlineArchives.Entry? Selected);

    private void ShowView(View view)
    {
        _view = view;
        LocationText.Text = view.Label;
        Results.ItemsSource = view.Entries;
        SyncButtons();
    }

    private void SyncButtons()
    {
        var busy = _work is not null;
        SearchBox.IsEnabled = Results.IsEnabled = !busy;
        SearchButton.IsEnabled = BrowseButton.IsEnabled = !busy;
        BackButton.IsEnabled = !busy && _history.Count > 0;
        var selected = Results.SelectedItem as OnlineArchives.Entry;
        UseButton.IsEnabled = !busy && selected is not null;
        // Download applies only to images, while Use also opens folders, hence the caption switch
        // below.
        DownloadButton.IsEnabled = !busy && selected?.Kind == OnlineArchives.EntryKind.Image;
        UseButton.Content = selected?.Kind == OnlineArchives.EntryKind.Folder
            ? Loc.Tr("Ordner öffnen") : Loc.Tr("Zum Schreiben übernehmen");
        CancelButton.Content = busy ? Loc.Tr("Abbrechen") : Loc.Tr("Schließen");
    }

    private async Task RunAsync(string message, Func<CancellationToken, Task> work)
    {
        // A call made while busy is dropped, not queued.
        if (_work is not null) return;
        using var cancel = new CancellationTokenSource();
        _work = cancel;
        StatusText.Text = message;
        SyncButtons();
        try
        {
            await work(cancel.Token);
        }
        catch (Exception) when (cancel.IsCancellationRequested)
        {
            if (!_closed) StatusText.Text = Loc.Tr("Abgebrochen.");
        }
        catch (Exception ex)
        {
            if (!_closed) StatusText.Text = Loc.TrF($"Online-Archiv: {Loc.TrText(ex.Message)}");
        }
        finally
        {
            // Cleared before SyncButtons so the controls are enabled again. The using statement
            // disposes the source afterwards.
            _work = null;
            if (!_closed) SyncButtons();
        }
    }

    private async void SearchClick(object sender, RoutedEventArgs e)
    {
        var query = SearchBox.Text.Trim();
        if (query.Length == 0)
        {
            SearchBox.Focus();
            return;
        }

        await RunAsync(Loc.Tr("Suche läuft …"), async token =>
        {
            var entries = await _archives.SearchTurranAsync(query, token);
            // Discards a result that arrived after cancelling so it cannot replace the current
            // view.
            token.ThrowIfCancellationRequested();
            // A new search starts a fresh history, so Back cannot return to views from earlier
            // browsing.
            _history.Clear();
            SetEntries(new View(query, entries));
        });
    }

    private async void BrowseClick(object sender, RoutedEventArgs e)
        => await OpenFolderAsync(OnlineArchives.TurranRoot, "Turran");

    private async Task OpenFolderAsync(Uri address, string label)
    {
        await RunAsync(Loc.Tr("Ordner wird geladen …"), async token =>
        {
            var entries = await _archives.BrowseTurranAsync(address, token);
            token.ThrowIfCancellationRequested();
            // Pushed only after the folder has loaded, so a failed or cancelled open leaves the
            // history unchanged.
            _history.Push(_view);
            SetEntries(new View(label, entries));
        });
    }

    private void SetEntries(View view)
    {
        ShowView(view);
        // An empty label shows the prompt, a label with no entries shows "nothing found", and
        // otherwise the status is cleared.
        StatusText.Text = view.Label.Length == 0
            ? Loc.Tr("Titel oder Dateiname eingeben.")
            : view.Entries.Count == 0 ? Loc.Tr("Keine passenden Einträge gefunden.") : "";
    }

    private void BackClick(object sender, RoutedEventArgs e)
    {
        if (_history.TryPop(out var previous))
            SetEntries(previous);
    }

    private void ResultsChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against the event firing before DownloadButton has been created.
        if (DownloadButton is not null) SyncButtons();
    }

    private async void UseClick(object sender, RoutedEventArgs e) => await UseSelectionAsync();

    private async void DownloadClick(object sender, RoutedEventArgs e)
    {
        if (Results.SelectedItem is not OnlineArchives.Entry entry ||
            entry.Kind != OnlineArchives.EntryKind.Image)
            return;
        await RunAsync(Loc.Tr("Abbild wird heruntergeladen …"), async token =>
        {
            // The configured root must already exist; only the subfolder beneath it is handed to
            // DownloadAsync.
            if (!Directory.Exists(_downloadRoot))
                throw new DirectoryNotFoundException(Loc.Tr("Der eingestellte Downloadordner ist nicht verfügbar."));
            var target = Path.Combine(_downloadRoot, "Amiga");
            var file = await _archives.DownloadAsync(entry, target, token, keepInDestination: true);
            if (!_closed) StatusText.Text = Loc.TrF($"Gespeichert unter: {file}");
        });
    }

    private async void ResultDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Maps the clicked element to its list item, so double-clicks on empty space yield no item
        // and are ignored.
        var clicked = Results.ContainerFromElement((DependencyObject)e.OriginalSource);
        if (clicked is ListViewItem)
            await UseSelectionAsync();
    }

    private async void ResultsKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await UseSelectionAsync();
    }

    private async Task UseSelectionAsync()
    {
        // Also checked here because this path is reached from double-click and Enter as well as
        // from the button.
        if (_work is not null || Results.SelectedItem is not OnlineArchives.Entry entry) return;
        switch (entry.Kind)
        {
            case OnlineArchives.EntryKind.Folder:
                await OpenFolderAsync(entry.Address, entry.Name);
                break;
            case OnlineArchives.EntryKind.Image:
                await RunAsync(Loc.Tr("Abbild wird heruntergeladen …"), async token =>
                {
                    var file = await _archives.DownloadAsync(entry, _sessionFolder(), token);
                    // Stored before the cancellation check, so a file that finished just as cancel
                    // was requested is still recorded.
                    DownloadedFile = file;
                    token.ThrowIfCancellationRequested();
                    // Setting DialogResult closes the modal dialog with a true result.
                    DialogResult = true;
                });
                break;
        }
    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
        // Shared by the button and Escape: running work is cancelled first, and the window closes
        // only when idle.
        if (_work is not null) _work.Cancel();
        else Close();
    }

    private void WindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        CancelClick(sender, e);
    }

    private void WebsiteClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var address = new Uri("https://grandis.nu/turransearch/");
            // UseShellExecute lets the shell open the address in the default browser instead of
            // treating it as an executable.
            Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) { StatusText.Text = Loc.TrF($"Online-Archiv: {Loc.TrText(ex.Message)}"); }
    }
}

/*
 * A dialog that fetches GIFs through the ApiClient, keeps the whole result list and shows it 20
 * items at a time in an observable collection bound to the results list. Every search increments a
 * generation counter, and a response from an older search is dropped. Closing the window cancels
 * the shared token, which aborts any request still pending. Clicking a result stores it in
 * SelectedGif and closes the dialog with a true result.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FenvaTra;

public partial class GifPickerWindow : Window
{
    private const int PageSize = 20;
    private readonly ApiClient _api;
    private readonly ObservableCollection<GifSearchItem> _items = [];
    private readonly CancellationTokenSource _lifetime = new();
    private int _page;
    private int _searchGeneration;
    private IReadOnlyList<GifSearchItem> _allItems = [];
    public GifSearchItem? SelectedGif { get; private set; }

    public GifPickerWindow(ApiClient api)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkCaption(this);
        _api = api;
        ResultsList.DataContext = _items;
        // Loads as soon as the window opens. The search box is still empty then, so the status
        // shows the trending load.
        Loaded += async (_, _) => { SearchBox.Focus(); await LoadAsync(); };
        Closed += (_, _) => _lifetime.Cancel();
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        // Only the newest search shows its results, its error and the end of the spinner.
        var generation = ++_searchGeneration;
        SearchSpinner.Visibility = Visibility.Visible;
        StatusText.Text = string.IsNullOrWhiteSpace(SearchBox.Text) ? "Loading trending GIFs…" : "Searching GIPHY…";
        try
        {
            var items = await _api.SearchGifsAsync(SearchBox.Text, _lifetime.Token);
            // A newer search started during the await, so this result is stale and is discarded.
            if (generation != _searchGeneration) return;
            _allItems = items;
            _page = 0;
            ShowPage();
            StatusText.Text = _allItems.Count == 0 ? "No GIFs found." : $"{_allItems.Count} GIFs — click one to post it";
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (generation == _searchGeneration) StatusText.Text = exception.Message; }
        finally { if (generation == _searchGeneration) SearchSpinner.Visibility = Visibility.Collapsed; }
    }

    private void ShowPage()
    {
        _items.Clear();
        foreach (GifSearchItem item in _allItems.Skip(_page * PageSize).Take(PageSize)) _items.Add(item);
        // For example, 45 items give ceil(2.25) = 3 pages. 0 items still give 1 page, which keeps
        // Next disabled.
        int pageCount = Math.Max(1, (int)Math.Ceiling(_allItems.Count / (double)PageSize));
        PageText.Text = _allItems.Count == 0 ? "" : $"{_page + 1} / {pageCount}";
        PreviousButton.IsEnabled = _page > 0;
        NextButton.IsEnabled = _page + 1 < pageCount;
    }

    private void Previous_Click(object sender, RoutedEventArgs e) { if (_page <= 0) return; _page--; ShowPage(); }
    /// <summary>
    /// With 40 items on page 1, (1+1)*20 = 40 is not below 40, so the page stays the same.
    /// </summary>
    private void Next_Click(object sender, RoutedEventArgs e) { if ((_page + 1) * PageSize >= _allItems.Count) return; _page++; ShowPage(); }

    private void Gif_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag holds its result item; any other sender is ignored.
        if ((sender as Button)?.Tag is not GifSearchItem item) return;
        SelectedGif = item; DialogResult = true;
    }

    private void GiphyLink_Click(object sender, MouseButtonEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://giphy.com/") { UseShellExecute = true });
}

/*
 * Builds a code-only WPF window that lists community packages of one kind as cards, each with
 * Install and Delete buttons, plus a converter that maps bool, count or text values to visibility.
 * The window loads the catalogue through CommunityContent when it is first shown. It loads again
 * when reactivated after the game path changes. Each card asks CommunityContent for a status
 * string, and that string alone decides which of its buttons are enabled. One cancellation source
 * tied to the window's lifetime stops loads, status checks, installs and uninstalls when the
 * window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FenvaTra;

/// <summary>Browsing, installing and removing community mod and map packs.</summary>
internal sealed class CommunityWindow : Window
{
    /// <summary>
    /// Performs the catalogue, status, install and uninstall work; the window only renders the
    /// results and routes button clicks here.
    /// </summary>
    private readonly CommunityContent _content;
    private readonly StackPanel _cards = new();
    private readonly TextBlock _status = new() { Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Cancelled in the Closed handler so in-flight work stops once the window is gone; each async
    /// CommunityContent call here receives its token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Catalogue kind passed to LoadAsync; the value "maps" switches the titles, size key and
    /// empty-list text, and any other value is treated as mods.
    /// </summary>
    private readonly string _kind;
    /// <summary>
    /// Set while RefreshAsync runs, so a Refresh click, Loaded and Activated arriving close
    /// together start only one load.
    /// </summary>
    private bool _working;
    /// <summary>
    /// Game path the current cards were built for; the Activated handler compares it with the
    /// settings to decide whether a reload is needed.
    /// </summary>
    private string _gamePath = "";

    public CommunityWindow(LauncherSettings settings, string kind)
    {
        _kind = kind;
        _content = new CommunityContent(settings, null);
        Title = kind == "maps" ? "Custom Maps" : "Community Mods";
        Width = 720; Height = 620; MinWidth = 540; MinHeight = 430;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Passes a different key per kind, so the maps and mods windows are tracked under separate
        // names.
        WindowSizePersistence.Attach(this, settings, kind == "maps" ? "CommunityMaps" : "CommunityMods");
        Background = (Brush)Application.Current.FindResource("FourWindowBackground");
        Foreground = (Brush)Application.Current.FindResource("FourMessageBrush");
        FontFamily = FontService.SuisseCondensed;
        WindowTheme.ApplyDarkCaption(this);

        var root = new DockPanel();
        var header = new Grid { Height = 62, Background = (Brush)Application.Current.FindResource("FourHeaderCyan") };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = kind == "maps" ? "CUSTOM MAPS" : "COMMUNITY MODS", FontSize = 24, Foreground = new SolidColorBrush(Color.FromRgb(124, 212, 236)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0) });
        var refresh = new Button { Content = "Refresh", Width = 86, Height = 36, Margin = new Thickness(0, 0, 20, 0), VerticalAlignment = VerticalAlignment.Center };
        refresh.Click += async (_, _) => await RefreshAsync();
        Grid.SetColumn(refresh, 1); header.Children.Add(refresh);
        // Header and status bar are docked before the scroll viewer is added, because DockPanel
        // lets its last child fill the remaining space.
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var status = new Border { Padding = new Thickness(20, 10, 20, 10), BorderBrush = new SolidColorBrush(Color.FromRgb(30, 42, 52)), BorderThickness = new Thickness(0, 1, 0, 0), Child = _status };
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _cards });
        Content = root;
        Loaded += async (_, _) => await RefreshAsync();
        // Reloads on reactivation only after the first load, and only if the game path in settings
        // no longer matches the one the cards were built for, compared case-insensitively.
        Activated += async (_, _) => { if (IsLoaded && !string.Equals(_gamePath, settings.GamePath, StringComparison.OrdinalIgnoreCase)) await RefreshAsync(); };
        Closed += (_, _) => _lifetime.Cancel();
    }

    private async Task RefreshAsync()
    {
        // Returns at once rather than queueing, so a request that arrives during a load is
        // dropped, not repeated.
        if (_working) return;
        _working = true;
        _gamePath = _content.GamePath;
        // Old cards are removed before loading, so a failed load leaves the list empty with the
        // error shown in the status bar.
        _cards.Children.Clear();
        _status.Text = "Loading community catalogue…";
        try
        {
            var packages = await _content.LoadAsync(_kind, _lifetime.Token);
            if (packages.Count == 0) _cards.Children.Add(new TextBlock { Text = _kind == "maps" ? "No custom maps have been published yet." : "No mods are currently available.", Margin = new Thickness(20), Foreground = Brushes.LightGray, FontSize = 17 });
            // Cards are added one at a time, and each awaits its own status check before the next
            // card is built.
            foreach (var package in packages) await AddCardAsync(package);
            _status.Text = _content.HasValidGamePath ? "Downloads are verified with SHA-256 before game files are changed." : "Choose your MechCommander Gold executable when installing.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _status.Text = "Catalogue unavailable: " + ex.Message + " Use Refresh to retry."; }
        finally { _working = false; }
    }

    /// <summary>
    /// Builds one card with a thumbnail, the name with its version, an optional description, a
    /// status line and Install/Delete buttons. The button handlers are attached after the first
    /// status check.
    /// </summary>
    private async Task AddCardAsync(CommunityPackage package)
    {
        var card = new Border
        {
            Margin = new Thickness(16, 12, 16, 0), Padding = new Thickness(14),
            Background = new SolidColorBrush(Color.FromRgb(16, 24, 31)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(38, 50, 60)), BorderThickness = new Thickness(1)
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new CommunityThumbnailView(package.Thumbnail) { Margin = new Thickness(0, 0, 14, 0) });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = package.Name + " · v" + package.Version, FontSize = 19, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
        if (package.Description != "") text.Children.Add(new TextBlock { Text = package.Description, FontSize = 14, Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap });
        var state = new TextBlock { FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(124, 212, 236)), Margin = new Thickness(0, 5, 0, 0) };
        text.Children.Add(state);
        Grid.SetColumn(text, 1); grid.Children.Add(text);
        var actions = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var install = new Button { Content = "Install", MinWidth = 96, Height = 32, Margin = new Thickness(0, 0, 0, 7) };
        var delete = new Button { Content = "Delete", MinWidth = 96, Height = 32 };
        actions.Children.Add(install); actions.Children.Add(delete);
        Grid.SetColumn(actions, 2); grid.Children.Add(actions);
        card.Child = grid; _cards.Children.Add(card);

        // Maps the status string to button states. "Update available" relabels Install as Update
        // and enables both buttons. "Installed" enables only Delete. "Available" and "Set game
        // path" enable only Install. Any other string disables both.
        async Task RefreshState()
        {
            try
            {
                var value = await _content.StatusAsync(package, _lifetime.Token);
                state.Text = value;
                install.Content = value == "Update available" ? "Update" : "Install";
                install.IsEnabled = value is "Available" or "Update available" or "Set game path";
                delete.IsEnabled = value is "Installed" or "Update available";
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            catch (Exception ex) { state.Text = "State check failed: " + ex.Message; install.IsEnabled = delete.IsEnabled = false; }
        }

        await RefreshState();
        install.Click += async (_, _) => {
            // Both buttons stay disabled while the work runs; the RefreshState call in the finally
            // block re-enables whichever buttons the new status allows.
            install.IsEnabled = delete.IsEnabled = false;
            try
            {
                // Without a valid game path the user picks the executable first. Cancelling the
                // dialog returns, and the finally block still restores the buttons.
                if (!_content.HasValidGamePath)
                {
                    var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose MechCommander Gold", Filter = "MechCommander executable|CALTATRA.EXE;MC.EXE" };
                    if (dialog.ShowDialog(this) == true) _content.SetGamePath(dialog.FileName);
                    else return;
                }
                _status.Text = state.Text = "Downloading…";
                // Progress<string> is created on the UI thread, so its reports are posted back
                // there and can update the card's status text.
                await _content.InstallAsync(package, new Progress<string>(value => state.Text = value), _lifetime.Token);
                _status.Text = package.Name + " installed in your game folder.";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _status.Text = state.Text = "Failed: " + ex.Message + " Retry when ready."; }
            finally { await RefreshState(); }
        };
        delete.Click += async (_, _) => {
            // Any answer but Yes returns before the buttons are disabled, so they are left as they
            // were.
            if (AppDialog.Show(this, "Delete only the files this Launcher installed for " + package.Name + "?", "Delete community content", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            install.IsEnabled = delete.IsEnabled = false;
            // UninstallAsync returns the number of files it removed, which is shown in the status
            // bar.
            try { var removed = await _content.UninstallAsync(package, _lifetime.Token); _status.Text = removed + " owned file(s) removed from your game folder."; }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _status.Text = state.Text = "Delete stopped: " + ex.Message; }
            finally { await RefreshState(); }
        };
    }
}

/// <summary>
/// Maps a bool, an int count above zero or a non-empty string to Visible, and every other value,
/// including null, to Collapsed. Invert flips the outcome, so with Invert an int of 0 gives
/// Visible.
/// </summary>
public sealed class BoolToVisibilityConverter : System.Windows.Data.IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var visible = value is bool b ? b :
            value is int count ? count > 0 :
            value is string text ? !string.IsNullOrEmpty(text) : false;
        if (Invert) visible = !visible;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Always returns a bool. Visible without Invert gives true, and Collapsed or Hidden with
    /// Invert gives true (false ^ true). A non-Visibility value gives false whatever the source
    /// type was.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is Visibility visibility && (visibility == Visibility.Visible) ^ Invert;
}

/// <summary>
/// Shared instances for bindings, one plain and one inverted.
/// </summary>
public static class Converters
{
    public static readonly System.Windows.Data.IValueConverter BoolToVisibility = new BoolToVisibilityConverter();
    public static readonly System.Windows.Data.IValueConverter InverseBoolToVisibility = new BoolToVisibilityConverter { Invert = true };
}

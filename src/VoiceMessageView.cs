/*
 * Shows one voice message as a rounded panel with a play/pause button, a loading spinner, waveform
 * bars and a time label. All playback state lives in the shared AudioPlaybackService.Instance.
 * This view only reads that state: it toggles playback on click and repaints in Refresh whenever
 * the service raises Changed. Setting SourceUrl shows or hides the panel and clears the drawn
 * waveform. The view subscribes to Changed while it is loaded and unsubscribes when it is
 * unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FenvaTra;

public sealed class VoiceMessageView : Border
{
    public static readonly DependencyProperty SourceUrlProperty = DependencyProperty.Register(
        nameof(SourceUrl), typeof(string), typeof(VoiceMessageView),
        new PropertyMetadata(null, SourceChanged));

    public string? SourceUrl
    {
        get => (string?)GetValue(SourceUrlProperty);
        set => SetValue(SourceUrlProperty, value);
    }

    private readonly Button _play;
    private readonly TextBlock _time;
    private readonly StackPanel _waveform;
    private readonly LoadingSpinner _spinner;
    /// <summary>
    /// This holds the peak list currently drawn as bars, compared by reference in Refresh.
    /// </summary>
    private IReadOnlyList<double>? _shownPeaks;
    /// <summary>
    /// This flag stops a second subscription when Loaded fires more than once. Unloaded removes the
    /// handler so the shared service stops calling into this view.
    /// </summary>
    private bool _subscribed;

    public VoiceMessageView()
    {
        _play = new Button { Content = "▶", Width = 34, Height = 34, Padding = new Thickness(0), ToolTip = "Play audio" };
        _time = new TextBlock { Text = "Audio", Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        _waveform = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Height = 28, Margin = new Thickness(10, 0, 0, 0) };
        _spinner = new LoadingSpinner { Width = 20, Height = 20, Margin = new Thickness(10, 0, 0, 0), Visibility = Visibility.Collapsed };
        Visibility = Visibility.Collapsed;
        Background = new SolidColorBrush(Color.FromRgb(37, 37, 37));
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(10);
        Margin = new Thickness(0, 8, 0, 0);
        HorizontalAlignment = HorizontalAlignment.Left;
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(_play);
        panel.Children.Add(_spinner);
        panel.Children.Add(_waveform);
        panel.Children.Add(_time);
        Child = panel;
        _play.Click += async (_, _) =>
        {
            // A blank SourceUrl makes the click do nothing. Otherwise the service decides whether
            // to play or pause.
            if (!string.IsNullOrWhiteSpace(SourceUrl))
                await AudioPlaybackService.Instance.ToggleAsync(SourceUrl);
        };
        Loaded += (_, _) =>
        {
            if (!_subscribed)
            {
                AudioPlaybackService.Instance.Changed += Refresh;
                _subscribed = true;
            }
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            if (_subscribed)
            {
                AudioPlaybackService.Instance.Changed -= Refresh;
                _subscribed = false;
            }
        };
    }
    private static void SourceChanged(DependencyObject owner, DependencyPropertyChangedEventArgs e)
    {
        var view = (VoiceMessageView)owner;
        // A null, empty or whitespace URL collapses the whole panel.
        view.Visibility = string.IsNullOrWhiteSpace(e.NewValue as string) ? Visibility.Collapsed : Visibility.Visible;
        // Clearing the cached peaks means the next Refresh draws the bars fresh for the new URL.
        view._shownPeaks = null;
        view._waveform.Children.Clear();
        view.Refresh();
    }
    private void Refresh()
    {
        var audio = AudioPlaybackService.Instance;
        // The view reflects the service's state only when the service is working on this same URL.
        // Every other instance shows the idle look.
        var current = !string.IsNullOrEmpty(SourceUrl) && audio.SourceUrl == SourceUrl;
        var loading = current && audio.IsLoading;
        _spinner.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        // The button is disabled while this message loads or while the service reports GameActive.
        _play.IsEnabled = !loading && !audio.GameActive;
        _play.Content = current && audio.IsPlaying ? "Ⅱ" : "▶";
        ToolTip = current ? audio.Error : null;
        // The checks run in order: error first, then loading, then position with duration, then
        // position alone, and otherwise the "Audio" label.
        if (current && audio.Error != null)
        {
            _time.Text = "Unable to play · retry";
        }
        else if (loading)
        {
            _time.Text = "Loading…";
        }
        else if (current && audio.Duration > TimeSpan.Zero)
        {
            _time.Text = FormatTime(audio.Position) + " / " + FormatTime(audio.Duration);
        }
        else if (current && audio.IsPlaying)
        {
            _time.Text = FormatTime(audio.Position);
        }
        else
        {
            _time.Text = "Audio";
        }
        var peaks = current ? audio.Peaks : null;
        // Bars are rebuilt only when the service hands over a different list instance or none, so
        // Changed events that carry the same list skip the rebuild.
        if (!ReferenceEquals(_shownPeaks, peaks))
        {
            _shownPeaks = peaks;
            _waveform.Children.Clear();
            if (peaks != null)
            {
                foreach (var peak in peaks)
                {
                    // Each bar is 4 to 28 pixels tall, matching the panel height. For example, a
                    // peak of 0.5 gives 4 + 12 = 16, and values outside 0 to 1 are clamped.
                    _waveform.Children.Add(new Rectangle
                    {
                        Width = 3,
                        Height = 4 + Math.Clamp(peak, 0, 1) * 24,
                        RadiusX = 1.5,
                        RadiusY = 1.5,
                        Fill = Brushes.LightGray,
                        Margin = new Thickness(1),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                }
            }
        }
    }
    /// <summary>
    /// For example, 75 seconds shows as "1:15" and 3725 seconds as "1:02:05".
    /// </summary>
    private static string FormatTime(TimeSpan value) => value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"m\:ss");
}

/*
 * Draws a 9 by 9 status icon that blinks between two frames. Each instance maps Online and Status
 * to one of four image sets and draws the frame picked by a shared counter. A single static
 * DispatcherTimer, created on the first Loaded, flips that counter every 500 ms and invalidates
 * every loaded indicator. Indicators join the shared set on Loaded and leave it on Unloaded, and
 * the timer stops once the set is empty.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FenvaTra;

public sealed class PresenceIndicator : FrameworkElement
{
    public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(
        nameof(Status), typeof(string), typeof(PresenceIndicator),
        new FrameworkPropertyMetadata("Online", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty OnlineProperty = DependencyProperty.Register(
        nameof(Online), typeof(bool), typeof(PresenceIndicator),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly string[] States = ["Online", "Offline", "Waiting", "DoNotDisturb"];
    /// <summary>
    /// Two frozen frames per state; they are numbered 1 and 2 in the asset names but indexed 0 and
    /// 1 here.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage[]> Frames = States.ToDictionary(
        state => state, state => Enumerable.Range(1, 2).Select(frame =>
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri($"pack://application:,,,/Assets/Status/{state}{frame}.png");
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }).ToArray());
    /// <summary>
    /// Shared by all instances and holds only loaded indicators, so unloaded ones are not redrawn
    /// by the timer.
    /// </summary>
    private static readonly HashSet<PresenceIndicator> Visible = [];
    private static DispatcherTimer? _timer;
    private static int _frame;

    public string Status
    {
        get => (string)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public bool Online
    {
        get => (bool)GetValue(OnlineProperty);
        set => SetValue(OnlineProperty, value);
    }

    public PresenceIndicator()
    {
        Width = 9;
        Height = 9;
        SnapsToDevicePixels = true;
        Loaded += (_, _) =>
        {
            Visible.Add(this);
            // The timer is created once and restarted whenever any indicator loads.
            _timer ??= CreateTimer();
            _timer.Start();
        };
        Unloaded += (_, _) =>
        {
            Visible.Remove(this);
            if (Visible.Count == 0) _timer?.Stop();
        };
    }

    private static DispatcherTimer CreateTimer()
    {
        var timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        timer.Tick += (_, _) =>
        {
            _frame ^= 1;
            foreach (var indicator in Visible.ToArray()) indicator.InvalidateVisual();
        };
        return timer;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Online false always gives Offline. Otherwise "Busy" maps to Waiting, "Do Not Disturb"
        // (spaced) to DoNotDisturb, and any unrecognized status such as "Gaming" to Online.
        var state = !Online
            ? "Offline"
            : Status.Equals("Do Not Disturb", StringComparison.OrdinalIgnoreCase)
                ? "DoNotDisturb"
                : Status.Equals("Away", StringComparison.OrdinalIgnoreCase)
                    || Status.Equals("Busy", StringComparison.OrdinalIgnoreCase)
                    || Status.Equals("Waiting", StringComparison.OrdinalIgnoreCase)
                        ? "Waiting"
                        : "Online";
        dc.DrawImage(Frames[state][_frame], new Rect(0, 0, 9, 9));
    }
}

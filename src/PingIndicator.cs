/*
 * Draws a fixed 39 by 20 signal image chosen from seven preloaded frames. The frame comes from an
 * explicit Bars value, or from the Ping in milliseconds through PlayerItem.PingBarsFor when Bars
 * is negative. Both properties trigger a re-render, and each render also refreshes the tooltip.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenvaTra;

public sealed class PingIndicator : FrameworkElement
{
    public static readonly DependencyProperty PingProperty = DependencyProperty.Register(
        nameof(Ping), typeof(int), typeof(PingIndicator), new FrameworkPropertyMetadata(
            0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty BarsProperty = DependencyProperty.Register(
        nameof(Bars), typeof(int), typeof(PingIndicator), new FrameworkPropertyMetadata(
            -1, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Frames 0 to 6 are loaded once, frozen and shared by every instance; the index is the bar
    /// count.
    /// </summary>
    private static readonly BitmapImage[] Frames = Enumerable.Range(0, 7).Select(bars =>
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri($"pack://application:,,,/Assets/Ping/{bars}.png");
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }).ToArray();

    public int Ping
    {
        get => (int)GetValue(PingProperty);
        set => SetValue(PingProperty, value);
    }

    public int Bars
    {
        get => (int)GetValue(BarsProperty);
        set => SetValue(BarsProperty, value);
    }

    public PingIndicator()
    {
        Width = 39;
        Height = 20;
        SnapsToDevicePixels = true;
        ToolTip = "Ping unavailable";
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // For example, Bars of -1 falls back to Ping, while Bars of 9 clamps to frame 6.
        var count = Bars < 0 ? PlayerItem.PingBarsFor(Ping) : Math.Clamp(Bars, 0, 6);
        dc.DrawImage(Frames[count], new Rect(0, 0, 39, 20));
        // A Ping of zero or below shows the unavailable text.
        ToolTip = Ping > 0 ? $"{Ping} ms" : "Ping unavailable";
    }
}

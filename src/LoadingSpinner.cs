/*
 * Draws AnimatedMedia's loading ring at 24 × 24 and turns it only while the control is visible.
 */
using System.Windows.Media;
using System.Windows.Threading;

namespace FenvaTra;

/// <summary>The loading ring of AnimatedMedia as a control of its own; it turns while visible.</summary>
public sealed class LoadingSpinner : FrameworkElement
{
    private readonly DispatcherTimer _timer;
    private double _angle;

    public LoadingSpinner()
    {
        Width = 24;
        Height = 24;
        IsHitTestVisible = false;
        // Each 30 ms tick adds 18°, so a full turn takes 20 ticks, about 600 ms.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Render, (_, _) =>
        {
            _angle = (_angle + 18) % 360;
            InvalidateVisual();
        }, Dispatcher);
        // This DispatcherTimer constructor starts the timer, so it is stopped here until
        // IsVisibleChanged enables it.
        _timer.Stop();
        IsVisibleChanged += (_, _) => _timer.IsEnabled = IsVisible;
        Unloaded += (_, _) => _timer.Stop();
    }

    protected override void OnRender(DrawingContext drawingContext) =>
        AnimatedMedia.DrawLoadingRing(drawingContext, ActualWidth, ActualHeight, _angle);
}

/*
 * Adds browser-style middle-button auto-scroll to every window, plus scroll helpers for chat
 * lists, with per-ScrollViewer and per-ListBox state held in weak tables. Class handlers start a
 * session on a middle press; a render-priority timer then moves the captured ScrollViewer at a
 * speed set by the pointer's distance from the anchor until a stop event tears everything down.
 * Wheel, key, scroll-bar, drag and auto-scroll input record a revision and timestamps in
 * InputCounter. ScrollToBottom, ShouldFollowNewContent and ScrollObservation read these so that
 * automatic scrolling yields to recent user input. Anchor capture and restore keep the top visible
 * item in place when items are inserted above it under virtualization.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FenvaTra;

internal static class ChatScroll
{
    /// <summary>
    /// State of the single active middle-button session; _autoScroll being non-null marks a session
    /// in progress, and StopAutoScroll resets all of it.
    /// </summary>
    private static ScrollViewer? _autoScroll;
    private static Window? _autoWindow;
    private static Point _anchor;
    private static DateTime _lastTick;
    private static DispatcherTimer? _autoTimer;
    private static AdornerLayer? _anchorLayer;
    private static AutoScrollAnchor? _anchorVisual;
    /// <summary>
    /// Weak keys let counters and observations disappear with their controls instead of being kept
    /// alive by these static tables.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, InputCounter> InputCounters = new();
    private static readonly ConditionalWeakTable<ListBox, ScrollObservation> Observations = new();

    private sealed class InputCounter
    {
        /// <summary>
        /// Incremented on each recorded input; deferred work compares it before and after to notice
        /// that the user moved in between.
        /// </summary>
        public long Revision;
        /// <summary>
        /// Numbers ScrollToBottom calls so that only the newest queued one runs.
        /// </summary>
        public long FollowRequest;
        public DateTime LastInputUtc;
        /// <summary>
        /// Set only for upward movement, so ShouldFollowNewContent can block following longer after
        /// upward input than after downward input.
        /// </summary>
        public DateTime LastUpInputUtc;
    }

    /// <summary>
    /// Returns 0 for null, and creates a fresh counter at revision 0 for a viewer that has no
    /// recorded input.
    /// </summary>
    public static long UserInputRevision(ScrollViewer? scroll) =>
        scroll is null ? 0L : InputCounters.GetOrCreateValue(scroll).Revision;

    private static void MarkUserInput(ScrollViewer scroll, bool movingUp = false)
    {
        var counter = InputCounters.GetOrCreateValue(scroll);
        counter.Revision++;
        counter.LastInputUtc = DateTime.UtcNow;
        if (movingUp)
            counter.LastUpInputUtc = counter.LastInputUtc;
    }

    /// <summary>
    /// Handlers are registered with handledEventsToo set to true, so they fire even when a control
    /// already handled the event. A session ends on middle release, on capture loss by the active
    /// viewer, on Escape, or on any wheel turn.
    /// </summary>
    public static void EnableBrowserAutoScroll()
    {
        EventManager.RegisterClassHandler(
            typeof(Window), UIElement.PreviewMouseDownEvent,
            new MouseButtonEventHandler(OnWindowMouseDown), true);
        EventManager.RegisterClassHandler(
            typeof(Window), UIElement.PreviewMouseUpEvent,
            new MouseButtonEventHandler((_, e) => { if (e.ChangedButton == MouseButton.Middle) StopAutoScroll(); }), true);
        EventManager.RegisterClassHandler(
            typeof(ScrollViewer), UIElement.LostMouseCaptureEvent,
            new MouseEventHandler((sender, _) => { if (ReferenceEquals(sender, _autoScroll)) StopAutoScroll(); }), true);
        EventManager.RegisterClassHandler(
            typeof(Window), UIElement.PreviewKeyDownEvent,
            new KeyEventHandler((_, e) => { if (e.Key == Key.Escape) StopAutoScroll(); }), true);
        EventManager.RegisterClassHandler(
            typeof(Window), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler((_, _) => StopAutoScroll()), true);
    }

    private static void OnWindowMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle) return;
        // A second middle press while a session runs ends that session first, and may then start a
        // new one.
        if (_autoScroll is not null) { StopAutoScroll(); }

        DependencyObject? visual = e.OriginalSource as DependencyObject;
        ScrollViewer? scroll = null;
        // Walks up from the clicked element to the nearest ScrollViewer that can scroll
        // vertically. The logical tree is used for elements that are neither Visual nor Visual3D,
        // because VisualTreeHelper only accepts those.
        while (visual is not null)
        {
            if (visual is ScrollViewer candidate && candidate.ScrollableHeight > 0)
            {
                scroll = candidate;
                break;
            }
            visual = visual is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(visual)
                : LogicalTreeHelper.GetParent(visual);
        }
        if (scroll is null) return;

        _autoScroll = scroll;
        _autoWindow = Window.GetWindow(scroll);
        // The handler is removed again in StopAutoScroll.
        if (_autoWindow is not null) _autoWindow.Deactivated += OnAutoWindowDeactivated;
        _anchor = e.GetPosition(scroll);
        _lastTick = DateTime.UtcNow;
        // Capture keeps move and release events routed here while the pointer leaves the viewer;
        // if capture fails, the half-built session is undone.
        if (!scroll.CaptureMouse())
        {
            StopAutoScroll();
            return;
        }
        _anchorLayer = AdornerLayer.GetAdornerLayer(scroll);
        if (_anchorLayer is not null)
        {
            _anchorVisual = new AutoScrollAnchor(scroll, _anchor);
            _anchorLayer.Add(_anchorVisual);
        }
        // The pointer is hidden, and the adorner draws the arrows at its position instead.
        Mouse.OverrideCursor = Cursors.None;

        // One timer is reused across sessions; removing the handler before adding it keeps exactly
        // one subscription. A 16 ms interval gives about 60 ticks per second.
        _autoTimer ??= new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        _autoTimer.Tick -= TickAutoScroll;
        _autoTimer.Tick += TickAutoScroll;
        _autoTimer.Start();
        // Marking the press handled keeps it from reaching the controls underneath.
        e.Handled = true;
    }

    private static void TickAutoScroll(object? sender, EventArgs e)
    {
        ScrollViewer? scroll = _autoScroll;
        // Ends the session if the viewer is hidden, has lost capture, or the middle button is up
        // even though no MouseUp reached the window.
        if (scroll is null || !scroll.IsVisible || !ReferenceEquals(Mouse.Captured, scroll)
            || Mouse.MiddleButton != MouseButtonState.Pressed)
        {
            StopAutoScroll();
            return;
        }

        Point current = Mouse.GetPosition(scroll);
        _anchorVisual?.MoveTo(current);
        double velocity = AutoScrollSpeed(current.Y - _anchor.Y);
        DateTime now = DateTime.UtcNow;
        // Elapsed time is capped at 0.1 s so a stalled tick doesn't jump; for example, a 0.5 s
        // stall at 500 px/s moves 50 px rather than 250.
        double elapsed = Math.Clamp((now - _lastTick).TotalSeconds, 0, .1);
        _lastTick = now;
        if (velocity != 0)
        {
            // A negative velocity means moving toward the top, so it is recorded as upward input.
            MarkUserInput(scroll, velocity < 0);
            scroll.ScrollToVerticalOffset(Math.Clamp(scroll.VerticalOffset + velocity * elapsed, 0, scroll.ScrollableHeight));
        }
        Mouse.OverrideCursor = Cursors.None;
    }

    /// <summary>
    /// Returns pixels per second with the sign of the distance. There is a 10 px dead zone, then
    /// linear plus quadratic growth capped at 4200. For example, a distance of 30 gives adjusted
    /// 20, so 20*18 + 400*.16 = 424; a distance of -5 gives 0.
    /// </summary>
    internal static double AutoScrollSpeed(double distance)
    {
        double adjusted = Math.Max(0, Math.Abs(distance) - 10);
        return Math.Sign(distance) * Math.Min(4200, adjusted * 18 + adjusted * adjusted * .16);
    }

    /// <summary>
    /// Can be called repeatedly. _autoScroll is cleared before capture is released, so the
    /// LostMouseCapture handler, which compares the sender against _autoScroll, does not call back
    /// into this method.
    /// </summary>
    private static void StopAutoScroll()
    {
        _autoTimer?.Stop();
        if (_autoWindow is not null) _autoWindow.Deactivated -= OnAutoWindowDeactivated;
        _autoWindow = null;
        if (_anchorLayer is not null && _anchorVisual is not null)
            _anchorLayer.Remove(_anchorVisual);
        _anchorLayer = null;
        _anchorVisual = null;
        ScrollViewer? scroll = _autoScroll;
        _autoScroll = null;
        if (scroll?.IsMouseCaptured == true)
            scroll.ReleaseMouseCapture();
        Mouse.OverrideCursor = null;
    }

    private static void OnAutoWindowDeactivated(object? sender, EventArgs e) => StopAutoScroll();

    /// <summary>
    /// Being within 28 px of the end counts as the bottom; a list with no viewer, or content that
    /// fits, also counts.
    /// </summary>
    public static bool IsNearBottom(ListBox list)
    {
        var scroll = Find<ScrollViewer>(list);
        return scroll is null || scroll.ScrollableHeight <= 0 ||
            scroll.VerticalOffset >= scroll.ScrollableHeight - 28;
    }

    /// <summary>
    /// Follows only when the list is near the bottom and there has been no upward input for 800 ms.
    /// It also needs either the offset within 0.5 px of the end, or 180 ms without any input. For
    /// example, a downward wheel turn 100 ms ago that leaves 10 px to go returns false.
    /// </summary>
    public static bool ShouldFollowNewContent(ListBox list)
    {
        var scroll = Find<ScrollViewer>(list);
        if (scroll is null || !IsNearBottom(list)) return false;
        var counter = InputCounters.GetOrCreateValue(scroll);
        return DateTime.UtcNow - counter.LastUpInputUtc >= TimeSpan.FromMilliseconds(800) &&
            (scroll.ScrollableHeight - scroll.VerticalOffset <= .5 ||
             DateTime.UtcNow - counter.LastInputUtc >= TimeSpan.FromMilliseconds(180));
    }

    /// <summary>
    /// Loops because input during the delay moves LastInputUtc forward, and each pass sleeps only
    /// the time still needed. A viewer with no input has the default DateTime.MinValue, so the
    /// method returns at once. Cancellation surfaces through Task.Delay.
    /// </summary>
    public static async Task WaitForInputIdleAsync(ScrollViewer? scroll, TimeSpan quietPeriod, CancellationToken token)
    {
        if (scroll is null) return;
        while (true)
        {
            var pause = DateTime.UtcNow - InputCounters.GetOrCreateValue(scroll).LastInputUtc;
            var remaining = quietPeriod - pause;
            if (remaining <= TimeSpan.Zero) return;
            await Task.Delay(remaining, token);
        }
    }

    /// <summary>
    /// Keeps the view steady after items are inserted above. With an anchor, the item is realigned
    /// and the actual offset change is returned. Without one, the offset moves by the extent
    /// growth: for example, extent 1000 to 1400 with offset 50 moves the offset to 450 and returns
    /// 400.
    /// </summary>
    public static double RestoreAfterPrepend(
        ListBox list, ScrollViewer? scroll, double previousExtent, double previousOffset,
        (object, double)? anchor = null)
    {
        if (scroll is null) return 0;
        if (anchor is not null)
        {
            RestoreAnchor(list, anchor);
            return scroll.VerticalOffset - previousOffset;
        }
        list.UpdateLayout();
        double delta = scroll.ExtentHeight - previousExtent;
        scroll.ScrollToVerticalOffset(Math.Clamp(previousOffset + delta, 0, scroll.ScrollableHeight));
        list.UpdateLayout();
        return delta;
    }

    /// <summary>
    /// The work is queued at Loaded priority so new items are laid out first. It is dropped if user
    /// input changed the revision in the meantime, or if a later call bumped FollowRequest.
    /// </summary>
    public static void ScrollToBottom(ListBox list)
    {
        var scroll = Find<ScrollViewer>(list);
        var requestedAt = UserInputRevision(scroll);
        var counter = scroll is null ? null : InputCounters.GetOrCreateValue(scroll);
        var request = counter is null ? 0L : ++counter.FollowRequest;
        list.Dispatcher.BeginInvoke(() =>
        {
            if (requestedAt != UserInputRevision(scroll) ||
                (counter is not null && counter.FollowRequest != request))
                return;
            list.UpdateLayout();
            if (list.Items.Count > 0)
                list.ScrollIntoView(list.Items[list.Items.Count - 1]);
            // Looked up again because scroll may have been null when the request was queued.
            scroll = Find<ScrollViewer>(list);
            scroll?.ScrollToEnd();
            list.UpdateLayout();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Scrolls by 0.35 px per unit of wheel delta (one 120 notch gives 42), with positive delta
    /// moving up. Under virtualization, containers beyond the realized ones may not exist yet. The
    /// method realizes one more, then corrects the offset by how far the top item actually moved,
    /// so items measured for the first time don't cause a jump.
    /// </summary>
    public static bool ScrollByWheel(ListBox list, int delta)
    {
        var scroll = Find<ScrollViewer>(list);
        if (scroll is null) return false;
        MarkUserInput(scroll, delta > 0);
        double step = delta * .35;
        var topItem = TopVisibleItem(list);
        if (topItem is var (index, top))
        {
            double virtualTop = top;
            // Sums the heights of realized items above the top one until they cover the step; an
            // unrealized or zero-height container stops the walk.
            for (int previous = index - 1; previous >= 0 && virtualTop < step; previous--)
            {
                if (list.ItemContainerGenerator.ContainerFromIndex(previous) is not ListBoxItem item ||
                    item.ActualHeight <= 0) break;
                virtualTop += item.ActualHeight;
            }
            // There isn't enough realized content above, so the previous index is realized. The
            // offset is then adjusted so the old top item lands at top+step, the place a plain
            // scroll would have put it.
            if (virtualTop < step && index > 0 && Find<VirtualizingStackPanel>(list) is { } vspUp)
            {
                vspUp.BringIndexIntoViewPublic(index - 1);
                list.UpdateLayout();
                if (list.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem exposedUp)
                {
                    double before = top + step;
                    double after = exposedUp.TranslatePoint(new Point(), list).Y;
                    scroll.ScrollToVerticalOffset(Math.Clamp(scroll.VerticalOffset + after - before, 0, scroll.ScrollableHeight));
                    list.UpdateLayout();
                    return true;
                }
            }
        }
        // For downward scrolling, step is negative, so the check asks whether realized content
        // ends before the viewport bottom plus the step size; if so, the next item is realized
        // first.
        if (delta < 0 && topItem is var (downIndex, visibleTop) && Find<VirtualizingStackPanel>(list) is { } vspDown)
        {
            int last = downIndex;
            double virtualBottom = visibleTop;
            while (last < list.Items.Count &&
                list.ItemContainerGenerator.ContainerFromIndex(last) is ListBoxItem item &&
                item.ActualHeight > 0)
            {
                virtualBottom += item.ActualHeight;
                last++;
            }
            if (virtualBottom < list.ActualHeight - step && last < list.Items.Count)
            {
                vspDown.BringIndexIntoViewPublic(last);
                list.UpdateLayout();
                if (list.ItemContainerGenerator.ContainerFromIndex(downIndex) is ListBoxItem exposedDown)
                {
                    double before = visibleTop;
                    double after = exposedDown.TranslatePoint(new Point(), list).Y;
                    scroll.ScrollToVerticalOffset(Math.Clamp(scroll.VerticalOffset + after - (before + step), 0, scroll.ScrollableHeight));
                    list.UpdateLayout();
                    return true;
                }
            }
        }
        // Plain offset scroll, used when no virtualization correction applied.
        scroll.ScrollToVerticalOffset(Math.Clamp(scroll.VerticalOffset - step, 0, scroll.ScrollableHeight));
        return true;
    }

    /// <summary>
    /// Finds the first realized item whose bottom is more than 0.5 px below the list's top and
    /// whose top is above the list's bottom. Top is negative when the item is partly scrolled off.
    /// Returns null for a zero-height list or when no item qualifies.
    /// </summary>
    private static (int Index, double Top)? TopVisibleItem(ListBox list)
    {
        if (list.ActualHeight <= 0) return null;
        for (int index = 0; index < list.Items.Count; index++)
        {
            if (list.ItemContainerGenerator.ContainerFromIndex(index) is not ListBoxItem item ||
                item.ActualHeight <= 0) continue;
            double itemTop = item.TranslatePoint(new Point(), list).Y;
            if (itemTop + item.ActualHeight > .5 && itemTop < list.ActualHeight)
                return (index, itemTop);
        }
        return null;
    }

    /// <summary>
    /// Stores the data item rather than its container, so the anchor still matches after containers
    /// are recycled and indexes shift.
    /// </summary>
    public static (object Item, double Top)? CaptureAnchor(ListBox list)
    {
        if (TopVisibleItem(list) is not (var index, var top)) return null;
        return (list.Items[index], top);
    }

    /// <summary>
    /// Nothing happens if the item was removed. Otherwise the item is realized if needed, and the
    /// list scrolls by the difference between its current top and its recorded top.
    /// </summary>
    public static void RestoreAnchor(ListBox list, (object Item, double Top)? anchor)
    {
        if (anchor is not var (item, top) || !list.Items.Contains(item)) return;
        list.UpdateLayout();
        int index = list.Items.IndexOf(item);
        if (list.ItemContainerGenerator.ContainerFromIndex(index) is not ListBoxItem)
        {
            Find<VirtualizingStackPanel>(list)?.BringIndexIntoViewPublic(index);
            list.UpdateLayout();
        }
        if (list.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem restored &&
            Find<ScrollViewer>(list) is var scroll && scroll is not null)
        {
            double delta = restored.TranslatePoint(new Point(), list).Y - top;
            scroll.ScrollToVerticalOffset(Math.Clamp(scroll.VerticalOffset + delta, 0, scroll.ScrollableHeight));
            list.UpdateLayout();
        }
    }

    /// <summary>
    /// Both observers share one ScrollObservation per list, and calling either again replaces its
    /// callback.
    /// </summary>
    public static void Observe(ListBox list, Action reachedBottom) =>
        Observations.GetValue(list, key => new ScrollObservation(key)).ReachedBottom = reachedBottom;

    public static void ObserveNearTop(ListBox list, Action reachedTop) =>
        Observations.GetValue(list, key => new ScrollObservation(key)).ReachedTop = reachedTop;

    /// <summary>
    /// Depth-first search of the visual tree that returns the first match in child order; the
    /// parent itself is never tested.
    /// </summary>
    internal static T? Find<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            if (Find<T>(child) is T nested) return nested;
        }
        return null;
    }

    /// <summary>
    /// Draws two triangles and a dot at the pointer in place of the hidden cursor; because it is
    /// not hit-testable, it never takes mouse input from the viewer.
    /// </summary>
    private sealed class AutoScrollAnchor : Adorner
    {
        private static readonly Brush Arrow = FrozenBrush(Color.FromRgb(124, 212, 236));
        private Point _point;
        public AutoScrollAnchor(ScrollViewer target, Point initialPoint) : base(target)
        {
            _point = initialPoint;
            IsHitTestVisible = false;
        }
        public void MoveTo(Point point) { _point = point; InvalidateVisual(); }
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            base.OnRender(dc);
            Point point = _point;
            var up = new StreamGeometry();
            using (StreamGeometryContext ctx = up.Open())
            {
                ctx.BeginFigure(new Point(point.X, point.Y - 9), true, true);
                ctx.LineTo(new Point(point.X - 5, point.Y - 3), true, false);
                ctx.LineTo(new Point(point.X + 5, point.Y - 3), true, false);
            }
            up.Freeze();
            dc.DrawGeometry(Arrow, null, up);

            var down = new StreamGeometry();
            using (StreamGeometryContext ctx = down.Open())
            {
                ctx.BeginFigure(new Point(point.X, point.Y + 9), true, true);
                ctx.LineTo(new Point(point.X - 5, point.Y + 3), true, false);
                ctx.LineTo(new Point(point.X + 5, point.Y + 3), true, false);
            }
            down.Freeze();
            dc.DrawGeometry(Arrow, null, down);
            dc.DrawEllipse(Arrow, null, point, 2, 2);
        }

        private static Brush FrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// Watches one list's ScrollViewer. It reports ReachedBottom on every scroll change near the
    /// end, and raises ReachedTop at most once per input revision when the user scrolls near the
    /// top.
    /// </summary>
    private sealed class ScrollObservation
    {
        private readonly ListBox _list;
        private ScrollViewer? _scroll;
        /// <summary>
        /// Revisions start at 0, so -1 lets the first qualifying top request fire.
        /// </summary>
        private long _requestedRevision = -1;
        /// <summary>
        /// Merges repeated requests into one pending dispatcher callback.
        /// </summary>
        private bool _queued;
        public Action? ReachedBottom;
        public Action? ReachedTop;

        public ScrollObservation(ListBox list)
        {
            _list = list;
            list.Loaded += (_, _) => Attach();
            list.Unloaded += (_, _) => Detach();
            // handledEventsToo keeps input counted even after the list or its viewer has handled
            // it. The wheel handler also attaches on demand if no viewer was found when the list
            // loaded.
            list.AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler((_, e) =>
            {
                if (_scroll is null) Attach();
                if (_scroll is null) return;
                MarkUserInput(_scroll, e.Delta > 0);
                if (e.Delta > 0) QueueTop();
            }), true);
            list.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler((_, e) =>
            {
                if (_scroll is null || e.Key is not
                        (Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End))
                    return;
                bool movingUp = e.Key is Key.Up or Key.PageUp or Key.Home;
                MarkUserInput(_scroll, movingUp);
                if (movingUp) QueueTop();
            }), true);
            list.AddHandler(System.Windows.Controls.Primitives.ScrollBar.ScrollEvent,
                new System.Windows.Controls.Primitives.ScrollEventHandler((_, _) =>
                {
                    if (_scroll is null) return;
                    MarkUserInput(_scroll);
                    QueueTop();
                }), true);
            // Left-button drags, such as dragging the scroll thumb, count as input without a
            // direction.
            list.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler((_, e) =>
            {
                if (_scroll is not null && e.LeftButton == MouseButtonState.Pressed)
                    MarkUserInput(_scroll);
            }), true);
            // A list that is already loaded won't raise Loaded again, so attach immediately.
            if (list.IsLoaded) Attach();
        }

        private void Attach()
        {
            // Applying the template makes the viewer findable before the first layout. Switching
            // to a new viewer resets the revision guard.
            _list.ApplyTemplate();
            var scroll = Find<ScrollViewer>(_list);
            if (ReferenceEquals(scroll, _scroll)) return;
            Detach();
            _scroll = scroll;
            _requestedRevision = -1;
            if (_scroll is not null)
                _scroll.ScrollChanged += Changed;
        }

        private void Detach()
        {
            if (_scroll is not null)
                _scroll.ScrollChanged -= Changed;
            _scroll = null;
        }

        private void Changed(object sender, ScrollChangedEventArgs e)
        {
            // ScrollChanged bubbles, so changes from nested viewers inside items are ignored.
            if (_scroll is null || !ReferenceEquals(e.OriginalSource, _scroll)) return;
            if (IsNearBottom(_list)) ReachedBottom?.Invoke();
            // Upward movement within 1 s of recorded input also requests the top check.
            if (e.VerticalChange < -.5 && DateTime.UtcNow - InputCounters.GetOrCreateValue(_scroll).LastInputUtc <
                TimeSpan.FromSeconds(1))
                QueueTop();
        }

        /// <summary>
        /// The callback runs at Loaded priority, after layout. It fires only within 80 px of the
        /// top, when content overflows the viewport, and when the revision differs from the one
        /// that last fired, so one gesture cannot trigger ReachedTop twice.
        /// </summary>
        private void QueueTop()
        {
            if (_queued || ReachedTop is null) return;
            _queued = true;
            _list.Dispatcher.BeginInvoke(() =>
            {
                _queued = false;
                if (_scroll is null || !_list.IsLoaded || _scroll.VerticalOffset > 80 ||
                    _scroll.ExtentHeight <= _scroll.ViewportHeight) return;
                long revision = UserInputRevision(_scroll);
                if (_requestedRevision == revision) return;
                _requestedRevision = revision;
                ReachedTop?.Invoke();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}

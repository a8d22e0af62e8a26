/*
 * Records microphone audio through NAudio into an in-memory PCM buffer, shows elapsed time as text
 * and as a ring, and hands the finished wave bytes to RecordingSubmitted subscribers. The round
 * button toggles StartRecording and StopRecording based on whether a capture device is open.
 * Capture callbacks append to the buffer under a lock from NAudio's thread, while a 100 ms
 * dispatcher timer reads its length to update the display. When capture ends, RecordingStopped is
 * marshalled back to the UI thread, where it builds and validates the wave and enables Send. Open
 * resets all state before showing the overlay, and CloseOverlay stops capture and raises Closed.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.Wave;
using Path = System.Windows.Shapes.Path;

namespace FenvaTra;

public sealed class VoiceRecorderOverlay : UserControl, IDisposable
{
    public event EventHandler<byte[]>? RecordingSubmitted;
    public event EventHandler? Closed;
    private readonly LauncherSettings _settings;
    /// <summary>
    /// Raw PCM written from the capture thread and read by the UI timer; every access goes through
    /// _gate.
    /// </summary>
    private readonly MemoryStream _pcm = new();
    /// <summary>
    /// Guards _pcm and the _disposed check so DataAvailable never writes while the UI thread
    /// clears, reads or disposes the buffer.
    /// </summary>
    private readonly object _gate = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly Button _record;
    private readonly Button _send;
    private readonly Button _redo;
    private readonly TextBlock _timestamp;
    private readonly TextBlock _status;
    private readonly VoiceProgressRing _ring;
    /// <summary>
    /// Non-null only while a capture device is open; its presence decides whether the record button
    /// starts or stops capture.
    /// </summary>
    private WaveInEvent? _input;
    /// <summary>
    /// Wave bytes built once capture ends; stays null until validation succeeds, and Send does
    /// nothing while it is null.
    /// </summary>
    private byte[]? _recording;
    /// <summary>
    /// Set once a stop has been requested, so repeated clicks or repeated size-limit posts do not
    /// call StopRecording on the device again before RecordingStopped arrives.
    /// </summary>
    private bool _stopping;
    /// <summary>
    /// Checked inside the lock in DataAvailable so buffers arriving after Dispose are dropped
    /// instead of written to a disposed stream.
    /// </summary>
    private bool _disposed;

    public VoiceRecorderOverlay(LauncherSettings settings)
    {
        _settings = settings;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // Alpha 185 of 255 dims whatever lies beneath the overlay; it stays collapsed until Open.
        Background = new SolidColorBrush(Color.FromArgb(185, 0, 0, 0));
        Visibility = Visibility.Collapsed;

        var container = new Border
        {
            Width = 440,
            Height = 440,
            Background = (Brush)Application.Current.FindResource("FourWindowBackground"),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 42, 52)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var root = new Grid { Margin = new Thickness(24) };
        container.Child = root;
        // Rows are a 56-pixel header for the close button, a flexible middle for the ring and
        // labels, and a 56-pixel footer for redo and send.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) });

        var close = new Button
        {
            Width = 48,
            Height = 48,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Close recorder",
            Content = new Path
            {
                Data = Geometry.Parse("M15.7656,14.6336 C16.0781,14.9461 16.0781,15.4531 15.7656,15.7656 C15.4531,16.0781 14.9461,16.0781 14.6336,15.7656 L8,9.13094 L1.36637,15.7656 C1.0539,16.0781 .5469,16.0781 .234432,15.7656 C-.078,15.4531 -.078,14.9461 .234432,14.6336 L6.86906,8 L.234432,1.36637 C-.078,1.0539 -.078,.5469 .234432,.234432 C.5469,-.078 1.0539,-.078 1.36637,.234432 L8,6.86906 L14.6336,.234432 C14.9461,-.078 15.4531,-.078 15.7656,.234432 C16.0781,.5469 16.0781,1.0539 15.7656,1.36637 L9.13094,8 Z"),
                Fill = Brushes.White,
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform
            }
        };
        close.Click += (_, _) => CloseOverlay();
        root.Children.Add(close);

        var center = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var ringHost = new Grid { Width = 122, Height = 122, HorizontalAlignment = HorizontalAlignment.Center };
        // Ring and button share a 122-pixel grid, so the 101-pixel round button sits inside the
        // ring's stroke.
        _ring = new VoiceProgressRing { Width = 122, Height = 122, Progress = 0 };
        ringHost.Children.Add(_ring);
        _record = new Button
        {
            Content = "RECORD",
            Width = 101,
            Height = 101,
            FontFamily = FontService.SuisseCondensed,
            FontSize = 18,
            FontWeight = FontWeights.Medium,
            Background = (Brush)Application.Current.FindResource("FourControlBackground"),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 42, 52)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _record.Template = CircularButtonTemplate();
        // A null _input means idle, so a click starts capture; otherwise it requests a stop, and
        // the button stays disabled until the device reports it has stopped.
        _record.Click += (_, _) => { if (_input == null) StartRecording(); else StopRecording(); };
        ringHost.Children.Add(_record);
        center.Children.Add(ringHost);
        // The "01:00" part is fixed text; UpdateTime rewrites only the elapsed half.
        _timestamp = new TextBlock { Text = "00:00 / 01:00", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Background = new SolidColorBrush(Color.FromRgb(37, 37, 37)), Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 24, 0, 0) };
        center.Children.Add(_timestamp);
        _status = new TextBlock { Text = "Ready to record", Foreground = (Brush)Application.Current.FindResource("MutedBrush"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
        center.Children.Add(_status);
        Grid.SetRow(center, 1);
        root.Children.Add(center);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
        _redo = new Button { Width = 48, Height = 36, IsEnabled = false, ToolTip = "Record again", Margin = new Thickness(0, 0, 8, 0) };
        _redo.Content = new Path
        {
            Width = 26,
            Height = 24,
            Stretch = Stretch.UniformToFill,
            Fill = Brushes.White,
            Data = Geometry.Parse("M26.0007,2.99888 V8.99888 C26.0007,9.26409 25.8953,9.51845 25.7078,9.70598 C25.5202,9.89352 25.2659,9.99888 25.0007,9.99888 H19.0007 C18.7354,9.99888 18.4811,9.89352 18.2936,9.70598 C18.106,9.51845 18.0007,9.26409 18.0007,8.99888 C18.0007,8.73366 18.106,8.47931 18.2936,8.29177 C18.4811,8.10423 18.7354,7.99888 19.0007,7.99888 H22.4257 L19.1019,4.95388 L19.0707,4.92388 C17.6807,3.53449 15.9123,2.58545 13.9861,2.19531 C12.06,1.80517 10.0615,1.99123 8.24053,2.73025 C6.41951,3.46927 4.85661,4.72848 3.74708,6.35058 C2.63755,7.97268 2.03058,9.88575 2.00199,11.8508 C1.9734,13.8159 2.52446,15.7458 3.58633,17.3995 C4.64819,19.0532 6.17379,20.3573 7.97254,21.149 C9.77129,21.9407 11.7634,22.1848 13.7001,21.8509 C15.6368,21.5169 17.4322,20.6197 18.8619,19.2714 C19.0547,19.089 19.312,18.9908 19.5773,18.9981 C19.8425,19.0055 20.0939,19.118 20.2763,19.3107 C20.4586,19.5035 20.5569,19.7608 20.5495,20.0261 C20.5421,20.2913 20.4297,20.5428 20.2369,20.7251 C18.0138,22.8335 15.0646,24.0058 12.0007,23.9989 H11.8357 C9.87033,23.972 7.9417,23.4627 6.21928,22.5159 C4.49686,21.569 3.03339,20.2136 1.95748,18.5687 C0.881579,16.9238 0.226187,15.0398 0.0489113,13.0823 C-0.128364,11.1248 0.177904,9.15374 0.940798,7.34232 C1.70369,5.53091 2.89985,3.93461 4.42415,2.69374 C5.94844,1.45287 7.75421,0.605421 9.68272,0.225867 C11.6112,-0.153686 13.6035,-0.0537183 15.4843,0.516984 C17.3651,1.08769 19.077,2.11165 20.4694,3.49888 L24.0007,6.72388 V2.99888 C24.0007,2.73366 24.106,2.47931 24.2936,2.29177 C24.4811,2.10423 24.7354,1.99888 25.0007,1.99888 C25.2659,1.99888 25.5202,2.10423 25.7078,2.29177 C25.8953,2.47931 26.0007,2.73366 26.0007,2.99888 Z")
        };
        _redo.Click += (_, _) => ResetRecording();
        actions.Children.Add(_redo);
        _send = new Button { Content = "Send", Width = 72, Height = 36, IsEnabled = false };
        _send.Click += (_, _) =>
        {
            // Only a validated take is passed on, and closing afterwards also raises Closed.
            if (_recording == null) return;
            RecordingSubmitted?.Invoke(this, _recording);
            CloseOverlay();
        };
        actions.Children.Add(_send);
        Grid.SetRow(actions, 2);
        root.Children.Add(actions);
        // The outer grid lets the dimmed background fill the whole overlay while the 440-pixel
        // panel stays centered.
        Content = new Grid { Children = { container } };
        // DispatcherTimer ticks run on the UI thread, so UpdateTime can touch controls directly.
        _timer.Tick += (_, _) => UpdateTime();
    }

    public void Open()
    {
        // Discards any previous take and releases a leftover device, so each opening starts idle.
        ResetRecording();
        Visibility = Visibility.Visible;
        IsHitTestVisible = true;
        Focus();
    }

    public void CloseOverlay()
    {
        if (_input != null)
        {
            // Capture is only asked to stop here; its handlers remain attached, so
            // RecordingStopped later runs on the dispatcher and releases the device. Errors are
            // ignored so closing always completes.
            try { _input.StopRecording(); } catch { }
        }
        _timer.Stop();
        Visibility = Visibility.Collapsed;
        IsHitTestVisible = false;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private void StartRecording()
    {
        try
        {
            // Releases any earlier device and detaches its handlers first, so stale callbacks
            // cannot write into the freshly cleared buffer.
            ResetInput();
            lock (_gate) _pcm.SetLength(0);
            _recording = null;
            _stopping = false;
            _send.IsEnabled = false;
            _redo.IsEnabled = false;
            // 16-bit mono means 2 bytes per sample, which is the divisor UpdateTime uses; 100 ms
            // buffers make DataAvailable fire about ten times a second.
            _input = new WaveInEvent
            {
                DeviceNumber = VoiceAudio.ResolveDevice(_settings.VoiceInputDevice),
                WaveFormat = new WaveFormat(VoiceAudio.SampleRate, 16, 1),
                BufferMilliseconds = 100
            };
            // Handlers are attached before capture starts, so no early buffer is missed.
            _input.DataAvailable += DataAvailable;
            _input.RecordingStopped += RecordingStopped;
            _input.StartRecording();
            _timer.Start();
            _record.Content = "STOP";
            _status.Text = "Recording…";
            if (_settings.EnableSounds)
                SoundService.PlayVoiceCue(true, _settings.MasterVolume);
        }
        catch (Exception ex)
        {
            // If opening or starting the device throws, _input goes back to null, so the next
            // click tries to start again.
            ResetInput();
            _status.Text = $"Microphone unavailable: {ex.Message}";
        }
    }

    private void StopRecording()
    {
        // A repeat request while a stop is pending, or a request with no device, is ignored.
        if (_input == null || _stopping)
            return;
        _stopping = true;
        _timer.Stop();
        // Stays disabled until RecordingStopped re-enables it, so a new take cannot start while
        // the old device is still shutting down.
        _record.IsEnabled = false;
        _status.Text = "Finishing recording…";
        if (_settings.EnableSounds)
            SoundService.PlayVoiceCue(false, _settings.MasterVolume);
        // The take is built when RecordingStopped is raised, not here.
        try { _input.StopRecording(); }
        catch (Exception ex)
        {
            // On failure the flag and button are restored so the user can try stopping again.
            _stopping = false;
            _status.Text = ex.Message;
            _record.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs on NAudio's capture thread, so it only writes under the lock and posts any stop request
    /// to the dispatcher.
    /// </summary>
    private void DataAvailable(object? sender, WaveInEventArgs e)
    {
        var stop = false;
        lock (_gate)
        {
            if (_disposed) return;
            // Caps the write at the room left. For example, with a 1000-byte limit and 950 bytes
            // stored, a 3200-byte buffer contributes only 50 bytes, and a full buffer contributes
            // 0.
            var count = (int)Math.Min(e.BytesRecorded, VoiceAudio.MaximumPcmBytes - _pcm.Length);
            // Rounds down to an even count so the stream never ends partway through a 16-bit
            // sample; 51 would become 50.
            count -= count % 2;
            _pcm.Write(e.Buffer, 0, count);
            // Once the buffer is full, later callbacks post more stops, and the _stopping guard
            // absorbs them.
            stop = _pcm.Length >= VoiceAudio.MaximumPcmBytes;
        }
        if (stop)
            Dispatcher.BeginInvoke(new Action(StopRecording));
    }

    /// <summary>
    /// NAudio may raise this off the UI thread, so the whole handler is marshalled to the
    /// dispatcher before touching controls.
    /// </summary>
    private void RecordingStopped(object? sender, StoppedEventArgs e) => Dispatcher.BeginInvoke(() =>
    {
        _timer.Stop();
        // Releasing the device here leaves _input null, so the next button click starts a fresh
        // take.
        ResetInput();
        _record.IsEnabled = true;
        _record.Content = "RECORD";
        try
        {
            // A device error is rethrown so it takes the same path as a wave-validation failure:
            // the message is shown and Send stays disabled.
            if (e.Exception != null) throw e.Exception;
            // The buffer is copied under the lock before the wave is built from it.
            lock (_gate) _recording = VoiceAudio.CreateWave(_pcm.ToArray());
            // ValidateWave's return value is displayed as seconds; if it throws, the catch path
            // runs.
            var seconds = VoiceAudio.ValidateWave(_recording);
            _status.Text = $"Ready to send · {seconds:0.0} seconds";
            _send.IsEnabled = true;
            _redo.IsEnabled = true;
        }
        catch (Exception ex)
        {
            _recording = null;
            _status.Text = ex.Message;
            _send.IsEnabled = false;
            // Redo stays available after a failure so the user can discard the take and record
            // again.
            _redo.IsEnabled = true;
        }
    });

    private void UpdateTime()
    {
        double seconds;
        lock (_gate)
            seconds = _pcm.Length / (VoiceAudio.SampleRate * 2.0);
        // The backslash escapes the colon in the custom TimeSpan format; 1.5 seconds shows as
        // 00:01.
        _timestamp.Text = $"{TimeSpan.FromSeconds(seconds):mm\\:ss} / 01:00";
        // Shows elapsed time as a fraction of MaximumSeconds clamped to 0..1, so the ring is full
        // at the limit.
        _ring.Progress = Math.Clamp(seconds / VoiceAudio.MaximumSeconds, 0, 1);
    }

    private void ResetRecording()
    {
        if (_input != null)
        {
            // Unlike CloseOverlay, this also calls ResetInput right away, which detaches
            // RecordingStopped so a late stop callback cannot rebuild a wave over the reset state.
            try { _input.StopRecording(); } catch { }
        }
        ResetInput();
        lock (_gate) _pcm.SetLength(0);
        _recording = null;
        _stopping = false;
        // Re-enabled because a pending stop may have disabled it.
        _record.IsEnabled = true;
        _record.Content = "RECORD";
        _send.IsEnabled = false;
        _redo.IsEnabled = false;
        _timestamp.Text = "00:00 / 01:00";
        _status.Text = "Ready to record";
        _ring.Progress = 0;
    }

    private void ResetInput()
    {
        if (_input == null) return;
        // Handlers are removed before Dispose so events raised during teardown do not re-enter
        // this overlay.
        _input.DataAvailable -= DataAvailable;
        _input.RecordingStopped -= RecordingStopped;
        _input.Dispose();
        _input = null;
    }

    /// <summary>
    /// Builds the round template in code: a Border named Frame wraps a ContentPresenter. A corner
    /// radius of 60, more than half of 101, turns the square into a circle, and the triggers target
    /// Frame by name to change its background.
    /// </summary>
    private static ControlTemplate CircularButtonTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "Frame";
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(60));
        border.SetValue(Border.BackgroundProperty, Application.Current.FindResource("FourControlBackground"));
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(30, 42, 52)));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.ContentSourceProperty, "Content");
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Application.Current.FindResource("FourControlHover"), "Frame"));
        template.Triggers.Add(hover);
        // Added after the hover trigger, so while both conditions hold the pressed colour wins,
        // because later triggers take precedence.
        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(12, 17, 23)), "Frame"));
        template.Triggers.Add(pressed);
        return template;
    }

    public void Dispose()
    {
        // A second call does nothing. Once _disposed is set, DataAvailable drops any buffers that
        // arrive late.
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        ResetInput();
        _pcm.Dispose();
    }
}

/// <summary>
/// Draws a grey 8-pixel track circle with a green clockwise arc from the top that covers the
/// Progress fraction of the circle.
/// </summary>
internal sealed class VoiceProgressRing : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes every Progress change trigger OnRender again.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(nameof(Progress), typeof(double), typeof(VoiceProgressRing), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // Insetting by 5 keeps the 8-pixel stroke, which extends 4 pixels to each side of the
        // path, inside the bounds; Math.Max avoids a negative radius at tiny sizes.
        var radius = Math.Max(0, Math.Min(ActualWidth, ActualHeight) / 2 - 5);
        dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromRgb(33, 33, 33)), 8), center, radius, radius);
        var value = Math.Clamp(Progress, 0, 1);
        if (value <= 0) return;
        // Near-full values are drawn as a whole ellipse, because an arc whose start and end points
        // coincide draws nothing.
        if (value >= .999)
        {
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromRgb(90, 175, 106)), 8), center, radius, radius);
            return;
        }
        var start = new Point(center.X, center.Y - radius);
        // Subtracting pi/2 moves zero to 12 o'clock; a progress of 0.25 gives angle 0, which is 3
        // o'clock.
        var angle = value * Math.PI * 2 - Math.PI / 2;
        var end = new Point(center.X + Math.Cos(angle) * radius, center.Y + Math.Sin(angle) * radius);
        var figure = new PathFigure { StartPoint = start, IsClosed = false };
        // The large-arc flag past one half makes the arc take the long way round; 0.75 ends at 9
        // o'clock after passing 3 and 6 o'clock.
        figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, value > .5, SweepDirection.Clockwise, true));
        var geometry = new PathGeometry([figure]);
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(90, 175, 106)), 8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, geometry);
    }
}

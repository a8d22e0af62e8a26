/*
 * Displays a banner image that covers the control and can be panned and zoomed. The image sits on
 * a clipping canvas, scaled to fill both axes, then multiplied by Zoom. The overflow beyond the
 * control's edges is offset by PositionX and PositionY, which are fractions from 0 to 1. Changes
 * to the source go through ApplySource, and changes to position or zoom go through Reposition.
 * Reposition also reruns on resize and after the media finishes loading, and it records the
 * overflow amounts that the drag handlers use. In editing mode, a left-button drag turns pixel
 * movement into new position fractions, and a rule-of-thirds overlay is shown.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace FenvaTra;

public sealed class BannerMediaView : Grid
{
    public static readonly DependencyProperty SourceUrlProperty = DependencyProperty.Register(
        nameof(SourceUrl), typeof(string), typeof(BannerMediaView), new PropertyMetadata(string.Empty, (o, _) => ((BannerMediaView)o).ApplySource()));

    public static readonly DependencyProperty AllowLocalPreviewProperty = DependencyProperty.Register(
        nameof(AllowLocalPreview), typeof(bool), typeof(BannerMediaView),
        new PropertyMetadata(false, (o, _) => ((BannerMediaView)o).ApplySource()));

    /// <summary>
    /// A position of 0 aligns the left or top edge of the image, 1 aligns the right or bottom edge,
    /// and the default 0.5 centers the image in its overflow.
    /// </summary>
    public static readonly DependencyProperty PositionXProperty = DependencyProperty.Register(
        nameof(PositionX), typeof(double), typeof(BannerMediaView), new PropertyMetadata(0.5, (o, _) => ((BannerMediaView)o).Reposition()));

    public static readonly DependencyProperty PositionYProperty = DependencyProperty.Register(
        nameof(PositionY), typeof(double), typeof(BannerMediaView), new PropertyMetadata(0.5, (o, _) => ((BannerMediaView)o).Reposition()));

    public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
        nameof(Zoom), typeof(double), typeof(BannerMediaView), new PropertyMetadata(1.0, (o, _) => ((BannerMediaView)o).Reposition()));

    /// <summary>
    /// The change callback forwards the new value straight to the media element; the constructor
    /// copies the default 384 once.
    /// </summary>
    public static readonly DependencyProperty DecodePixelWidthProperty = DependencyProperty.Register(
        nameof(DecodePixelWidth), typeof(int), typeof(BannerMediaView), new PropertyMetadata(384, (o, e) => ((BannerMediaView)o)._media.DecodePixelWidth = (int)e.NewValue));

    private readonly Canvas _canvas = new() { ClipToBounds = true };
    private readonly AnimatedMedia _media = new() { Stretch = Stretch.Fill, MinWidth = 0, MinHeight = 0 };
    private readonly Canvas _guides = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    private Point _dragStart;
    private double _startX;
    private double _startY;
    /// <summary>
    /// These hold how many device-independent pixels the scaled image extends past the control on
    /// each axis. Reposition sets them, and they are 0 when an axis fits exactly.
    /// </summary>
    private double _overflowX;
    private double _overflowY;
    private bool _editing;

    public string SourceUrl
    {
        get => (string)GetValue(SourceUrlProperty);
        set => SetValue(SourceUrlProperty, value);
    }

    public bool AllowLocalPreview
    {
        get => (bool)GetValue(AllowLocalPreviewProperty);
        set => SetValue(AllowLocalPreviewProperty, value);
    }

    public double PositionX
    {
        get => (double)GetValue(PositionXProperty);
        // Bindings and SetValue skip this clamp, which is why Reposition clamps again before using
        // the value.
        set => SetValue(PositionXProperty, Math.Clamp(value, 0, 1));
    }

    public double PositionY
    {
        get => (double)GetValue(PositionYProperty);
        set => SetValue(PositionYProperty, Math.Clamp(value, 0, 1));
    }

    public double Zoom
    {
        get => (double)GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, Math.Clamp(value, 1, 3));
    }

    /// <summary>
    /// Returns banner_zoom clamped to the range 1 to 3, for example 5 becomes 3 and 0.4 becomes 1.
    /// It falls back to 1 when the profile is not an object or the value is missing, non-numeric or
    /// not finite.
    /// </summary>
    public static double ReadZoom(JsonElement profile)
    {
        return profile.ValueKind == JsonValueKind.Object && profile.TryGetProperty("banner_zoom", out var z) &&
            z.TryGetDouble(out var zoom) && double.IsFinite(zoom)
            ? Math.Clamp(zoom, 1, 3)
            : 1;
    }

    public int DecodePixelWidth
    {
        get => (int)GetValue(DecodePixelWidthProperty);
        set => SetValue(DecodePixelWidthProperty, value);
    }

    public bool IsEditing
    {
        get => _editing;
        set
        {
            // Turning editing off does not release a mouse capture that is already held; the move
            // handler simply stops panning.
            _editing = value;
            _guides.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            Cursor = value ? Cursors.SizeAll : null;
        }
    }

    public BannerMediaView()
    {
        ClipToBounds = true;
        // Property-changed callbacks do not fire for default values, so the default decode width
        // is pushed manually here.
        _media.DecodePixelWidth = DecodePixelWidth;
        _canvas.Children.Add(_media);
        Children.Add(_canvas);
        Children.Add(_guides);
        SizeChanged += (_, _) =>
        {
            Reposition();
            DrawGuides();
        };
        _media.LoadCompleted += _ => Dispatcher.BeginInvoke(Reposition);
        MouseLeftButtonDown += (_, e) =>
        {
            if (!IsEditing) return;
            // The start point and start fractions are saved so that each move is computed from the
            // drag origin, not added up step by step.
            _dragStart = e.GetPosition(this);
            _startX = PositionX;
            _startY = PositionY;
            CaptureMouse();
            e.Handled = true;
        };
        MouseMove += (_, e) =>
        {
            if (!IsEditing || !IsMouseCaptured) return;
            var p = e.GetPosition(this);
            // Dividing by the overflow maps a drag across the whole overflow onto the full range
            // from 0 to 1. Subtracting the delta makes the image follow the pointer. For example,
            // with an overflow of 200 and a drag of +50 from 0.5, the new value is 0.25 and Left
            // moves from -100 to -50. An axis with no overflow is skipped.
            if (_overflowX > 0) PositionX = _startX - ((p.X - _dragStart.X) / _overflowX);
            if (_overflowY > 0) PositionY = _startY - ((p.Y - _dragStart.Y) / _overflowY);
            e.Handled = true;
        };
        MouseLeftButtonUp += (_, e) =>
        {
            if (!IsMouseCaptured) return;
            ReleaseMouseCapture();
            e.Handled = true;
        };
        LostMouseCapture += (_, _) => { };
    }

    private void ApplySource()
    {
        var source = ProfileAssetUrl.Normalize(SourceUrl);
        // When Normalize rejects the value and local preview is allowed, an absolute file URI is
        // used instead; otherwise the media receives null.
        if (source is null && AllowLocalPreview && Uri.TryCreate(SourceUrl, UriKind.Absolute, out var file) && file.IsFile)
            source = file.AbsoluteUri;
        _media.SourceUrl = source;
    }

    private void Reposition()
    {
        // Nothing happens until the control has a size and the media holds a BitmapSource with
        // nonzero pixel dimensions. Any other kind of source is left as it is.
        if (ActualWidth <= 0 || ActualHeight <= 0 || _media.Source is not BitmapSource image || image.PixelWidth <= 0 || image.PixelHeight <= 0) return;
        // The larger of the two ratios makes the image cover both axes. For example, a 300x100
        // control with a 600x400 image gives max(0.5, 0.25) = 0.5, so the image is 300x200 with a
        // vertical overflow of 100, and PositionY 0.5 gives Top = -50.
        var scale = Math.Max(ActualWidth / image.PixelWidth, ActualHeight / image.PixelHeight) * Math.Clamp(Zoom, 1, 3);
        var width = image.PixelWidth * scale;
        var height = image.PixelHeight * scale;
        _overflowX = Math.Max(0, width - ActualWidth);
        _overflowY = Math.Max(0, height - ActualHeight);
        _media.Width = width;
        _media.Height = height;
        Canvas.SetLeft(_media, -_overflowX * Math.Clamp(PositionX, 0, 1));
        Canvas.SetTop(_media, -_overflowY * Math.Clamp(PositionY, 0, 1));
    }

    /// <summary>
    /// Rebuilds the two vertical and two horizontal thirds lines at the current size. Only
    /// SizeChanged calls this, so the guides follow resizes.
    /// </summary>
    private void DrawGuides()
    {
        _guides.Children.Clear();
        _guides.Width = ActualWidth;
        _guides.Height = ActualHeight;
        var stroke = new SolidColorBrush(Color.FromArgb(140, 255, 255, 255));
        stroke.Freeze();
        for (var i = 1; i <= 2; i++)
        {
            _guides.Children.Add(new Line { X1 = ActualWidth * i / 3, X2 = ActualWidth * i / 3, Y1 = 0, Y2 = ActualHeight, Stroke = stroke, StrokeThickness = 1 });
            _guides.Children.Add(new Line { X1 = 0, X2 = ActualWidth, Y1 = ActualHeight * i / 3, Y2 = ActualHeight * i / 3, Stroke = stroke, StrokeThickness = 1 });
        }
    }
}

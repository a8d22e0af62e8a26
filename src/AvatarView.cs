/*
 * Draws a round or square avatar by stacking a spinner, a fallback pilot portrait, the custom
 * image and a streaming ring. Any dependency property change, any StreamingPresence change and an
 * AvatarProfileState change for this identity call Update. Update recomputes sizes, clips and the
 * ring, and picks the visible layer. The custom image's LoadCompleted settles whether the image or
 * the fallback shows. Clicking an avatar whose identity or stream address resolves to a streaming
 * link opens it after confirmation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenvaTra;

public sealed class AvatarView : Grid
{
    /// <summary>
    /// Every property shares the Changed callback, so any change redraws through Update.
    /// </summary>
    public static readonly DependencyProperty StreamUrlProperty =
        DependencyProperty.Register(nameof(StreamUrl), typeof(string), typeof(AvatarView),
            new PropertyMetadata("", Changed));

    public static readonly DependencyProperty IdentityProperty =
        DependencyProperty.Register(nameof(Identity), typeof(string), typeof(AvatarView),
            new PropertyMetadata("", Changed));

    public static readonly DependencyProperty AvatarUrlProperty =
        DependencyProperty.Register(nameof(AvatarUrl), typeof(string), typeof(AvatarView), new PropertyMetadata(null, Changed));

    public static readonly DependencyProperty DiameterProperty =
        DependencyProperty.Register(nameof(Diameter), typeof(double), typeof(AvatarView), new PropertyMetadata(36d, Changed));

    public static readonly DependencyProperty SquareProperty =
        DependencyProperty.Register(nameof(Square), typeof(bool), typeof(AvatarView), new PropertyMetadata(false, Changed));

    public static readonly DependencyProperty FollowProfileUpdatesProperty =
        DependencyProperty.Register(nameof(FollowProfileUpdates), typeof(bool), typeof(AvatarView),
            new PropertyMetadata(true, Changed));

    private readonly Grid _loading = new();
    private readonly Border _loadingBackground = new() { Background = new SolidColorBrush(Color.FromRgb(31, 34, 37)) };
    private readonly Border _fallback = new();
    private readonly AnimatedMedia _custom = new() { Stretch = Stretch.UniformToFill, DecodePixelWidth = 160 };
    private readonly Border _streamRing = new() { BorderThickness = new Thickness(2), IsHitTestVisible = false, };
    /// <summary>
    /// Remembers the portrait path so the fallback brush is rebuilt only when the identity maps to
    /// a different portrait.
    /// </summary>
    private string? _pilotPath;

    public AvatarView()
    {
        IsHitTestVisible = true;
        _loading.Children.Add(_loadingBackground);
        _loading.Children.Add(new LoadingSpinner { Width = 18, Height = 18,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        // Later Grid children draw on top, so the ring overlays the image, which overlays the
        // fallback and spinner.
        Children.Add(_loading);
        Children.Add(_fallback);
        Children.Add(_custom);
        Children.Add(_streamRing);
        Loaded += (_, _) =>
        {
            // Unsubscribing before subscribing keeps repeated Loaded events from stacking
            // duplicate handlers, and removal on Unloaded stops the static events from holding
            // this view.
            StreamingPresence.Changed -= Update;
            StreamingPresence.Changed += Update;
            AvatarProfileState.Changed -= ProfileAvatarChanged;
            AvatarProfileState.Changed += ProfileAvatarChanged;
            Update();
        };
        Unloaded += (_, _) =>
        {
            StreamingPresence.Changed -= Update;
            AvatarProfileState.Changed -= ProfileAvatarChanged;
        };
        MouseLeftButtonUp += (_, e) =>
        {
            var link = StreamingPresence.Resolve(Identity ?? "", StreamUrl);
            // The click is marked handled only when a usable link exists; otherwise it continues
            // to parent elements.
            if (StreamingLink.Normalize(link).Length == 0)
                return;
            e.Handled = true;
            ExternalLinkService.ConfirmAndOpen(Window.GetWindow(this), link);
        };
        _custom.LoadCompleted += success =>
        {
            // A load result arriving after the source was cleared is ignored; on failure the image
            // goes transparent and the fallback shows.
            if (_custom.SourceUrl is null)
                return;
            _loading.Visibility = Visibility.Collapsed;
            _fallback.Visibility = success ? Visibility.Collapsed : Visibility.Visible;
            _custom.Opacity = success ? 1 : 0;
        };
        Update();
    }

    public string StreamUrl { get => (string)GetValue(StreamUrlProperty); set => SetValue(StreamUrlProperty, value); }
    public string Identity { get => (string)GetValue(IdentityProperty); set => SetValue(IdentityProperty, value); }
    public string? AvatarUrl { get => (string?)GetValue(AvatarUrlProperty); set => SetValue(AvatarUrlProperty, value); }
    public double Diameter { get => (double)GetValue(DiameterProperty); set => SetValue(DiameterProperty, value); }
    public bool Square { get => (bool)GetValue(SquareProperty); set => SetValue(SquareProperty, value); }

    public bool FollowProfileUpdates
    {
        get => (bool)GetValue(FollowProfileUpdatesProperty);
        set => SetValue(FollowProfileUpdatesProperty, value);
    }

    private static void Changed(DependencyObject owner, DependencyPropertyChangedEventArgs _) => ((AvatarView)owner).Update();

    private void ProfileAvatarChanged(string identity)
    {
        if (identity.Equals(Identity, StringComparison.OrdinalIgnoreCase))
            Update();
    }

    private void Update()
    {
        // Clamped to at least 1, so zero or negative diameters still give a visible control.
        var wholeDiameter = Math.Max(1, Diameter);
        Width = wholeDiameter;
        Height = wholeDiameter;
        var clip = new CornerRadius(Square ? 0 : wholeDiameter / 2);
        _loadingBackground.CornerRadius = clip;
        _fallback.CornerRadius = clip;
        _streamRing.CornerRadius = clip;
        var live = StreamingPresence.Resolve(Identity ?? "", StreamUrl);
        var ring = StreamingLink.Ring(live);
        ToolTip = ring is null ? null : "Live Streaming · click to watch" + "\n" + live;
        _streamRing.BorderBrush = ring;
        _streamRing.Visibility = ring is null ? Visibility.Collapsed : Visibility.Visible;
        _streamRing.Width = _streamRing.Height = wholeDiameter;
        // On a round avatar with a ring, content shrinks by 8: a Diameter of 36 gives 28, leaving
        // 4 per side for the ring's 2-unit border and a gap. Square avatars keep full size.
        var diameter = ring is null || Square
            ? wholeDiameter
            : Math.Max(1, wholeDiameter - 8);
        _loading.Width = _loading.Height = diameter;
        _fallback.Width = _fallback.Height = diameter;
        _custom.Width = _custom.Height = diameter;
        _custom.Clip = Square ? new RectangleGeometry(new Rect(0, 0, diameter, diameter))
            : new EllipseGeometry(new Point(diameter / 2, diameter / 2), diameter / 2, diameter / 2);
        var pilot = PilotPortraits.For(Identity ?? "");
        if (_pilotPath != pilot)
        {
            _pilotPath = pilot;
            var image = new BitmapImage(new Uri(pilot, UriKind.Absolute));
            image.Freeze();
            var brush = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            brush.Freeze();
            _fallback.Background = brush;
        }
        // With FollowProfileUpdates off, only the bound AvatarUrl is used.
        var avatarUrl = FollowProfileUpdates ? AvatarProfileState.Resolve(Identity, AvatarUrl) : AvatarUrl;
        // With no address, an image already loaded keeps showing; otherwise the spinner shows and
        // the source is cleared.
        if (avatarUrl is null)
        {
            if (!string.IsNullOrWhiteSpace(_custom.SourceUrl) && _custom.Source is not null)
            {
                _loading.Visibility = Visibility.Collapsed;
                _fallback.Visibility = Visibility.Collapsed;
                _custom.Visibility = Visibility.Visible;
                return;
            }
            _loading.Visibility = Visibility.Visible;
            _fallback.Visibility = Visibility.Collapsed;
            _custom.Visibility = Visibility.Collapsed;
            _custom.SourceUrl = null;
            return;
        }
        // An empty string from a profile removal is not null, so it reaches here; when Normalize
        // returns null, the fallback portrait is shown.
        var avatar = ProfileAssetUrl.Normalize(avatarUrl);
        var custom = avatar is not null;
        if (!string.Equals(_custom.SourceUrl, avatar, StringComparison.Ordinal))
        {
            _custom.Opacity = 1;
            _custom.SourceUrl = avatar;
            // Source is read after the new address is assigned; if it is still set, the spinner
            // stays hidden.
            var hasCurrent = custom && _custom.Source is not null;
            _loading.Visibility = custom && !hasCurrent ? Visibility.Visible : Visibility.Collapsed;
            _fallback.Visibility = custom ? Visibility.Collapsed : Visibility.Visible;
        }
        else if (custom && _custom.Source is not null)
        {
            _fallback.Visibility = Visibility.Collapsed;
            _loading.Visibility = Visibility.Collapsed;
            _custom.Opacity = 1;
        }
        _custom.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        // Without a custom image the fallback is forced visible, overriding anything set above.
        if (!custom)
        {
            _fallback.Visibility = Visibility.Visible;
            _loading.Visibility = Visibility.Collapsed;
        }
    }
}

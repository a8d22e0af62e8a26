/*
 * Builds a resizable profile editor window in code. It previews the avatar and banner and exposes
 * the edited values through read-only properties that the caller reads after the dialog returns
 * true. Choosing a file only checks it and shows a local preview; uploading happens on Save
 * through the optional ApiClient, one file after the other, storing the returned URLs in
 * UploadedAvatarUrl and UploadedBannerUrl. Without an ApiClient, Save closes without uploading and
 * the chosen paths remain in SelectedAvatarPath and SelectedBannerPath. While uploading, both
 * buttons are disabled and the Closing handler refuses to close the window.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace FenvaTra;

public sealed class ProfileEditorDialog : Window
{
    /// <summary>
    /// The public properties below read these controls on every access, so they reflect whatever
    /// the controls hold when the caller reads them.
    /// </summary>
    private readonly TextBox _name, _away, _birthday, _country, _bio, _stream;
    private readonly ComboBox _status;
    private readonly TextBlock _uploadStatus;
    private readonly LoadingSpinner _uploadSpinner;
    private readonly AnimatedMedia _avatarPreview;
    private readonly BannerMediaView _bannerPreview;
    private readonly CheckBox _sidebarBannerConsent;
    /// <summary>
    /// IsChecked is a nullable bool, so only an explicit true counts as consent.
    /// </summary>
    public bool ShowMyBannerInSidebar => _sidebarBannerConsent.IsChecked == true;
    /// <summary>
    /// Save treats an empty normalized result as having no usable link when the status is "Live
    /// Streaming".
    /// </summary>
    public string StreamUrl => StreamingLink.Normalize(_stream.Text);
    public string Username => _name.Text.Trim();
    /// <summary>
    /// Setting SelectedItem to a value not among the five items leaves the selection null. In that
    /// case this property reports "Online".
    /// </summary>
    public string PresenceStatus => _status.SelectedItem?.ToString() ?? "Online";
    public string AwayMessage => _away.Text.Trim();
    public string Birthday => _birthday.Text.Trim();
    public string Country => _country.Text.Trim();
    public string Bio => _bio.Text.Trim();
    public double BannerPositionX => _bannerPreview.PositionX;
    public double BannerPositionY => _bannerPreview.PositionY;
    public double BannerZoom => _bannerPreview.Zoom;
    /// <summary>
    /// Both paths are set only by ChooseImage after the file passes its checks. Null means that
    /// media was not changed.
    /// </summary>
    public string? SelectedAvatarPath { get; private set; }
    public string? SelectedBannerPath { get; private set; }
    /// <summary>
    /// Set only after the matching upload returns. If the avatar upload succeeds and the banner
    /// upload fails, the avatar URL stays set while the dialog remains open.
    /// </summary>
    public string? UploadedAvatarUrl { get; private set; }
    public string? UploadedBannerUrl { get; private set; }
    /// <summary>
    /// The cancellation token is passed unchanged to both upload calls. A cancelled upload lands in
    /// the same catch as any other upload failure.
    /// </summary>
    public ProfileEditorDialog(LauncherSettings settings, ApiClient? api = null, CancellationToken cancellationToken = default)
    {
        Title = "Edit Profile"; Width = 650; Height = 720; MinWidth = 560; MinHeight = 600; ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowTheme.ApplyDarkCaption(this);
        // FindResource throws when a key is missing, so these theme resources must exist in the
        // application's resources before this dialog is built.
        Background = (Brush)Application.Current.FindResource("WindowBrush"); Foreground = (Brush)Application.Current.FindResource("PrimaryTextBrush"); FontFamily = (FontFamily)Application.Current.FindResource("ComposerFont");
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        var root = new DockPanel { Margin = new Thickness(20) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        var ok = new Button { Content = "Save", Width = 86, IsDefault = true };
        var cancel = new Button { Content = "Cancel", Width = 86, Margin = new Thickness(7, 0, 0, 0), IsCancel = true };
        // Profile media upload is asynchronous. Do not leave the
        // dialog closeable while work is in progress.
        Closing += (_, e) => { if (!cancel.IsEnabled && DialogResult != true) e.Cancel = true; };
        ok.Click += async (_, _) =>
        {
            // Checks run in order: stream link, name, birthday. Each failure shows a warning and
            // returns, leaving the dialog open with the entered values.
            if (PresenceStatus == "Live Streaming" && StreamUrl.Length == 0)
            {
                AppDialog.Show(this, "Enter a valid HTTPS YouTube or Twitch stream link.", "Profile", MessageBoxButton.OK, MessageBoxImage.Warning); return;
            }
            // The name is trimmed, so a name of only spaces has length 0 and is rejected.
            if (Username.Length is < 1 or > 30)
            {
                AppDialog.Show(this, "Player name must be 1–30 characters.", "Profile", MessageBoxButton.OK, MessageBoxImage.Warning); return;
            }
            // The format must match exactly, so a single-digit month or day fails. The parsed date
            // is compared with today's local date, so a future date is refused.
            if (Birthday.Length > 0 && (!DateOnly.TryParseExact(Birthday, "yyyy-MM-dd", out var value) || value > DateOnly.FromDateTime(DateTime.Today)))
            {
                AppDialog.Show(this, "Enter the birthday as YYYY-MM-DD. It cannot be in the future.", "Profile", MessageBoxButton.OK, MessageBoxImage.Warning); return;
            }
            // Uploads run only when at least one file was chosen and an ApiClient was supplied.
            if ((SelectedAvatarPath != null || SelectedBannerPath != null) && api != null)
            {
                // Disabling Cancel also arms the Closing handler, blocking the caption close
                // button and Escape until the upload ends.
                ok.IsEnabled = false; cancel.IsEnabled = false; _uploadSpinner.Visibility = Visibility.Visible;
                try
                {
                    // Upload a changed picture and banner as one operation
                    // from the user's point of view.
                    var avatarPath = SelectedAvatarPath;
                    var bannerPath = SelectedBannerPath;
                    if (avatarPath != null)
                    {
                        _uploadStatus.Text = "Uploading profile picture…";
                        // The avatar uploads before the banner. A failure in either jumps to the
                        // catch, so the banner is never attempted after a failed avatar upload.
                        UploadedAvatarUrl = await api.UploadProfilePictureAsync(avatarPath, cancellationToken);
                    }
                    if (bannerPath != null)
                    {
                        _uploadStatus.Text = "Uploading profile banner…";
                        UploadedBannerUrl = await api.UploadProfileBannerAsync(bannerPath, cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    // The controls are re-enabled only on failure. On success they stay disabled
                    // because the dialog closes right after.
                    ok.IsEnabled = true; cancel.IsEnabled = true; _uploadSpinner.Visibility = Visibility.Collapsed;
                    _uploadStatus.Text = "Upload failed; existing media was preserved.";
                    AppDialog.Show(this, ex.Message, "Profile media", MessageBoxButton.OK, MessageBoxImage.Warning); return;
                }
            }
            // Closes the dialog with a true result, letting the Closing handler pass even while
            // Cancel is still disabled.
            DialogResult = true;
        };
        buttons.Children.Add(ok); buttons.Children.Add(cancel); root.Children.Add(buttons);
        var fields = new StackPanel();
        fields.Children.Add(new TextBlock { Text = "PROFILE MEDIA", FontSize = 11, Foreground = (Brush)Application.Current.FindResource("MutedBrush"), Margin = new Thickness(0,0,0,8) });
        // Leaves room for the avatar overlapping the banner's lower-left corner.
        var mediaPreview = new Grid { Height = 244, Margin = new Thickness(0,0,0,6) };
        // The grid does not clip, so the avatar and buttons layered inside it are not cut at its
        // edges.
        mediaPreview.ClipToBounds = false;
        // The banner border clips its child, so a zoomed or moved banner image stays inside the
        // 190-pixel strip.
        var banner = new Border { Height = 190, VerticalAlignment = System.Windows.VerticalAlignment.Top, Background = (Brush)Application.Current.FindResource("FourControlBackground"), BorderBrush = new SolidColorBrush(Color.FromRgb(30,42,52)), BorderThickness = new Thickness(1), ClipToBounds = true };
        // The preview starts from the saved banner URL, position and zoom. BannerPositionX,
        // BannerPositionY and BannerZoom read it back on save.
        _bannerPreview = new BannerMediaView { AllowLocalPreview = true, SourceUrl = settings.ProfileBannerUrl, DecodePixelWidth = 1024, PositionX = settings.ProfileBannerPositionX, PositionY = settings.ProfileBannerPositionY, Zoom = settings.ProfileBannerZoom };
        banner.Child = _bannerPreview;
        mediaPreview.Children.Add(banner);
        var bannerButton = new Button { Content = "Change banner", HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0,14,14,0), Padding = new Thickness(13,7,13,7) };
        // Z-index 3 keeps the buttons above the avatar frame (2) and the banner, which keeps the
        // default 0.
        Panel.SetZIndex(bannerButton, 3);
        mediaPreview.Children.Add(bannerButton);
        var repositionButton = new Button { Content = "Reposition banner", HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0,54,14,0), Padding = new Thickness(13,7,13,7) };
        repositionButton.Click += (_, _) =>
        {
            // Each click toggles edit mode on the preview, and the button text is updated to
            // match.
            _bannerPreview.IsEditing = !_bannerPreview.IsEditing;
            repositionButton.Content = _bannerPreview.IsEditing ? "Done repositioning" : "Reposition banner";
        };
        Panel.SetZIndex(repositionButton, 3);
        mediaPreview.Children.Add(repositionButton);
        // Zoom lives beside the reposition controls and only applies
        // to the banner preview.
        var bannerZoomPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0,96,14,0) };
        var zoomOut = new Button { Content = "Zoom Out", Style = (Style)Application.Current.FindResource("FourWideButton"), Width = 88, ToolTip = "Zoom banner out" };
        var zoomIn = new Button { Content = "Zoom In", Style = (Style)Application.Current.FindResource("FourWideButton"), Width = 88, Margin = new Thickness(8,0,0,0), ToolTip = "Zoom banner in" };
        // Zoom steps by 0.1 within 1.0 to 3.0. Rounding to two places stops floating-point drift,
        // so repeated steps give exactly 1.1, 1.2 and so on.
        zoomOut.Click += (_, _) => { _bannerPreview.Zoom = Math.Round(Math.Max(1.0, _bannerPreview.Zoom - 0.1), 2); };
        zoomIn.Click += (_, _) => { _bannerPreview.Zoom = Math.Round(Math.Min(3.0, _bannerPreview.Zoom + 0.1), 2); };
        bannerZoomPanel.Children.Add(zoomOut); bannerZoomPanel.Children.Add(zoomIn);
        Panel.SetZIndex(bannerZoomPanel, 3);
        mediaPreview.Children.Add(bannerZoomPanel);
        // A clipped circular avatar. A local file is previewed
        // before it is uploaded.
        var avatarFrame = new Grid { Width = 116, Height = 116, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(22,0,0,0), Background = (Brush)Application.Current.FindResource("WindowBrush"), Clip = new EllipseGeometry(new System.Windows.Point(58,58),58,58) };
        // Added first, so it is drawn underneath _avatarPreview, which is added next in the same
        // frame.
        avatarFrame.Children.Add(new AvatarView { Identity = settings.ClientId, AvatarUrl = "", FollowProfileUpdates = false, Diameter = 116 });
        _avatarPreview = new AnimatedMedia { SourceUrl = ProfileAssetUrl.Normalize(settings.ProfilePictureUrl), DecodePixelWidth = 160, Width = 116, Height = 116, Stretch = System.Windows.Media.Stretch.UniformToFill, Clip = new EllipseGeometry(new System.Windows.Point(58,58),58,58) };
        avatarFrame.Children.Add(_avatarPreview);
        Panel.SetZIndex(avatarFrame, 2);
        mediaPreview.Children.Add(avatarFrame);
        // A left margin of 150 places the button just right of the avatar, which spans 22 to 138
        // pixels from the left.
        var pictureButton = new Button { Content = "Change picture", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(150,0,0,18), Padding = new Thickness(13,7,13,7) };
        Panel.SetZIndex(pictureButton, 3); mediaPreview.Children.Add(pictureButton);
        mediaPreview.Children.Add(new TextBlock { Text = "Picture: any dimensions · 2 MiB static / 4 MiB animated   •   Banner: 1600 × 600 recommended · GIF · 8 MiB", Foreground = (Brush)Application.Current.FindResource("MutedBrush"), FontSize = 10, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(0,0,0,0) });
        fields.Children.Add(mediaPreview);
        void ChooseImage(bool banner)
        {
            // Multiselect is off, so exactly one file is chosen or the method returns with nothing
            // changed.
            var dialog = new OpenFileDialog { Title = banner ? "Choose a profile banner" : "Choose a profile picture", Filter = "Supported pictures|*.png;*.jpg;*.jpeg;*.gif;*.webp", Multiselect = false };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                var info = new FileInfo(dialog.FileName);
                // A banner must be between 1 and 8388608 bytes (8 MiB), so an empty file is also
                // rejected. A new banner resets the position to the centre and the zoom to 1.0,
                // and turns on repositioning so the user can frame it.
                if (banner) { if (info.Length is < 1 or > 8388608L) throw new ApiException("Profile banners must be 8 MiB or smaller."); SelectedBannerPath = dialog.FileName; _bannerPreview.PositionX = 0.5; _bannerPreview.PositionY = 0.5; _bannerPreview.Zoom = 1.0; _bannerPreview.SourceUrl = new Uri(dialog.FileName).AbsoluteUri; _bannerPreview.IsEditing = true; repositionButton.Content = "Done repositioning"; }
                else { ProfileMediaPolicy.Validate(info); SelectedAvatarPath = dialog.FileName; _avatarPreview.SourceUrl = new Uri(dialog.FileName).AbsoluteUri; }
            }
            catch (Exception ex) { AppDialog.Show(this, ex.Message, "Profile media", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        pictureButton.Click += (_, _) => ChooseImage(false);
        bannerButton.Click += (_, _) => ChooseImage(true);
        var uploadStatusRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(2,7,0,12) };
        _uploadSpinner = new LoadingSpinner { Width = 16, Height = 16, Margin = new Thickness(0,0,7,0), Visibility = Visibility.Collapsed };
        _uploadStatus = new TextBlock { Foreground = (Brush)Application.Current.FindResource("MutedBrush"), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        uploadStatusRow.Children.Add(_uploadSpinner); uploadStatusRow.Children.Add(_uploadStatus);
        fields.Children.Add(uploadStatusRow);
        _sidebarBannerConsent = new CheckBox { Content = "Show my profile banner in player lists", IsChecked = settings.ShowMyBannerInSidebar, Margin = new Thickness(2,0,0,12) };
        fields.Children.Add(_sidebarBannerConsent);
        var grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) }); grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Eight auto-height rows are created; the fields below use rows 0 to 6.
        for (int i = 0; i < 8; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddLabel(grid, "Player name", 0); _name = AddTextBox(grid, settings.Username, 0, 30, "Your player name");
        // If the stored status is not one of these five items, no item is selected and
        // PresenceStatus falls back to "Online".
        AddLabel(grid, "Status", 1); _status = new ComboBox { Margin = new Thickness(0,5,0,5), ItemsSource = new[] { "Online", "Away", "Do Not Disturb", "Invisible", "Live Streaming" }, SelectedItem = settings.PresenceStatus }; Grid.SetColumn(_status,1); Grid.SetRow(_status,1); grid.Children.Add(_status);
        AddLabel(grid, "Away message", 2); _away = AddTextBox(grid, settings.AwayMessage, 2, 120, "Optional status message");
        AddLabel(grid, "Birthday", 3); _birthday = AddTextBox(grid, settings.Birthday, 3, 10, "YYYY-MM-DD");
        AddLabel(grid, "Country", 4); _country = AddTextBox(grid, settings.Country, 4, 60, "Country (optional)");
        AddLabel(grid, "Bio", 5); _bio = AddTextBox(grid, settings.Bio, 5, 500, "Tell other players about yourself");
        // The bio accepts Enter for new lines and wraps within a fixed 82-pixel height. Its
        // 500-character limit is set by MaxLength.
        _bio.AcceptsReturn = true; _bio.TextWrapping = System.Windows.TextWrapping.Wrap; _bio.Height = 82; _bio.VerticalContentAlignment = System.Windows.VerticalAlignment.Top;
        var streamLabel = AddLabel(grid, "Stream link", 6); _stream = AddTextBox(grid, settings.StreamUrl, 6, 1000, "YouTube or Twitch URL");
        // The label and box are hidden and shown together. It runs once now to set the initial
        // state and again on each status change.
        void UpdateStreamVisibility() { var visibility = PresenceStatus == "Live Streaming" ? Visibility.Visible : Visibility.Collapsed; _stream.Visibility = streamLabel.Visibility = visibility; }
        _status.SelectionChanged += (_, _) => UpdateStreamVisibility(); UpdateStreamVisibility();
        fields.Children.Add(grid);
        // Disabling horizontal scrolling makes the fields take the viewer's width, so the wrapped
        // bio and the fields size to the window.
        root.Children.Add(new ScrollViewer { Content = fields, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled });
        Content = root;
    }
    /// <summary>
    /// The label gets a trailing colon and stays in column 0. It is returned so the caller can hide
    /// it, as the stream-link row does.
    /// </summary>
    private static TextBlock AddLabel(Grid grid, string text, int row) { var label = new TextBlock { Text = text + ":", VerticalAlignment = System.Windows.VerticalAlignment.Center }; Grid.SetRow(label,row); grid.Children.Add(label); return label; }
    private static TextBox AddTextBox(Grid grid, string text, int row, int max, string placeholder)
    {
        // Each box goes in column 1 of the given row. MaxLength caps typing at the given length,
        // which matches the 30-character name check on save.
        var box = new TextBox { Text = text, MaxLength = max, Margin = new Thickness(0,5,0,5), VerticalContentAlignment = System.Windows.VerticalAlignment.Center }; PlaceholderService.SetText(box, placeholder); Grid.SetColumn(box,1); Grid.SetRow(box,row); grid.Children.Add(box); return box;
    }
}

/*
 * Shows the single attachment waiting to be sent: a thumbnail or music note symbol, the file name,
 * and Retry and remove buttons that only raise events for the host. ShowFile fills the view and
 * loads the preview on a worker thread, SetUploading and SetFailed switch its state during an
 * upload, and Clear hides it again. A revision counter shared by ShowFile and Clear discards
 * previews that finish after the shown file has changed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FenvaTra;

public sealed class PendingAttachmentView : Border
{
    readonly Image _image;
    readonly TextBlock _audioIcon, _name;
    readonly LoadingSpinner _uploadSpinner;
    readonly Button _retry;
    /// <summary>
    /// Incremented by every ShowFile and Clear; a preview is applied only if the counter is
    /// unchanged when it completes.
    /// </summary>
    int _previewRevision;
    public event EventHandler Removed, RetryRequested;

    public PendingAttachmentView()
    {
        Visibility = Visibility.Collapsed;
        Margin = new Thickness(4, 2, 4, 6);
        Padding = new Thickness(6);
        Background = (Brush)Application.Current.FindResource("FourControlBackground");
        // An alpha of 204 out of 255 is about 80% opacity.
        BorderBrush = new SolidColorBrush(Color.FromArgb(204, 30, 42, 52));
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(0);
        var grid = new Grid();
        // Columns: media at auto width, the name filling the remaining space, then Retry and
        // remove at auto width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The image, the audio symbol and the spinner share this one 52-by-52 cell, stacked on top
        // of each other.
        var media = new Grid { Width = 52, Height = 52, Margin = new Thickness(0, 0, 9, 0) };
        _image = new Image { Width = 52, Height = 52, Stretch = Stretch.Uniform };
        _audioIcon = new TextBlock { Text = "♫", FontSize = 28, Foreground = new SolidColorBrush(Color.FromRgb(90, 175, 106)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        _uploadSpinner = new LoadingSpinner { Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        media.Children.Add(_image);
        media.Children.Add(_audioIcon);
        media.Children.Add(_uploadSpinner);
        _name = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        // Hidden until SetFailed shows it; clicking only raises RetryRequested, and the host
        // performs the retry.
        _retry = new Button { Content = "Retry", ToolTip = "Retry this attachment upload", Height = 28, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
        _retry.Click += (_, _) => RetryRequested?.Invoke(this, EventArgs.Empty);
        var remove = new Button { ToolTip = "Remove attachment", Width = 28, Height = 28, Padding = new Thickness(0), Margin = new Thickness(8, 0, 0, 0), Content = new System.Windows.Shapes.Path { Width = 14, Height = 14, Stretch = Stretch.Fill, Fill = Brushes.White, Data = Geometry.Parse("M15.7656,14.6336 C16.0781,14.9461 16.0781,15.4531 15.7656,15.7656 C15.4531,16.0781 14.9461,16.0781 14.6336,15.7656 L8,9.13094 L1.36637,15.7656 C1.0539,16.0781 .5469,16.0781 .234432,15.7656 C-.078,15.4531 -.078,14.9461 .234432,14.6336 L6.86906,8 L.234432,1.36637 C-.078,1.0539 -.078,.5469 .234432,.234432 C.5469,-.078 1.0539,-.078 1.36637,.234432 L8,6.86906 L14.6336,.234432 C14.9461,-.078 15.4531,-.078 15.7656,.234432 C16.0781,.5469 16.0781,1.0539 15.7656,1.36637 L9.13094,8 Z") } };
        // Only raises Removed; the host decides whether to call Clear.
        remove.Click += (_, _) => Removed?.Invoke(this, EventArgs.Empty);
        Grid.SetColumn(_name, 1);
        Grid.SetColumn(_retry, 2);
        Grid.SetColumn(remove, 3);
        grid.Children.Add(media);
        grid.Children.Add(_name);
        grid.Children.Add(_retry);
        grid.Children.Add(remove);
        Child = grid;
    }

    /// <summary>
    /// Resets the view synchronously, then awaits the preview. If ShowFile(a) is followed by
    /// ShowFile(b) before a's preview ends, a's revision 1 no longer equals 2 and its thumbnail is
    /// dropped. IsAudio throws for unsupported extensions, so the path should already pass
    /// Validate.
    /// </summary>
    public async void ShowFile(string path)
    {
        var revision = ++_previewRevision;
        var audio = ChatAttachment.IsAudio(path);
        _image.Source = null;
        _image.Visibility = audio ? Visibility.Collapsed : Visibility.Visible;
        _audioIcon.Visibility = audio ? Visibility.Visible : Visibility.Collapsed;
        // Keeps the bare name so SetUploading can restore it after the "Uploading …" text.
        _fileName = System.IO.Path.GetFileName(path);
        _name.Text = _fileName;
        ToolTip = _fileName;
        _retry.Visibility = Visibility.Collapsed;
        Visibility = Visibility.Visible;
        // Audio gets no preview; a failed image preview leaves the image empty and puts the reason
        // in the tooltip.
        if (!audio) try
        {
            var image = await Task.Run(() => ChatAttachment.Preview(path));
            if (revision == _previewRevision) _image.Source = image;
        }
        catch (Exception failure) { if (revision == _previewRevision) ToolTip = "Preview unavailable: " + failure.Message; }
    }

    string _fileName = "";

    /// <summary>
    /// Dims the media to 35% opacity under the spinner. When uploading ends, the plain name is
    /// restored only if Retry is hidden, so a message set by SetFailed stays visible; starting an
    /// upload hides Retry again.
    /// </summary>
    public void SetUploading(bool uploading)
    {
        _uploadSpinner.Visibility = uploading ? Visibility.Visible : Visibility.Collapsed;
        _image.Opacity = uploading ? .35 : 1;
        _audioIcon.Opacity = uploading ? .35 : 1;
        if (uploading) { _name.Text = "Uploading " + _fileName + "…"; _retry.Visibility = Visibility.Collapsed; }
        else if (_retry.Visibility != Visibility.Visible) _name.Text = _fileName;
    }

    /// <summary>
    /// Leaves the spinner as it is; the failure text replaces the file name until the next upload
    /// or ShowFile.
    /// </summary>
    public void SetFailed(string reason) { _retry.Visibility = Visibility.Visible; _name.Text = "Upload failed: " + reason; ToolTip = reason; }

    public void Clear()
    {
        // Bumping the revision makes any preview still loading for the cleared file be discarded.
        _previewRevision++;
        _uploadSpinner.Visibility = Visibility.Collapsed;
        _retry.Visibility = Visibility.Collapsed;
        _image.Source = null;
        _name.Text = "";
        _fileName = "";
        ToolTip = null;
        Visibility = Visibility.Collapsed;
    }
}

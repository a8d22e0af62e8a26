/*
 * Replaces MessageBox with a dark dialog built entirely in code. Show creates a DarkMessageWindow,
 * attaches it to the owner only when that owner is loaded, shows it modally, and returns the
 * Result that the clicked button stored. Brushes and the font are looked up in application
 * resources, with hardcoded fallbacks, so the dialog still renders when those resources or
 * Application.Current are missing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FenvaTra;

public static class AppDialog
{
    public static MessageBoxResult Show(string message, string caption,
        MessageBoxButton buttons, MessageBoxImage image = MessageBoxImage.None)
        => Show(null, message, caption, buttons, image);

    public static MessageBoxResult Show(Window? owner, string message, string caption,
        MessageBoxButton buttons, MessageBoxImage image = MessageBoxImage.None)
    {
        var dialog = new DarkMessageWindow(message, caption, buttons, image);
        // WPF throws if Owner is set to a window that has never been shown, so an owner that is
        // not loaded is ignored and the dialog centers on the screen instead.
        if (owner is not null && owner.IsLoaded) dialog.Owner = owner;
        dialog.WindowStartupLocation = dialog.Owner is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;
        dialog.ShowDialog();
        return dialog.Result;
    }

    private sealed class DarkMessageWindow : Window
    {
        /// <summary>
        /// Cancel is the default result, so closing through the title bar returns Cancel even for
        /// an OK-only dialog.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

        public DarkMessageWindow(string message, string caption,
            MessageBoxButton buttons, MessageBoxImage image)
        {
            Title = caption;
            Width = 440;
            MinHeight = 170;
            MaxHeight = 620;
            // The width is fixed at 440 and the height follows the wrapped text, kept between 170
            // and 620.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = ResourceBrush("WindowBrush", Color.FromRgb(10, 9, 9));
            Foreground = ResourceBrush("PrimaryTextBrush", Color.FromRgb(245, 245, 245));
            FontFamily = Application.Current?.TryFindResource("ComposerFont") as FontFamily ?? new("Segoe UI");
            WindowTheme.ApplyDarkCaption(this);

            var root = new Grid { Margin = new Thickness(22, 20, 22, 18) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            root.ColumnDefinitions.Add(new ColumnDefinition());

            // Maps the image to a color: red for Error, amber for Warning, blue for Question, and
            // green for everything else, including Information and None.
            var iconColor = image switch
            {
                MessageBoxImage.Error => Color.FromRgb(228, 59, 36),
                MessageBoxImage.Warning => Color.FromRgb(232, 197, 60),
                MessageBoxImage.Question => Color.FromRgb(59, 130, 160),
                _ => Color.FromRgb(90, 175, 106)
            };
            var icon = new Grid
            {
                Width = 28,
                Height = 28,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            icon.Children.Add(new Ellipse { Fill = new SolidColorBrush(iconColor) });
            // The glyph is "i" for Information and "?" for Question; every other image, including
            // None, gets "!".
            icon.Children.Add(new TextBlock
            {
                Text = image == MessageBoxImage.Information ? "i" : image == MessageBoxImage.Question ? "?" : "!",
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            root.Children.Add(icon);

            var text = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                LineHeight = 21,
                MaxWidth = 340
            };
            Grid.SetColumn(text, 1);
            root.Children.Add(text);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 22, 0, 0)
            };
            Grid.SetRow(actions, 1);
            Grid.SetColumnSpan(actions, 2);
            root.Children.Add(actions);

            foreach (var choice in Choices(buttons))
            {
                var button = new Button
                {
                    Content = choice.Text,
                    Width = 88,
                    Margin = new Thickness(actions.Children.Count == 0 ? 0 : 8, 0, 0, 0),
                    IsDefault = choice.Result is MessageBoxResult.OK or MessageBoxResult.Yes,
                    IsCancel = choice.Result is MessageBoxResult.Cancel or MessageBoxResult.No
                };
                button.Click += (_, _) =>
                {
                    Result = choice.Result;
                    // Setting DialogResult closes the modal window and returns control to
                    // ShowDialog, after Result has already been stored.
                    DialogResult = true;
                };
                actions.Children.Add(button);
            }
            Content = root;
        }

        /// <summary>
        /// Any value not listed, including MessageBoxButton.OK, falls back to a single OK button.
        /// </summary>
        private static IEnumerable<(string Text, MessageBoxResult Result)> Choices(MessageBoxButton buttons)
            => buttons switch
            {
                MessageBoxButton.OKCancel => [("OK", MessageBoxResult.OK), ("Cancel", MessageBoxResult.Cancel)],
                MessageBoxButton.YesNo => [("Yes", MessageBoxResult.Yes), ("No", MessageBoxResult.No)],
                MessageBoxButton.YesNoCancel => [("Yes", MessageBoxResult.Yes), ("No", MessageBoxResult.No), ("Cancel", MessageBoxResult.Cancel)],
                _ => [("OK", MessageBoxResult.OK)]
            };

        private static Brush ResourceBrush(string key, Color fallback)
            => Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
    }
}

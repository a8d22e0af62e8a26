/*
 * Shows a blocking dialog built in code from a BannedException, then shuts the application down
 * with exit code 2 once the dialog closes. A static flag set through Interlocked lets only the
 * first caller build and show the window; any later call returns at once and neither shows a
 * dialog nor shuts down. The dialog uses theme resources when it can find them. A link button
 * appears only for each URL that parses as an absolute URI, and a close button is always present.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FenvaTra;

internal static class BanNotice
{
    private static int _shown;

    public static void ShowAndExit(Window? owner, BannedException ban)
    {
        // Exchange stores 1 and returns the previous value, so only the first call ever sees 0.
        // The flag is never reset, so this runs at most once per process.
        if (Interlocked.Exchange(ref _shown, 1) != 0) return;
        // Each theme resource falls back to black, white or Segoe UI when the lookup fails. The
        // owner is used only if it is already loaded; otherwise the dialog has no owner and is
        // centered on the screen.
        var window = new Window
        {
            Title = "Access blocked",
            Width = 470,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = Application.Current.TryFindResource("WindowBrush") as Brush ?? Brushes.Black,
            Foreground = Application.Current.TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.White,
            FontFamily = Application.Current.TryFindResource("ComposerFont") as FontFamily ?? new FontFamily("Segoe UI"),
            WindowStartupLocation = owner is { IsLoaded: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = owner is { IsLoaded: true } ? owner : null
        };
        WindowTheme.ApplyDarkCaption(window);
        var panel = new StackPanel { Margin = new Thickness(26) };
        panel.Children.Add(new TextBlock { Text = "MechCommander Online access has been blocked", FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = ban.Message + "\n\nIf you believe this is a mistake, appeal through Discord or the community forums.", Margin = new Thickness(0, 14, 0, 20), FontSize = 14, LineHeight = 21, TextWrapping = TextWrapping.Wrap });
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // A missing or relative URL just leaves its button out, so the row may hold only the close
        // button.
        if (Uri.TryCreate(ban.DiscordUrl, UriKind.Absolute, out _)) row.Children.Add(LinkButton("Open Discord", ban.DiscordUrl, window));
        if (Uri.TryCreate(ban.ForumUrl, UriKind.Absolute, out _)) row.Children.Add(LinkButton("Open Forums", ban.ForumUrl, window));
        // IsCancel lets Escape close the dialog the same way the button does.
        var close = new Button { Content = "Close launcher", MinWidth = 120, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        close.Click += (_, _) => window.Close();
        row.Children.Add(close);
        panel.Children.Add(row);
        window.Content = panel;
        // ShowDialog blocks until the window closes by any means, including the title bar, so the
        // shutdown below runs however the dialog is dismissed.
        window.ShowDialog();
        Application.Current.Shutdown(2);
    }

    private static Button LinkButton(string label, string url, Window owner)
    {
        var button = new Button { Content = label, MinWidth = 105, Margin = new Thickness(0, 0, 8, 0) };
        // The click handler captures this dialog as owner and passes the URL to
        // ExternalLinkService.ConfirmAndOpen.
        button.Click += (_, _) => ExternalLinkService.ConfirmAndOpen(owner, url);
        return button;
    }
}

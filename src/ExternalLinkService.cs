/*
 * Validates web addresses and opens them in the default browser. Unless settings turn confirmation
 * off, it asks the user first and reports errors in dialogs.
 */
using System.Diagnostics;
using System.Windows;

namespace FenvaTra;

internal static class ExternalLinkService
{
    public const string LinkColor = "#FF4DA3FF";
    /// <summary>
    /// Confirmation stays on until Configure copies the setting.
    /// </summary>
    private static bool _confirm = true;

    public static void Configure(LauncherSettings settings)
    {
        _confirm = settings.ConfirmExternalLinks;
    }

    public static bool TryNormalize(string value, out string normalized)
    {
        normalized = "";
        string candidate = value.Trim();
        if (!candidate.Contains("://", StringComparison.Ordinal))
            candidate = "https://" + candidate;
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
            || uri.Scheme is not "http" and not "https"
            || string.IsNullOrWhiteSpace(uri.Host)
            || !uri.Host.Contains('.'))
            return false;
        normalized = uri.AbsoluteUri;
        return true;
    }

    public static void ConfirmAndOpen(Window owner, string value)
    {
        if (!TryNormalize(value, out var url))
        {
            AppDialog.Show(owner, "That web address is not valid.", "Open external link",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_confirm
            && AppDialog.Show(owner, "Open this address in your browser?\n\n" + url,
                "Open external link", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
            return;
        // Shell execution hands the URL to the system's default handler. A start failure is shown
        // in a dialog rather than thrown.
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppDialog.Show(owner, ex.Message, "Open external link",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

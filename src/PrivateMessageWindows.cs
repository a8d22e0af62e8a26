/*
 * Keeps at most one private message window per client id, compared case-insensitively. It reuses
 * and re-shows an open window and forgets it when it closes.
 */
using System.Collections.Generic;
using System.Windows;

namespace FenvaTra;

internal static class PrivateMessageWindows
{
    private static readonly Dictionary<string, PrivateMessageWindow> OpenWindows =
        new(StringComparer.OrdinalIgnoreCase);

    public static void Open(
        LauncherSettings settings, string clientId, string username, string avatarUrl = "",
        bool activate = true)
    {
        // Ids that are not exactly 32 characters long, and the user's own id, open nothing.
        if (clientId.Length != 32 || clientId.Equals(settings.ClientId, StringComparison.OrdinalIgnoreCase)) return;
        if (!OpenWindows.TryGetValue(clientId, out var window))
        {
            window = new PrivateMessageWindow(settings, clientId, username, avatarUrl);
            OpenWindows[clientId] = window;
            window.Closed += (_, _) => OpenWindows.Remove(clientId);
        }
        window.ShowActivated = activate;
        if (!window.IsVisible) window.Show();
        if (activate)
        {
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        }
        else if (!window.IsActive) TaskbarAttention.Request(window);
    }
}

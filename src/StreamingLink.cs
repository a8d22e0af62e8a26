/*
 * Turns a user-entered link into an absolute https URL and picks a brand-colored brush for its
 * host. Ring runs Normalize again, so it returns a brush only for links that Normalize accepts.
 */
using System.Windows.Media;

namespace FenvaTra;

public static class StreamingLink
{
    private static readonly Brush Youtube = PilotPortraits.FrozenBrush(255, 0, 0);
    private static readonly Brush Twitch = PilotPortraits.FrozenBrush(145, 70, 255);

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var trimmed = value.Trim();
        if (!trimmed.Contains("://", StringComparison.Ordinal))
            trimmed = "https://" + trimmed;
        if (trimmed.Length > 1000 ||
            !Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !uri.IsDefaultPort ||
            uri.UserInfo.Length != 0)
            return "";
        return HostBrush(uri.IdnHost) is null ? "" : uri.AbsoluteUri;
    }

    public static Brush? Ring(string? value)
    {
        // A rejected link normalizes to "", which fails TryCreate and gives null.
        if (!Uri.TryCreate(Normalize(value), UriKind.Absolute, out var uri)) return null;
        return HostBrush(uri.IdnHost);
    }

    /// <summary>
    /// Hosts must match exactly, so "gaming.youtube.com" gets null.
    /// </summary>
    private static Brush? HostBrush(string host) => host.ToLowerInvariant() switch
    {
        "youtube.com" or "www.youtube.com" or "m.youtube.com" or "youtu.be" => Youtube,
        "twitch.tv" or "www.twitch.tv" or "m.twitch.tv" => Twitch,
        _ => null
    };
}

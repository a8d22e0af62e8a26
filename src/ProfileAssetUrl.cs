/*
 * Returns an absolute URL as HTTPS, or null if it is blank, relative, carries user info or a
 * fragment, or uses any other scheme.
 */
namespace FenvaTra;

internal static class ProfileAssetUrl
{
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
            uri.UserInfo.Length > 0 || uri.Fragment.Length > 0) return null;
        if (uri.Scheme == Uri.UriSchemeHttps) return uri.AbsoluteUri;
        // Plain HTTP is upgraded only for this one host on its default port, and Port = -1 drops
        // the port.
        return uri.Scheme == Uri.UriSchemeHttp && uri.IsDefaultPort &&
               uri.Host.Equals("gamecommunity.example", StringComparison.OrdinalIgnoreCase)
            ? new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri.AbsoluteUri
            : null;
    }
}

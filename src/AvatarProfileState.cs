/*
 * Keeps a process-wide, case-insensitive map from 32-character identities to their latest avatar
 * address, filled from profile JSON or direct publishes. Views prefer it over the address a
 * message carries. A local upload pins its address for 30 seconds, so differing server data in
 * that window is dropped. Changed fires with the identity whenever an entry is stored.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace FenvaTra;

internal static class AvatarProfileState
{
    private sealed record Entry(string Url, DateTime LocalPinUntilUtc);
    private static readonly Dictionary<string, Entry> Current =
        new(StringComparer.OrdinalIgnoreCase);

    internal static event Action<string>? Changed;

    /// <summary>
    /// Identities of any length other than 32 bypass the map and get the message's own address.
    /// </summary>
    internal static string? Resolve(string? identity, string? messageAvatarUrl) =>
        identity is { Length: 32 } && Current.TryGetValue(identity, out var entry)
            ? entry.Url : messageAvatarUrl;

    internal static void PublishFromProfile(string identity, JsonElement profile)
    {
        if (profile.ValueKind != JsonValueKind.Object ||
            !profile.TryGetProperty("avatar_url", out var value))
            return;
        // A JSON null is stored as an empty string, while other non-string kinds map to null,
        // which Publish discards.
        Publish(identity, value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null => "",
            _ => null
        });
    }

    internal static void Publish(string identity, string? url, bool localUpload = false)
    {
        if (identity is not { Length: 32 } || url is null)
            return;
        var normalized = url.Trim();
        if (Current.TryGetValue(identity, out var existing))
        {
            // Example: an upload at t pins until t+30 s, so a profile carrying a different address
            // at t+10 s is ignored, but at t+31 s it replaces the entry.
            if (!localUpload && existing.LocalPinUntilUtc > DateTime.UtcNow &&
                !string.Equals(existing.Url, normalized, StringComparison.Ordinal))
                return;
            // An unchanged non-local address stores nothing and fires no event, while a local
            // upload of the same address still renews the pin.
            if (string.Equals(existing.Url, normalized, StringComparison.Ordinal) && !localUpload)
                return;
        }
        Current[identity] = new(normalized,
            localUpload ? DateTime.UtcNow.AddSeconds(30) : DateTime.MinValue);
        Changed?.Invoke(identity);
    }
}

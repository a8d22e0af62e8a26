/*
 * Keeps the current stream link for each client id, rebuilt from each player list. Apply keeps
 * online players whose status is "Live Streaming" and whose link normalizes, and it raises Changed
 * on the first call or when the links differ. Until the first Apply, Resolve returns the fallback;
 * afterwards an absent id yields "".
 */
namespace FenvaTra;

internal static class StreamingPresence
{
    private static Dictionary<string, string> _streams = new(StringComparer.Ordinal);
    private static bool _initialized;
    public static event Action? Changed;

    public static string Resolve(string identity, string? fallback)
        => !_initialized ? fallback ?? "" : _streams.GetValueOrDefault(identity, "");

    public static void Apply(IEnumerable<PlayerItem> players)
    {
        var next = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var player in players)
        {
            if (!player.Online || player.Status != "Live Streaming") continue;
            var value = StreamingLink.Normalize(player.StreamUrl);
            if (value.Length > 0) next[player.ClientId] = value;
        }
        if (_initialized && next.Count == _streams.Count &&
            next.All(pair => _streams.TryGetValue(pair.Key, out var existing) && existing == pair.Value))
            return;
        _initialized = true;
        _streams = next;
        Changed?.Invoke();
    }
}

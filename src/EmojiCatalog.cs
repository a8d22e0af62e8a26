using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace FenvaTra;

/// <summary>Immutable glyph data extracted from the official Unicode emoji-test file.</summary>
internal sealed record EmojiEntry(string Emoji, string Name, string Group, string AssetCode);

/// <summary>
/// Immutable Unicode emoji index, sorted into picker groups. Data is Unicode's own
/// machine-readable emoji-test file; Twemoji supplies only visual artwork later.
/// </summary>
internal static partial class EmojiCatalog
{
    private static readonly Lazy<Task<IReadOnlyList<EmojiEntry>>> EntriesTask =
        new(() => Task.Run(Load));
    private static IReadOnlyDictionary<string, EmojiEntry>? _lookup;

    /// <summary>True once the catalogue — and its identity lookup — has finished loading.</summary>
    public static bool IsReady => Volatile.Read(ref _lookup) is not null;

    public static Task<IReadOnlyList<EmojiEntry>> GetEntriesAsync() => EntriesTask.Value;
    public static Task WarmUpAsync() => EntriesTask.Value;

    /// <summary>Returns the catalogued entry for one visible grapheme, or null when unknown.</summary>
    public static EmojiEntry? Find(string value)
    {
        // Starts loading if needed but does not wait; returns null until the catalogue is ready.
        _ = EntriesTask.Value;
        return Volatile.Read(ref _lookup) is { } lookup && lookup.TryGetValue(value, out var entry) ? entry : null;
    }

    private static IReadOnlyList<EmojiEntry> Load()
    {
        using var reader = new StreamReader(
            (System.Windows.Application.GetResourceStream(new Uri(
                 "pack://application:,,,/FenvaTra;component/Assets/Emoji/emoji-test.txt"))
            ?? throw new InvalidDataException("The Unicode emoji catalog is missing.")).Stream,
            Encoding.UTF8);
        var entries = new List<EmojiEntry>(4000);
        var group = "Smileys & Emotion";
        while (reader.ReadLine() is { } line)
        {
            if (line.StartsWith("# group: ", StringComparison.Ordinal))
            {
                group = line[9..].Trim();
                continue;
            }
            if (group.Equals("Component", StringComparison.OrdinalIgnoreCase) || line.StartsWith('#'))
                continue;
            if (!line.Contains("; fully-qualified", StringComparison.Ordinal)) continue;
            var end = line.IndexOf(';');
            var comment = line.IndexOf('#');
            if (end <= 0 || comment < 0) continue;
            var codes = line[..end].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var glyph = string.Concat(codes.Select(code => char.ConvertFromUtf32(Convert.ToInt32(code, 16))));
            var remainder = line[(comment + 1)..].Trim();
            var match = EmojiVersionRegex().Match(remainder);
            var name = match.Success ? remainder[(match.Index + match.Length)..].Trim() : remainder;
            // ZWJ sequences keep every code point for the asset name; other emoji drop the FE0F selector.
            IEnumerable<string> assetCodes = codes.Any(code => code.Equals("200D", StringComparison.OrdinalIgnoreCase))
                ? codes
                : codes.Where(code => !code.Equals("FE0F", StringComparison.OrdinalIgnoreCase));
            var assetCode = string.Join('-', assetCodes.Select(code => code.ToLowerInvariant()));
            entries.Add(new EmojiEntry(glyph, name, MainGroup(group), assetCode));
        }
        Volatile.Write(ref _lookup, entries
            .GroupBy(item => item.Emoji)
            .ToDictionary(group => group.Key, group => group.First()));
        return entries;
    }

    private static string MainGroup(string group) => group switch
    {
        "Smileys & Emotion" or "People & Body" => "People",
        "Animals & Nature" => "Nature",
        "Food & Drink" => "Food",
        "Activities" => "Activities",
        "Travel & Places" => "Travel",
        "Objects" => "Objects",
        _ => "Symbols & Flags",
    };

    [GeneratedRegex(@"\sE\d+\.\d+\s")]
    private static partial Regex EmojiVersionRegex();
}

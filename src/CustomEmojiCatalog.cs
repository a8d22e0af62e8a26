using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;

namespace FenvaTra;

internal static class CustomEmojiCatalog
{
    public static bool TryParse(string text, int index, out string token, out BitmapImage source)
    {
        token = "";
        source = null!;
        if (index + 9 > text.Length || text[index] != ':') return false;
        var entry = Entries.FirstOrDefault(item => item.Token.Equals(text.Substring(index, 9), StringComparison.OrdinalIgnoreCase));
        if (entry.Token is null) return false;
        token = entry.Token;
        source = Images[entry.Token];
        return true;
    }

    // Returns the image for a registered token, or null when the token is unknown.
    public static BitmapImage GetImage(string token) => Images.TryGetValue(token, out var image) ? image : null!;

    // Bundled pilot portraits, one token per image.
    public static IReadOnlyList<(string Token, string Label, string Source)> Entries { get; } = Enumerable.Range(0, 26)
        .Select(index => (Token: $":pilot{index:00}:", Label: $"Pilot {index + 1}",
            Source: $"pack://application:,,,/Assets/Pilots/PILOT{index:00}.png"))
        .ToList();

    // Each token maps to one shared, frozen image.
    private static readonly IReadOnlyDictionary<string, BitmapImage> Images = Entries
        .ToDictionary(item => item.Token, item => Load(item.Source), StringComparer.OrdinalIgnoreCase);

    // Loads once so repeated rows share the same immutable image instance.
    private static BitmapImage Load(string source)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(source);
        image.DecodePixelWidth = 56;
        image.EndInit();
        image.Freeze();
        return image;
    }

    // Explicit startup warming makes source errors visible before chat use.
    public static void WarmUp() => _ = Images.Count;
}

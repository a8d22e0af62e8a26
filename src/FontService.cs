/*
 * Turns font family names from settings into WPF FontFamily objects. An empty name, or the
 * embedded default face's own name, maps to the copy packed in the application resources.
 */
using System.Windows;
using System.Windows.Media;

namespace FenvaTra;

internal static class FontService
{
    public static FontFamily Resolve(string? family)
    {
        if (string.IsNullOrWhiteSpace(family)
            || family.Equals("PP Neue Montreal", StringComparison.OrdinalIgnoreCase))
            return EmbeddedNeueMontreal;
        return new FontFamily(family);
    }

    private static readonly FontFamily EmbeddedNeueMontreal = new(
        new Uri("pack://application:,,,/"),
        "./Assets/Fonts/#PP Neue Montreal");

    /// <summary>
    /// Tries the embedded condensed face first, then the embedded default face, then a system
    /// symbol font for glyphs both lack.
    /// </summary>
    public static readonly FontFamily SuisseCondensed = new(
        new Uri("pack://application:,,,/"),
        "./Assets/Fonts/#Suisse Int'l Condensed Trial, "
        + "./Assets/Fonts/#PP Neue Montreal, Segoe UI Symbol");
}

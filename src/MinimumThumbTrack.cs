/*
 * Sets the scroll-bar button size resource that Track uses as its minimum thumb length to the
 * track's length, capped at 256, so a 100 px track gets 100 and a 400 px track 256.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FenvaTra;

public sealed class MinimumThumbTrack : Track
{
    protected override Size ArrangeOverride(Size arrangeSize)
    {
        var vertical = Orientation == Orientation.Vertical;
        var length = vertical ? arrangeSize.Height : arrangeSize.Width;
        var buttonLength = Math.Min(256d, Math.Max(0d, length));
        ResourceKey key = vertical
            ? SystemParameters.VerticalScrollBarButtonHeightKey
            : SystemParameters.HorizontalScrollBarButtonWidthKey;
        // Written only when it differs, avoiding a resource change on every arrange pass.
        if (Resources[key] is not double current || current != buttonLength)
            Resources[key] = buttonLength;
        return base.ArrangeOverride(arrangeSize);
    }
}

/*
 * Turns on emoji artwork for a WPF TextBox through the Enabled attached property, which gives each
 * box one private State. On every text change, State splits the text into graphemes and looks each
 * one up in EmojiCatalog. It fetches the artwork for each match through TwemojiCache and keeps a
 * grapheme-to-bitmap map. It also shares that map with a ColorAdorner, which paints an opaque
 * patch and the bitmap over each emoji's character rectangles. State adds the adorner when the box
 * loads and removes it when the box unloads. Plain Backspace or Delete next to a multi-character
 * grapheme removes the whole grapheme.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenvaTra;

/// <summary>
/// Keeps valid skin-toned and family emoji visually intact inside ordinary WPF TextBoxes.
/// This renderer deliberately changes no text: insertion and deletion are handled by the
/// normal TextBox model, while the adorner draws Twemoji over the same advance rectangle.
/// </summary>
internal static class EmojiComposer
{
    /// <summary>
    /// Storing State on the box keeps it alive as long as the box and marks the box as already
    /// wired, which Changed checks.
    /// </summary>
    private static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
        "State",
        typeof(State),
        typeof(EmojiComposer));

    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled",
        typeof(bool),
        typeof(EmojiComposer),
        new PropertyMetadata(false, Changed));

    public static void SetEnabled(DependencyObject target, bool value) => target.SetValue(EnabledProperty, value);
    public static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true on a TextBox that has no State yet does anything, so repeated
        // enabling never adds a second set of handlers.
        if (target is not TextBox box || !(bool)e.NewValue || box.GetValue(StateProperty) is not null)
            return;

        box.SetValue(StateProperty, new State(box));
    }

    private sealed class State
    {
        private readonly TextBox _box;
        /// <summary>
        /// The adorner reads this same dictionary instance when it renders; _pending holds
        /// graphemes whose load is in flight, so each is requested once at a time.
        /// </summary>
        private readonly Dictionary<string, BitmapSource> _images = new(StringComparer.Ordinal);
        private readonly HashSet<string> _pending = new(StringComparer.Ordinal);
        private ColorAdorner? _adorner;
        private ScrollViewer? _contentHost;

        public State(TextBox box)
        {
            _box = box;
            box.Loaded += (_, _) => Attach();
            box.Unloaded += (_, _) => Detach();
            box.TextChanged += (_, _) => Update();
            // A Preview handler registered with handledEventsToo runs before the TextBox's own
            // editing and even when another handler has already marked the key handled.
            box.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(DeleteWholeEmoji), true);
            box.SelectionChanged += (_, _) => _adorner?.InvalidateVisual();
            box.SizeChanged += (_, _) => _adorner?.InvalidateVisual();
            // Loaded does not fire again for a box that is already loaded, so attach now.
            if (box.IsLoaded) Attach();
        }

        private void DeleteWholeEmoji(object sender, KeyEventArgs e)
        {
            if (e.Key is not (Key.Back or Key.Delete)
                || Keyboard.Modifiers != ModifierKeys.None
                || _box.SelectionLength != 0
                || _box.Text.Length == 0)
            {
                return;
            }

            var caret = _box.CaretIndex;
            // Backspace targets the character before the caret and Delete the one at it; for
            // example, caret 5 with Backspace gives index 4.
            var index = e.Key == Key.Back ? caret - 1 : caret;
            if (index < 0 || index >= _box.Text.Length)
                return;

            // For "a" followed by a skin-toned thumbs-up (4 UTF-16 chars), the starts are 0 and 1;
            // index 4 lies in [1, 5), so chars 1 to 4 are selected and removed.
            foreach (var start in StringInfo.ParseCombiningCharacters(_box.Text))
            {
                var grapheme = StringInfo.GetNextTextElement(_box.Text, start);
                if (index < start || index >= start + grapheme.Length)
                    continue;
                // Single-char elements are left to the TextBox's normal deletion.
                if (grapheme.Length <= 1)
                    return;

                _box.Select(start, grapheme.Length);
                _box.SelectedText = "";
                // Marking the key handled stops the default edit, which would remove only one
                // UTF-16 unit and leave a broken sequence.
                e.Handled = true;
                return;
            }
        }

        private void Attach()
        {
            // Before the box is in a visual tree there is no adorner layer, so attaching waits for
            // Loaded.
            if (_adorner is not null || AdornerLayer.GetAdornerLayer(_box) is not { } layer)
                return;

            _adorner = new ColorAdorner(_box, _images);
            layer.Add(_adorner);
            // ApplyTemplate makes sure PART_ContentHost exists before the lookup. Scrolling moves
            // the text without any text change, so the adorner needs its own redraw trigger.
            _box.ApplyTemplate();
            _contentHost = _box.Template.FindName("PART_ContentHost", _box) as ScrollViewer;
            if (_contentHost is not null)
                _contentHost.ScrollChanged += ContentScrolled;
            Update();
        }

        private void Detach()
        {
            if (_contentHost is not null)
                _contentHost.ScrollChanged -= ContentScrolled;
            _contentHost = null;

            if (_adorner is null)
                return;

            // _images and _pending are kept, so a later Attach reuses the bitmaps already loaded.
            AdornerLayer.GetAdornerLayer(_box)?.Remove(_adorner);
            _adorner = null;
        }

        private void ContentScrolled(object sender, ScrollChangedEventArgs e) => _adorner?.InvalidateVisual();

        private async void Update()
        {
            // Redraws at once with the current bitmaps, before the asynchronous scan finishes.
            _adorner?.InvalidateVisual();
            if (_box.Text.Length == 0)
                return;

            // Awaiting the load ensures Find does not return null just because the catalogue is
            // still loading; if loading fails, no artwork is shown.
            try { await EmojiCatalog.GetEntriesAsync(); }
            catch { return; }
            if (_box.Dispatcher.HasShutdownStarted) return; // App closed while the catalogue was loading.

            var text = _box.Text;
            var present = new HashSet<string>(StringComparer.Ordinal);
            for (var position = 0; position < text.Length;)
            {
                var grapheme = StringInfo.GetNextTextElement(text, position);
                position += grapheme.Length;
                if (EmojiCatalog.Find(grapheme) is not { } entry)
                    continue;

                present.Add(grapheme);
                if (!_images.ContainsKey(grapheme) && _pending.Add(grapheme))
                    _ = LoadAsync(grapheme, entry);
            }
            // Drops bitmaps for emoji no longer in the text; ToArray is needed because the
            // dictionary cannot change while its keys are enumerated.
            foreach (var stale in _images.Keys.Where(key => !present.Contains(key)).ToArray())
                _images.Remove(stale);
            _adorner?.InvalidateVisual();
        }

        private async System.Threading.Tasks.Task LoadAsync(string grapheme, EmojiEntry entry)
        {
            var image = await TwemojiCache.GetAsync(entry);
            if (_box.Dispatcher.HasShutdownStarted) return;
            await _box.Dispatcher.InvokeAsync(() =>
            {
                // The grapheme leaves _pending even when no image came back, so a later Update can
                // request it again.
                _pending.Remove(grapheme);
                // The text may have changed during the load, so the bitmap is stored only if the
                // grapheme is still present.
                if (image is not null && _box.Text.Contains(grapheme, StringComparison.Ordinal))
                    _images[grapheme] = image;
                _adorner?.InvalidateVisual();
            });
        }
    }

    private sealed class ColorAdorner : Adorner
    {
        private readonly TextBox box;
        private readonly IReadOnlyDictionary<string, BitmapSource> images;

        public ColorAdorner(TextBox box, IReadOnlyDictionary<string, BitmapSource> images) : base(box)
        {
            this.box = box;
            this.images = images;
            // Not hit-testable, so clicks and caret placement reach the TextBox beneath.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (box.Text.Length == 0) return;

            // Never draw outside the text box itself.
            drawingContext.PushClip(new RectangleGeometry(new Rect(box.RenderSize)));

            for (var position = 0; position < box.Text.Length;)
            {
                var grapheme = StringInfo.GetNextTextElement(box.Text, position);
                var start = position;
                position += grapheme.Length;
                if (!images.TryGetValue(grapheme, out var bitmap)) continue;

                Rect first, last;
                try
                {
                    first = box.GetRectFromCharacterIndex(start);
                    // The trailing edge of the last char gives the right boundary of the whole
                    // grapheme.
                    last = box.GetRectFromCharacterIndex(position - 1, true);
                }
                catch (ArgumentOutOfRangeException)
                {
                    continue; // A second read can happen after the source string changed.
                }
                if (first.IsEmpty || last.IsEmpty) continue;
                // Skip emoji whose line starts outside the visible area of the box.
                if (first.Y < 0 || first.Y >= box.ActualHeight) continue;

                // For example, first.X 10, last.Right 24 and FontSize 16 give an advance of
                // max(14, 16) = 16.
                var advance = Math.Max(last.Right - first.X, box.FontSize);
                var selected = box.SelectionLength > 0
                    && start >= box.SelectionStart
                    && start < box.SelectionStart + box.SelectionLength;
                // The opaque patch hides the glyph the TextBox drew itself; inside a selection the
                // selection brush is used, so the selection stays visible.
                drawingContext.DrawRectangle(
                    selected ? box.SelectionBrush : BackgroundFor(box), null,
                    new Rect(first.X, first.Y, advance, first.Height));

                // Size the image to the line or font size, no wider than the advance, and
                // centre it on the measured character rectangle.
                var size = Math.Min(Math.Max(first.Height, box.FontSize), advance);
                // With line height 20, FontSize 16 and advance 16, size is min(20, 16) = 16, and
                // the image is offset (20 - 16) / 2 = 2 down.
                drawingContext.DrawImage(bitmap, new Rect(
                    first.X + (advance - size) / 2,
                    first.Y + (first.Height - size) / 2,
                    size,
                    size));
            }

            // Pop removes the clip pushed before the loop.
            drawingContext.Pop();
        }

        private static Brush BackgroundFor(DependencyObject element)
        {
            // Walks up the visual parents to the first Control or Border with a visible
            // background. A SolidColorBrush must be fully opaque, while other brush types only
            // need opacity above zero; otherwise the result is black.
            for (DependencyObject? current = element; current is not null; current = VisualTreeHelper.GetParent(current))
            {
                Brush? background = current switch
                {
                    Control control => control.Background,
                    Border border => border.Background,
                    _ => null,
                };
                if (background is not null && background.Opacity > 0
                    && (background is not SolidColorBrush solid || solid.Color.A == byte.MaxValue))
                    return background;
            }

            return Brushes.Black;
        }
    }
}

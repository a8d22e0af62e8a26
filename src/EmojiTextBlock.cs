/*
 * Turns a status or chat string into inline text, hyperlinks and emoji images inside a wrapping
 * TextBlock. Changing any property registered with the Changed callback, or FontSize, runs Render,
 * which clears the inlines and rebuilds them from scratch. Render adds the optional prefix run and
 * then, when an invite room is set, turns that room name into a clickable link that raises a
 * bubbling routed event. Every remaining piece of text goes through RenderSegment, which pulls out
 * URLs as links, and then through RenderEmojiSegment, which draws pilot tokens as shared images
 * and catalog emoji as a fallback glyph that is swapped for an image once it loads. While the
 * Unicode emoji catalog is still loading, a single pending task renders the control again once it
 * is ready.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace FenvaTra;

// Inlines text and shared images for Twemoji Unicode emojis and shared Pilot portraits.
internal sealed partial class EmojiTextBlock : TextBlock
{
    /// <summary>
    /// Holds the main message text. A change runs a full Render.
    /// </summary>
    public static readonly DependencyProperty EmojiTextProperty =
        DependencyProperty.Register(nameof(EmojiText), typeof(string), typeof(EmojiTextBlock),
            new PropertyMetadata("", Changed));

    public static readonly DependencyProperty InviteRoomProperty =
        DependencyProperty.Register(nameof(InviteRoom), typeof(string), typeof(EmojiTextBlock),
            new PropertyMetadata("", Changed));

    /// <summary>
    /// Has no change callback. The invite link's click handler reads it when clicked, so later
    /// changes still reach the event without a re-render.
    /// </summary>
    public static readonly DependencyProperty InviterClientIdProperty =
        DependencyProperty.Register(nameof(InviterClientId), typeof(string), typeof(EmojiTextBlock),
            new PropertyMetadata(""));

    public static readonly DependencyProperty InviteRoomIdProperty =
        DependencyProperty.Register(nameof(InviteRoomId), typeof(string), typeof(EmojiTextBlock),
            new PropertyMetadata(""));

    public static readonly DependencyProperty InviteNoticeIdProperty =
        DependencyProperty.Register(nameof(InviteNoticeId), typeof(string), typeof(EmojiTextBlock),
            new PropertyMetadata(""));

    /// <summary>
    /// When both InviteRoom and InvitePrefix are non-empty, Render builds InvitePrefix, the link
    /// and InviteSuffix, and ignores EmojiText.
    /// </summary>
    public static readonly DependencyProperty InvitePrefixProperty =
        DependencyProperty.Register(nameof(InvitePrefix), typeof(string), typeof(EmojiTextBlock),
            new PropertyMetadata("", Changed));

    public static readonly DependencyProperty InviteSuffixProperty =
        DependencyProperty.Register(nameof(InviteSuffix), typeof(string), typeof(EmojiTextBlock),
            new PropertyMetadata("", Changed));

    public static readonly DependencyProperty PrefixTextProperty =
        DependencyProperty.Register(nameof(PrefixText), typeof(string), typeof(EmojiTextBlock),
            new PropertyMetadata("", Changed));

    public static readonly DependencyProperty PrefixBrushProperty =
        DependencyProperty.Register(nameof(PrefixBrush), typeof(Brush), typeof(EmojiTextBlock),
            new PropertyMetadata(Brushes.White, Changed));

    public static readonly DependencyProperty PrefixFontWeightProperty =
        DependencyProperty.Register(nameof(PrefixFontWeight), typeof(FontWeight), typeof(EmojiTextBlock),
            new PropertyMetadata(FontWeights.Normal, Changed));

    /// <summary>
    /// Bubbles, so an ancestor can handle invite clicks from any row without wiring each control.
    /// </summary>
    public static readonly RoutedEvent RoomInviteRequestedEvent =
        EventManager.RegisterRoutedEvent(nameof(RoomInviteRequested), RoutingStrategy.Bubble,
            typeof(EventHandler<RoomInviteRequestedEventArgs>), typeof(EmojiTextBlock));

    public string EmojiText
    {
        // Turns an explicit null into "", because Render reads Length on these strings directly.
        get => (string)(GetValue(EmojiTextProperty) ?? "");
        set => SetValue(EmojiTextProperty, value);
    }

    public string InviteRoom
    {
        get => (string)(GetValue(InviteRoomProperty) ?? "");
        set => SetValue(InviteRoomProperty, value);
    }

    public string InviterClientId
    {
        get => (string)(GetValue(InviterClientIdProperty) ?? "");
        set => SetValue(InviterClientIdProperty, value);
    }

    public string InviteRoomId
    {
        get => (string)(GetValue(InviteRoomIdProperty) ?? "");
        set => SetValue(InviteRoomIdProperty, value);
    }

    public string InviteNoticeId
    {
        get => (string)(GetValue(InviteNoticeIdProperty) ?? "");
        set => SetValue(InviteNoticeIdProperty, value);
    }

    public string InvitePrefix
    {
        get => (string)(GetValue(InvitePrefixProperty) ?? "");
        set => SetValue(InvitePrefixProperty, value);
    }

    public string InviteSuffix
    {
        get => (string)(GetValue(InviteSuffixProperty) ?? "");
        set => SetValue(InviteSuffixProperty, value);
    }

    public string PrefixText
    {
        get => (string)(GetValue(PrefixTextProperty) ?? "");
        set => SetValue(PrefixTextProperty, value);
    }

    public Brush PrefixBrush
    {
        get => (Brush)GetValue(PrefixBrushProperty);
        set => SetValue(PrefixBrushProperty, value);
    }

    public FontWeight PrefixFontWeight
    {
        get => (FontWeight)GetValue(PrefixFontWeightProperty);
        set => SetValue(PrefixFontWeightProperty, value);
    }

    public event EventHandler<RoomInviteRequestedEventArgs> RoomInviteRequested
    {
        add => AddHandler(RoomInviteRequestedEvent, value);
        remove => RemoveHandler(RoomInviteRequestedEvent, value);
    }

    static EmojiTextBlock()
    {
        // Both emoji image sizes are derived from FontSize, so a font size change has to rebuild
        // the inlines.
        FontSizeProperty.OverrideMetadata(typeof(EmojiTextBlock), new FrameworkPropertyMetadata(12.0, Changed));
    }

    public EmojiTextBlock() => TextWrapping = TextWrapping.Wrap;

    private static void Changed(DependencyObject source, DependencyPropertyChangedEventArgs e) => ((EmojiTextBlock)source).Render();

    private void Render()
    {
        // The first launch catalog can finish while this text is already visible.
        if (!EmojiCatalog.IsReady && !_catalogRefreshPending)
        {
            // Runs without being awaited, and this render goes ahead with whatever the catalog has
            // now. The flag allows only one waiting refresh per control.
            RenderWhenCatalogReadyAsync();
        }

        // Without clearing, each re-render would add its inlines after the old ones and duplicate
        // the text.
        Inlines.Clear();
        if (PrefixText.Length > 0)
        {
            Inlines.Add(new Run(PrefixText) { Foreground = PrefixBrush, FontWeight = PrefixFontWeight });
        }

        var text = EmojiText ?? "";
        if (InviteRoom.Length > 0 && InvitePrefix.Length > 0)
        {
            RenderSegment(InvitePrefix);
            AddInviteLink();
            RenderSegment(InviteSuffix);
            return;
        }

        // System notices put the room in a localized sentence. Empty notices stay inert.
        var start = InviteRoom.Length == 0 ? -1 : text.LastIndexOf(InviteRoom, StringComparison.OrdinalIgnoreCase);
        // LastIndexOf picks the last case-insensitive match. For example, "Join Lobby now" with
        // InviteRoom "lobby" gives start 5, which renders "Join ", a link reading "lobby" in
        // InviteRoom's casing, and then " now".
        if (start >= 0)
        {
            RenderSegment(text[..start]);
            AddInviteLink();
            RenderSegment(text[(start + InviteRoom.Length)..]);
        }
        else
        {
            RenderSegment(text);
        }
    }

    /// <summary>
    /// Set for the duration of RenderWhenCatalogReadyAsync and cleared in its finally block, even
    /// if the await throws.
    /// </summary>
    private bool _catalogRefreshPending;

    // Custom tokens still need this text control after the Unicode catalog arrives.
    private async Task RenderWhenCatalogReadyAsync()
    {
        // Set before the first await, so a Render in the meantime does not start a second wait.
        _catalogRefreshPending = true;
        try
        {
            await EmojiCatalog.GetEntriesAsync();
            // Render has to run on the UI thread, and it is skipped once the dispatcher is
            // shutting down.
            if (!Dispatcher.HasShutdownStarted) await Dispatcher.InvokeAsync(Render);
        }
        catch
        {
            // Unicode emoji remain usable if the optional catalog cannot be refreshed.
        }
        finally { _catalogRefreshPending = false; }
    }

    private void AddInviteLink()
    {
        var link = new Hyperlink(new Run(InviteRoom))
        {
            Foreground = LinkBrush(),
            TextDecorations = System.Windows.TextDecorations.Underline,
            Cursor = Cursors.Hand
        };
        // The property values are read when the link is clicked, not when it is built.
        link.Click += (_, _) => RaiseEvent(new RoomInviteRequestedEventArgs(
            RoomInviteRequestedEvent, this, InviteRoom, InviterClientId, InviteRoomId, InviteNoticeId));
        Inlines.Add(link);
    }

    // Parse one already-normalized status/update string so every UI surface shares links and emoji.
    private void RenderSegment(string text)
    {
        var start = 0;
        // The regex times out after 100 ms. Its lookbehind rejects a start just after "@" or a
        // word character, so an e-mail domain or a dotted word inside other text is not linked.
        // The text between matches goes to emoji rendering.
        foreach (Match match in UrlRegex().Matches(text))
        {
            if (match.Index > start) RenderEmojiSegment(text[start..match.Index]);
            // Trailing punctuation is split off first. A match ending in "/path)." becomes "/path"
            // with the suffix ")." rendered after the link.
            var value = TrimUrlPunctuation(match.Value, out var suffix);
            // If the match does not normalize, it is shown as ordinary text with emoji.
            if (ExternalLinkService.TryNormalize(value, out var href))
            {
                var link = new Hyperlink(new Run(value)) { Foreground = LinkBrush(), TextDecorations = System.Windows.TextDecorations.Underline, Cursor = Cursors.Hand };
                link.Click += (_, _) => ExternalLinkService.ConfirmAndOpen(Window.GetWindow(this), href);
                Inlines.Add(link);
            }
            else
            {
                RenderEmojiSegment(value);
            }
            if (suffix.Length > 0) RenderEmojiSegment(suffix);
            start = match.Index + match.Length;
        }
        if (start < text.Length) RenderEmojiSegment(text[start..]);
    }

    // Renders registered :token: sequences as inline images and Unicode text as emoji images.
    private void RenderEmojiSegment(string text)
    {
        // Collects plain text so that a run of characters with no emoji becomes one Run instead of
        // one per character.
        var pending = new StringBuilder();
        void Flush()
        {
            if (pending.Length == 0) return;
            Inlines.Add(new Run(pending.ToString()));
            pending.Clear();
        }

        for (var index = 0; index < text.Length;)
        {
            // Pilot tokens are checked first at every index. A token is exactly nine characters
            // starting with ':', so ":PILOT03:" matches regardless of case and index moves forward
            // by 9.
            if (CustomEmojiCatalog.TryParse(text, index, out var token, out var customImage))
            {
                Flush();
                // At the default size of 12, this is 12 × 1.25 = 15, which AddImage raises to its
                // 16 minimum.
                AddImage(customImage, token, FontSize * 1.25);
                index += token.Length;
                continue;
            }

            // Whole text elements keep multi-code-unit emoji such as surrogate pairs or combined
            // sequences together, so Find sees the full emoji and a pair is never split.
            var element = StringInfo.GetNextTextElement(text, index);
            index += element.Length;
            var catalogEntry = EmojiCatalog.Find(element);

            if (catalogEntry is null)
            {
                pending.Append(element);
                continue;
            }

            Flush();

            // The font glyph is visible at first. The image stays collapsed until LoadAsync has a
            // source for it.
            var fallback = new TextBlock
            {
                Text = element,
                FontFamily = new FontFamily("Segoe UI Emoji"),
                FontSize = FontSize * 1.05,
                VerticalAlignment = VerticalAlignment.Center
            };
            // At font size 12, 12 × 1.2 = 14.4, so the 15 minimum applies.
            var image = new Image
            {
                Width = Math.Max(15, FontSize * 1.2),
                Height = Math.Max(15, FontSize * 1.2),
                Stretch = Stretch.Uniform,
                Visibility = Visibility.Collapsed
            };
            var container = new Grid();
            container.Children.Add(fallback);
            container.Children.Add(image);
            Inlines.Add(new InlineUIContainer(container) { BaselineAlignment = BaselineAlignment.Center });
            _ = LoadAsync(image, fallback, catalogEntry);
        }

        // Emits any text left after the last emoji or token.
        Flush();
    }

    private void AddImage(ImageSource source, string tooltip, double size)
    {
        Inlines.Add(new InlineUIContainer(new Image
        {
            Source = source,
            Width = Math.Max(16.0, size),
            Height = Math.Max(16.0, size),
            Stretch = Stretch.Uniform,
            ToolTip = tooltip
        })
        { BaselineAlignment = BaselineAlignment.Center });
    }

    // Linked chat runs are reconstructed often, but the accent color is frozen once.
    private static readonly Dictionary<string, Brush> LinkBrushes = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object LinkBrushGate = new();

    private static Brush LinkBrush()
    {
        const string color = "#FF4DA3FF";
        // The cache is static and shared by every instance, so reading and filling it happen under
        // one lock. It only ever holds this single color.
        lock (LinkBrushGate)
        {
            if (LinkBrushes.TryGetValue(color, out var cached)) return cached;
            var brush = LauncherSettings.ToBrush(color, Brushes.DodgerBlue);
            // A frozen brush is immutable, so every link can share it and it can be used from
            // other threads.
            if (brush.CanFreeze) brush.Freeze();
            return LinkBrushes[color] = brush;
        }
    }

    // Keeps sentence punctuation outside links but preserves host case and paths.
    private static string TrimUrlPunctuation(string value, out string suffix)
    {
        // For example, "x.y/a)]." trims back past '.', ']' and ')', which gives "x.y/a" with the
        // suffix ")].".
        var end = value.Length;
        while (end > 0 && ".,!?;:)]}".Contains(value[end - 1])) end--;
        suffix = value[end..];
        return value[..end];
    }

    // Swaps the fallback glyph for the cached Twemoji image once it has loaded.
    private static async Task LoadAsync(Image image, TextBlock fallback, EmojiEntry emoji)
    {
        // A null source leaves the fallback glyph showing.
        var source = await TwemojiCache.GetAsync(emoji);
        if (source is null || image.Dispatcher.HasShutdownStarted) return;
        // Image is a dispatcher object, so its source and the visibility swap are set on its own
        // thread.
        await image.Dispatcher.InvokeAsync(() =>
        {
            image.Source = source;
            image.Visibility = Visibility.Visible;
            fallback.Visibility = Visibility.Collapsed;
        });
    }

    // Absolute navigable schemes or hosts with known TLDs only, so ordinary prose stays inert.
    [GeneratedRegex(@"(?<![@\w])(?:(?:https?://|www\.)[^\s<>]+|(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}(?:/[^\s<>]*)?)", RegexOptions.IgnoreCase, 100)]
    private static partial Regex UrlRegex();
}

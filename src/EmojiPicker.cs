/*
 * Builds a searchable emoji flyout for a text box and inserts each pick at the caret. A lazily
 * started load task fetches the Unicode catalog once for all callers, while custom entries are
 * wrapped when the type loads. Show's local functions share one row collection, a per-category row
 * cache, the expand flags and a generation counter. Typing restarts a 150 ms timer whose tick runs
 * RefreshAsync, which lists either search matches or the category sections. Each pick updates the
 * recent list and use counts in settings, then saves them.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace FenvaTra;

internal static class EmojiPicker
{
    /// <summary>
    /// Holding Shift while picking leaves the popup open, so several emoji can be inserted in a
    /// row.
    /// </summary>
    internal static bool KeepOpenAfterSelection(ModifierKeys modifiers)
    {
        return modifiers.HasFlag(ModifierKeys.Shift);
    }

    /// <summary>
    /// Sets the order of the sections. The first is filled from recent picks and the second from
    /// the custom catalog. The rest match Unicode group names by exact text.
    /// </summary>
    private static readonly string[] Categories =
    {
        "Frequently Used",
        "MechWarriors",
        "People",
        "Nature",
        "Food",
        "Activities",
        "Travel",
        "Objects",
        "Symbols & Flags"
    };
    /// <summary>
    /// Lazy makes WarmUpAsync and every opened picker await the same single load task.
    /// </summary>
    private static readonly Lazy<Task<IReadOnlyList<EmojiChoice>>> UnicodeChoices = new(() => LoadUnicodeChoices());
    private static readonly IReadOnlyList<EmojiChoice> CustomChoices = CustomEmojiCatalog.Entries
        .Select(item => new EmojiChoice(item.Token, item.Label, null, item.Source))
        .ToList();

    /// <summary>
    /// Starts loading the large Unicode emoji catalog without opening or
    /// showing the picker.  The picker awaits the same cached task later.
    /// </summary>
    public static Task WarmUpAsync()
    {
        return UnicodeChoices.Value;
    }

    public static void Show(FrameworkElement anchor, TextBox target, LauncherSettings settings)
    {
        var popup = new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Custom,
            AllowsTransparency = true,
            StaysOpen = false
        };
        // Right-aligns the popup with the anchor. It tries 6 pixels above the anchor first, then 6
        // pixels below when the upper spot does not fit.
        popup.CustomPopupPlacementCallback = (size, targetSize, _) => new[]
        {
            new CustomPopupPlacement(
                new Point(targetSize.Width - size.Width, -size.Height - 6),
                PopupPrimaryAxis.Horizontal),
            new CustomPopupPlacement(
                new Point(targetSize.Width - size.Width, targetSize.Height + 6),
                PopupPrimaryAxis.Horizontal)
        };

        var panel = new DockPanel { Width = 430, Height = 520, LastChildFill = true };
        TextBox search = new() { Margin = new Thickness(10, 10, 10, 6), MinHeight = 36 };
        PlaceholderService.SetText(search, "Search all emoji");
        DockPanel.SetDock(search, Dock.Top);
        panel.Children.Add(search);
        var rows = new ObservableCollection<EmojiPickerRow>();
        ListBox list = new()
        {
            ItemsSource = rows,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        // A template holding only a ContentPresenter drops the ListBoxItem selection and hover
        // chrome. Unfocusable items keep keyboard focus off the rows.
        var rowStyle = new Style(typeof(ListBoxItem));
        var rowTemplate = new FrameworkElementFactory(typeof(ContentPresenter));
        rowStyle.Setters.Add(new Setter(Control.TemplateProperty,
            new ControlTemplate(typeof(ListBoxItem)) { VisualTree = rowTemplate }));
        rowStyle.Setters.Add(new Setter(UIElement.FocusableProperty, false));
        list.ItemContainerStyle = rowStyle;
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        // Recycling virtualization with item-based scrolling keeps only the visible rows realized,
        // even for the full catalog.
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(list, true);
        var rowPresenter = new FrameworkElementFactory(typeof(EmojiRowPresenter));
        rowPresenter.SetBinding(EmojiRowPresenter.ItemProperty, new Binding());
        list.ItemTemplate = new DataTemplate { VisualTree = rowPresenter };
        panel.Children.Add(list);
        // Lazily splits choices into rows of at most nine, so 20 choices give rows of 9, 9 and 2.
        // ToArray copies each batch because the buffer is cleared and reused.
        IEnumerable<EmojiPickerRow> SectionRows(
            IEnumerable<EmojiChoice> choices, Action<string> select)
        {
            var row = new List<EmojiChoice>(9);
            foreach (var choice in choices)
            {
                row.Add(choice);
                if (row.Count == 9)
                {
                    yield return new EmojiPickerRow(null, row.ToArray(), select, null, true);
                    row.Clear();
                }
            }
            if (row.Count > 0)
                yield return new EmojiPickerRow(null, row.ToArray(), select, null, true);
        }

        // Replaces the current selection with the emoji and puts the caret after it. With the
        // selection starting at 2 and a two-character emoji, the caret ends at 4.
        void Select(string emoji)
        {
            bool keepOpen = KeepOpenAfterSelection(Keyboard.Modifiers);
            var position = target.SelectionStart;
            // Skips the insert when it would exceed MaxLength. With MaxLength 10, nine characters,
            // no selection and a two-character emoji, 9 - 0 + 2 = 11 is over 10, so nothing
            // changes. A MaxLength of 0 skips the check.
            if (target.MaxLength > 0
                && target.Text.Length - target.SelectionLength + emoji.Length > target.MaxLength)
                return;
            target.SelectedText = emoji;
            target.Select(position + emoji.Length, 0);

            // Moves the emoji to the front of the recent list without duplicates and trims the
            // list to 48 entries.
            settings.RecentEmojis.RemoveAll(value => value == emoji);
            settings.RecentEmojis.Insert(0, emoji);
            if (settings.RecentEmojis.Count > 48)
                settings.RecentEmojis.RemoveRange(
                    48,
                    settings.RecentEmojis.Count - 48);
            // Adds in long and clamps, so a count already at int.MaxValue stays there instead of
            // wrapping negative.
            settings.EmojiUseCounts[emoji] = (int)Math.Min(
                int.MaxValue,
                settings.EmojiUseCounts.GetValueOrDefault(emoji) + 1L);
            settings.Save();
            if (!keepOpen)
            {
                popup.IsOpen = false;
                target.Focus();
            }
        }
        void ReplaceRows(IEnumerable<EmojiPickerRow> values)
        {
            rows.Clear();
            foreach (var row in values) rows.Add(row);
        }
        // Holds the rows built by the last full refresh, which header toggles reuse. Every section
        // starts expanded.
        var sectionRows = new Dictionary<string, IReadOnlyList<EmojiPickerRow>>(StringComparer.Ordinal);
        var expanded = Categories.ToDictionary(category => category, _ => true, StringComparer.Ordinal);
        var searchDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        int generation = 0;
        async Task RefreshAsync()
        {
            // Each refresh takes a new generation number. After the await, its result is dropped
            // if a later refresh has started or the popup has closed.
            int mine = ++generation;
            string query = search.Text.Trim();
            // Shows a placeholder only while the list is still empty, which happens on the first
            // refresh.
            if (rows.Count == 0)
                rows.Add(new EmojiPickerRow("Loading emoji…", Array.Empty<EmojiChoice>(), null, null, true));
            var unicode = await UnicodeChoices.Value;
            if (mine != generation || !popup.IsOpen) return;
            if (query.Length > 0)
            {
                // Matches the name or the emoji text without regard to case, with custom entries
                // first. Results stop at 360, which is at most 40 rows of nine under one header
                // row.
                var matches = CustomChoices.Concat(unicode)
                    .Where(item => item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                   || item.Value.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .Take(360);
                ReplaceRows(SectionRows(matches, Select).Prepend(
                    new EmojiPickerRow("Search results", Array.Empty<EmojiChoice>(), null, null, true)));
                return;
            }

            var byValue = unicode.ToDictionary(item => item.Value, StringComparer.Ordinal);
            // Keeps recent emoji that still exist in either catalog, ordered by use count and then
            // by position in RecentEmojis, up to 36 (four rows). With counts A=3 and B=5, B comes
            // first whatever its recency.
            var recent = settings.RecentEmojis
                .Where(value => byValue.ContainsKey(value)
                                || CustomChoices.Any(item => item.Value == value))
                .Distinct()
                .OrderByDescending(value => settings.EmojiUseCounts.GetValueOrDefault(value))
                .ThenBy(value => settings.RecentEmojis.IndexOf(value))
                .Select(value => byValue.TryGetValue(value, out var choice)
                    ? choice
                    : CustomChoices.First(item => item.Value == value))
                .Take(36).ToList();
            // With no usable history, falls back to a fixed starter set, keeping only those found
            // in the Unicode catalog.
            if (recent.Count == 0)
                recent = new[] { "😀", "😂", "❤️", "👍", "🎉", "🔥", "😊", "🙏" }
                    .Where(byValue.ContainsKey).Select(value => byValue[value]).ToList();
            sectionRows[Categories[0]] = SectionRows(recent, Select).ToList();
            // The second category lists the custom entries. The others take Unicode entries whose
            // Group equals the category name. An empty category is still cached, so it still gets
            // a header.
            foreach (var category in Categories.Skip(1))
            {
                var items = category == "MechWarriors"
                    ? CustomChoices
                    : unicode.Where(item => item.Unicode?.Group == category);
                sectionRows[category] = SectionRows(items, Select).ToList();
            }
            RebuildRows();
            if (rows.Count > 0) list.ScrollIntoView(rows[0]);
        }
        // Each keystroke restarts the timer, so a refresh runs 150 ms after typing pauses. The
        // tick stops the timer so it fires only once.
        searchDelay.Tick += async (_, _) =>
        {
            searchDelay.Stop();
            await RefreshAsync();
        };
        search.TextChanged += (_, _) =>
        {
            searchDelay.Stop();
            searchDelay.Start();
        };
        // Keeps a pending search tick from running after the popup closes.
        popup.Closed += (_, _) => searchDelay.Stop();

        // Finds the header row by its text. If none matches, the default tuple gives index 0,
        // which the Header check rejects. Otherwise it flips the flag and swaps in a header row
        // carrying the new state. It then inserts the cached section rows after the header, or
        // removes them.
        void ToggleCategory(string category)
        {
            int index = rows.Select((row, position) => (row, index: position))
                .FirstOrDefault(item => item.row.Header == category).index;
            if (index < 0 || index >= rows.Count
                || rows[index].Header != category
                || !sectionRows.TryGetValue(category, out var section)) return;
            expanded[category] = !expanded[category];
            rows[index] = new EmojiPickerRow(
                category, Array.Empty<EmojiChoice>(), null,
                () => ToggleCategory(category), expanded[category]);
            if (expanded[category])
            {
                for (int offset = 0; offset < section.Count; offset++)
                    rows.Insert(index + 1 + offset, section[offset]);
            }
            else
            {
                // Keep the stable header row and remove only that section.
                for (int offset = 0;
                     offset < section.Count && index + 1 < rows.Count
                     && rows[index + 1].Header == null;
                     offset++)
                    rows.RemoveAt(index + 1);
            }
        }

        // Rebuilds the whole list from the cached sections in Categories order. Each cached
        // category gets a header, followed by its rows when expanded.
        void RebuildRows()
        {
            var values = new List<EmojiPickerRow>();
            foreach (var category in Categories)
            {
                if (!sectionRows.TryGetValue(category, out var section)) continue;
                values.Add(new EmojiPickerRow(
                    category, Array.Empty<EmojiChoice>(), null,
                    () => ToggleCategory(category), expanded[category]));
                if (expanded[category]) values.AddRange(section);
            }
            ReplaceRows(values);
        }

        popup.Child = new Border
        {
            // Match the flyout chrome with neighboring dark menus/panels.
            Background = (Brush)Application.Current.FindResource("FourControlBackground"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xCC, 0x1E, 0x2A, 0x34)),
            BorderThickness = new Thickness(1),
            Child = panel,
            Effect = new DropShadowEffect { BlurRadius = 18, Opacity = 0.45, ShadowDepth = 3 }
        };
        // The popup is opened before the first refresh because RefreshAsync drops its result while
        // the popup is closed.
        popup.IsOpen = true;
        _ = RefreshAsync();
        search.Focus();
    }

    /// <summary>
    /// Drops every entry containing a skin-tone modifier (U+1F3FB to U+1F3FF), leaving only base
    /// forms. ConfigureAwait(false) lets the filtering run off the UI thread.
    /// </summary>
    private static async Task<IReadOnlyList<EmojiChoice>> LoadUnicodeChoices()
    {
        return (await EmojiCatalog.GetEntriesAsync().ConfigureAwait(false))
            .Where(item => !item.Emoji.EnumerateRunes()
                .Any(rune => rune.Value is >= 0x1F3FB and <= 0x1F3FF))
            .Select(item => new EmojiChoice(item.Emoji, item.Name, item, null))
            .ToList();
    }

}

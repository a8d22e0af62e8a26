/*
 * Records describing selectable emoji and picker rows, with optional selection and expand-toggle
 * callbacks.
 */
namespace FenvaTra;

internal sealed record EmojiChoice(string Value, string Name, EmojiEntry? Unicode = null, string? CustomSource = null);

internal sealed record EmojiPickerRow(string Header,
        IReadOnlyList<EmojiChoice> Choices, Action<string>? Select = null,
        Action? Toggle = null, bool IsExpanded = true);

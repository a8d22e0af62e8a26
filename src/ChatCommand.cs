/*
 * Lists the composer's slash commands and filters them for suggestions as the user types.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenvaTra;

/// <summary>The slash commands visible in the launcher composer.</summary>
sealed record ChatCommand(string Name, string Description);

static class ChatCommands
{
    public static IReadOnlyList<ChatCommand> All { get; } =
    [
        new("/invite", "Invite players to join your current room")
    ];

    /// <summary>
    /// Suggests only while the text is one slash-prefixed token; "/in" matches /invite ignoring
    /// case, while "/invite x" or "hi" gives an empty list.
    /// </summary>
    public static IReadOnlyList<ChatCommand> Suggestions(string text) =>
        text.StartsWith("/", StringComparison.Ordinal) && text.All(character => !char.IsWhiteSpace(character))
            ? All.Where(command => command.Name.StartsWith(text, StringComparison.OrdinalIgnoreCase)).ToList()
            : Array.Empty<ChatCommand>();

    public static bool IsInvite(string text) =>
        text.Trim().Equals("/invite", StringComparison.OrdinalIgnoreCase);
}

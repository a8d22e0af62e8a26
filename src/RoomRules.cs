using System.Text.Json;

namespace FenvaTra;

/// <summary>
/// The room window's rules that need no view: reading get_room_state replies, turning the change
/// between two replies into system rows and sounds, which rows and sounds the settings allow, and
/// the relay a launch uses.
/// </summary>
internal static class RoomRules
{
    public readonly record struct Member(string ClientId, string Name, string Status, bool IsHost, bool IsReady);

    /// <summary>A system row (Kind None: a sound only) and the stg_* sound it plays ("" for none).</summary>
    public readonly record struct Notice(RoomEventKind Kind, string Text, string Sound);

    public static List<Member> Members(JsonElement state)
    {
        var members = new List<Member>();
        if (state.TryGetProperty("players", out var players))
            foreach (var player in players.EnumerateArray())
                members.Add(new Member(Text(player, "client_id"), Text(player, "username", "Player"),
                    Text(player, "status", "Online"), Bool(player, "is_host"), Bool(player, "is_ready")));
        return members;
    }

    /// <summary>
    /// Compares two replies by client id: arrivals and departures, renames, presence and ready
    /// changes of others. The own ready change is left out (its click already sounded).
    /// </summary>
    public static List<Notice> Compare(IReadOnlyList<Member> before, IReadOnlyList<Member> after, string ownClientId)
    {
        var notices = new List<Notice>();
        var old = before.ToDictionary(member => member.ClientId, StringComparer.OrdinalIgnoreCase);
        foreach (var member in after)
        {
            if (!old.Remove(member.ClientId, out var previous))
            {
                notices.Add(new(RoomEventKind.Joined, $"{member.Name} joined the room.", "stg_other_entered"));
                continue;
            }
            if (previous.Name != member.Name)
                notices.Add(new(RoomEventKind.NicknameChanged, $"{previous.Name} is now known as {member.Name}.", ""));
            if (!previous.Status.Equals(member.Status, StringComparison.OrdinalIgnoreCase))
                notices.Add(new(RoomEventKind.Presence, $"{member.Name} is now {member.Status}.", ""));
            if (previous.IsReady != member.IsReady &&
                !member.ClientId.Equals(ownClientId, StringComparison.OrdinalIgnoreCase))
                notices.Add(new(RoomEventKind.None, "", member.IsReady ? "stg_other_ready" : "stg_other_notready"));
        }
        foreach (var gone in old.Values)
            notices.Add(new(RoomEventKind.Left, $"{gone.Name} left the room.", "stg_other_left"));
        return notices;
    }

    /// <summary>The reply's session fields through the room's lifecycle tracker.</summary>
    public static IReadOnlyList<RoomGameEvent> GameEvents(RoomGameLifecycle lifecycle, JsonElement state) =>
        lifecycle.Observe(Text(state, "game_session"), Number(state, "game_started_at"),
            Text(state, "ended_session"), Number(state, "ended_started_at"), Number(state, "ended_at"));

    public static bool Shows(RoomEventKind kind, LauncherSettings settings) => kind switch
    {
        RoomEventKind.Joined or RoomEventKind.Left => settings.ShowJoinLeave,
        RoomEventKind.NicknameChanged => settings.ShowNicknameChanges,
        RoomEventKind.GameStarted or RoomEventKind.GameEnded => settings.ShowGameLifecycle,
        RoomEventKind.Presence => settings.ShowPresence,
        _ => false
    };

    /// <summary>
    /// Arrivals, departures and room_exit follow SoundJoinLeave, the other stg_* effects
    /// SoundGameReady; all need EnableSounds and stay silent in Do Not Disturb when suppressed.
    /// </summary>
    public static bool SoundAllowed(string sound, LauncherSettings settings) =>
        sound.Length > 0 && settings.EnableSounds &&
        (!settings.SuppressSoundsDnd || settings.PresenceStatus != "Do Not Disturb") &&
        (sound is "room_exit" or "stg_other_entered" or "stg_other_left" ? settings.SoundJoinLeave : settings.SoundGameReady);

    /// <summary>
    /// RelayOverride names a listed relay by id and wins; otherwise, with automatic selection, the
    /// probed relay with the lowest ParticipantScore (no median or total loss do not count); else
    /// the first listed relay.
    /// </summary>
    public static RelayCandidate? ChooseRelay(IReadOnlyList<RelayCandidate> relays, string relayOverride, bool automatic) =>
        relays.FirstOrDefault(relay => relayOverride.Length > 0 && relay.Id.Equals(relayOverride, StringComparison.OrdinalIgnoreCase))
        ?? (automatic
            ? relays.Where(relay => relay.MedianMs > 0 && relay.LossRatio < 1).OrderBy(RelayProbeService.ParticipantScore).FirstOrDefault()
            : null)
        ?? relays.FirstOrDefault();

    /// <summary>The relays of a get_relays reply; a missing port is the relays' usual 47800.</summary>
    public static List<RelayCandidate> Relays(JsonElement root) =>
        root.GetProperty("relays").EnumerateArray().Select(relay => new RelayCandidate
        {
            Id = Text(relay, "id"),
            Region = Text(relay, "region"),
            Host = Text(relay, "host"),
            Port = (int)Number(relay, "port") is > 0 and var port ? port : 47800
        }).ToList();

    internal static string Text(JsonElement element, string name, string fallback = "") =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;

    internal static long Number(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : 0;

    internal static bool Bool(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
}

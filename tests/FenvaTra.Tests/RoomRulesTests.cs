using System.Text.Json;

namespace FenvaTra.Tests;

public sealed class RoomRulesTests
{
    private static RelayCandidate Relay(string id, double median, double jitter = 0, double loss = 0) =>
        new() { Id = id, Host = id + ".example", MedianMs = median, JitterMs = jitter, LossRatio = loss };

    [Fact]
    public void RelayChoiceTakesOverrideThenBestScoreWhenAutomaticElseFirst()
    {
        var relays = new[] { Relay("lon", 40, jitter: 30), Relay("fra", 55), Relay("nyc", 0), Relay("par", 10, loss: 1) };
        Assert.Equal("nyc", RoomRules.ChooseRelay(relays, "NYC", automatic: true)!.Id);
        Assert.Equal("fra", RoomRules.ChooseRelay(relays, "", automatic: true)!.Id);
        Assert.Equal("fra", RoomRules.ChooseRelay(relays, "gone", automatic: true)!.Id);
        Assert.Equal("lon", RoomRules.ChooseRelay(relays, "", automatic: false)!.Id);
        Assert.Equal("lon", RoomRules.ChooseRelay([Relay("lon", 0), Relay("fra", 0, loss: 1)], "", automatic: true)!.Id);
        Assert.Null(RoomRules.ChooseRelay([], "lon", automatic: true));
    }

    [Fact]
    public void RoomStateRepliesBecomeGameStartAndEndOnce()
    {
        var session = new string('b', 32);
        var lifecycle = new RoomGameLifecycle();
        using var waiting = JsonDocument.Parse("""{"players":[]}""");
        using var running = JsonDocument.Parse($$"""{"game_session":"{{session}}","game_started_at":1000}""");
        using var ended = JsonDocument.Parse($$"""{"game_session":"","ended_session":"{{session}}","ended_started_at":1000,"ended_at":1300}""");

        Assert.Empty(RoomRules.GameEvents(lifecycle, waiting.RootElement));
        Assert.Equal(RoomGameEventKind.Started, Assert.Single(RoomRules.GameEvents(lifecycle, running.RootElement)).Kind);
        Assert.Empty(RoomRules.GameEvents(lifecycle, running.RootElement));
        var end = Assert.Single(RoomRules.GameEvents(lifecycle, ended.RootElement));
        Assert.Equal((RoomGameEventKind.Ended, 300L), (end.Kind, end.DurationSeconds));
        Assert.Empty(RoomRules.GameEvents(lifecycle, ended.RootElement));
    }

    [Fact]
    public void ComparingRepliesNamesArrivalsDeparturesRenamesPresenceAndOthersReadiness()
    {
        using var before = JsonDocument.Parse("""
            {"players":[{"client_id":"me","username":"Me","is_host":true,"is_ready":true},
                        {"client_id":"a","username":"Ace","status":"Online","is_ready":false},
                        {"client_id":"b","username":"Bo"}]}
            """);
        using var after = JsonDocument.Parse("""
            {"players":[{"client_id":"ME","username":"Me","is_host":true,"is_ready":false},
                        {"client_id":"a","username":"Ace2","status":"Away","is_ready":true},
                        {"client_id":"c","username":"Cy"}]}
            """);

        var notices = RoomRules.Compare(RoomRules.Members(before.RootElement), RoomRules.Members(after.RootElement), "me");

        Assert.Equal(
        [
            new(RoomEventKind.NicknameChanged, "Ace is now known as Ace2.", ""),
            new(RoomEventKind.Presence, "Ace2 is now Away.", ""),
            new(RoomEventKind.None, "", "stg_other_ready"),
            new(RoomEventKind.Joined, "Cy joined the room.", "stg_other_entered"),
            new RoomRules.Notice(RoomEventKind.Left, "Bo left the room.", "stg_other_left"),
        ], notices);
    }

    [Fact]
    public void SettingsGateRowsAndSounds()
    {
        var settings = new LauncherSettings { ShowJoinLeave = false, SoundGameReady = false };
        Assert.False(RoomRules.Shows(RoomEventKind.Left, settings));
        Assert.True(RoomRules.Shows(RoomEventKind.GameEnded, settings));
        Assert.False(RoomRules.Shows(RoomEventKind.None, settings));
        Assert.True(RoomRules.SoundAllowed("stg_other_left", settings));
        Assert.False(RoomRules.SoundAllowed("stg_launch", settings));
        Assert.False(RoomRules.SoundAllowed("", settings));

        settings.PresenceStatus = "Do Not Disturb";
        Assert.False(RoomRules.SoundAllowed("room_exit", settings));
        settings.SuppressSoundsDnd = false;
        Assert.True(RoomRules.SoundAllowed("room_exit", settings));
    }
}

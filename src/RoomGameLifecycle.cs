/*
 * Turns polled session snapshots into game Started and Ended events. It remembers the running and
 * last ended session, so a repeated snapshot emits nothing, and it formats durations for display.
 */
namespace FenvaTra;

public readonly record struct RoomGameEvent(RoomGameEventKind Kind, string SessionHex, long DurationSeconds);

internal sealed class ConfirmedGameLaunch
{
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True only the first time a 32-character session is seen, compared case-insensitively. At 256
    /// entries the set is cleared, so older sessions can be reported again.
    /// </summary>
    public bool Observe(string session)
    {
        if (session.Length != 32 || _seen.Contains(session)) return false;
        if (_seen.Count >= 256) _seen.Clear();
        return _seen.Add(session);
    }
}

public sealed class RoomGameLifecycle
{
    private string _runningSession = "";
    private string _lastEndedSession = "";

    public IReadOnlyList<RoomGameEvent> Observe(
        string currentSession, long startedAt, string endedSession, long endStartedAt, long endedAt)
    {
        var events = new List<RoomGameEvent>(2);
        // Ended needs a new ended session matching the running one; its duration is endedAt minus
        // endStartedAt, clamped at 0.
        if (!string.IsNullOrWhiteSpace(endedSession) && endedSession != _lastEndedSession)
        {
            _lastEndedSession = endedSession;
            if (_runningSession == endedSession)
            {
                events.Add(new RoomGameEvent(RoomGameEventKind.Ended, endedSession,
                    Math.Max(0, endedAt - endStartedAt)));
                _runningSession = "";
            }
        }
        // Runs after the end handling, so one call can return Ended for the old session and
        // Started for a new one. Excluding the last ended session stops a finished game from
        // restarting.
        if (!string.IsNullOrWhiteSpace(currentSession) && currentSession != _runningSession &&
            currentSession != _lastEndedSession && startedAt > 0)
        {
            _runningSession = currentSession;
            events.Add(new RoomGameEvent(RoomGameEventKind.Started, currentSession, 0));
        }
        else if (string.IsNullOrWhiteSpace(currentSession) && _runningSession.Length > 0 && events.Count == 0)
        {
            // A blank current session ends the running game with duration 0, and recording it as
            // last ended suppresses a later Ended report for it.
            events.Add(new RoomGameEvent(RoomGameEventKind.Ended, _runningSession, 0));
            _lastEndedSession = _runningSession;
            _runningSession = "";
        }
        return events;
    }

    public static string FormatDuration(long seconds)
    {
        // 3725 seconds gives "1h 2m 05s" and 65 gives "1m 05s"; negative input shows "0m 00s".
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.TotalHours >= 1
            ? $"{(long)span.TotalHours}h {span.Minutes}m {span.Seconds:00}s"
            : $"{span.Minutes}m {span.Seconds:00}s";
    }
}

public enum RoomGameEventKind { Started, Ended }

/*
 * Plays one audio clip at a time from an https address and raises Changed on every state change,
 * and every 200 ms while playing so a view can redraw progress. Asking again for the same address
 * toggles pause and resume. A new address tears down the old player, then loads. Each load
 * captures a _generation value and owns the token source in _load. StopCurrent bumps the
 * generation and cancels that source, so a load that finishes late sees it is stale and closes its
 * player. SetGameActive(true) pauses playback and blocks ToggleAsync until it is cleared.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Threading;

namespace FenvaTra;

internal sealed class AudioPlaybackService
{
    public static AudioPlaybackService Instance { get; } = new();
    /// <summary>
    /// Ticks are only forwarded while IsPlaying, and the timer is started and stopped alongside
    /// that flag.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private MediaPlayer? _player;
    private CancellationTokenSource? _load;
    /// <summary>
    /// Incremented by every new load and by StopCurrent; a load whose captured value no longer
    /// matches treats itself as superseded.
    /// </summary>
    private int _generation;
    private bool _gameActive;

    private AudioPlaybackService()
    {
        _timer.Tick += (_, _) =>
        {
            if (IsPlaying)
                Changed?.Invoke();
        };
    }

    public event Action? Changed;

    public async Task ToggleAsync(string sourceUrl)
    {
        // Parsed as _gameActive || (IsLoading && same address), so a repeated request for the clip
        // still loading is ignored rather than restarting it.
        if (_gameActive || IsLoading && SourceUrl == sourceUrl)
            return;
        if (SourceUrl == sourceUrl && _player is not null)
        {
            if (IsPlaying)
                Pause();
            else
            {
                _player.Play();
                IsPlaying = true;
                _timer.Start();
                Changed?.Invoke();
            }
            return;
        }

        // StopCurrent runs before the new state is published, so its Changed reports an empty
        // state first, then the loading state with any cached peaks follows.
        StopCurrent();
        SourceUrl = sourceUrl;
        IsLoading = true;
        Error = null;
        Peaks = AudioMedia.CachedPeaks(sourceUrl);
        Changed?.Invoke();

        // The finally block clears _load only if it still points at this request, because a newer
        // load may already have replaced it.
        using var request = new CancellationTokenSource();
        _load = request;
        // Example: load 3 is opening when another clip is requested; StopCurrent makes it 4 and
        // the new load takes 5, so load 3 sees 3 != 5 at its next check and closes its player.
        var generation = ++_generation;
        var player = new MediaPlayer { Volume = Math.Clamp(VoiceAudio.Volume, 0, 1) };
        try
        {
            // Only absolute https addresses on the default port and without user info pass;
            // anything else falls to the general catch and becomes Error.
            if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var source) ||
                source.Scheme != Uri.UriSchemeHttps || source.UserInfo.Length > 0 || !source.IsDefaultPort)
            {
                throw new InvalidDataException("Invalid audio address.");
            }
            try
            {
                await OpenAsync(player, source, request.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                player.Close();
                var prepared = await AudioMedia.PrepareAsync(sourceUrl, request.Token);
                // Rechecked after each await, since StopCurrent or a newer toggle may have run
                // while this load was suspended.
                if (request.IsCancellationRequested || generation != _generation)
                {
                    player.Close();
                    return;
                }
                Peaks = prepared.Peaks;
                await OpenAsync(player, new Uri(prepared.Path, UriKind.Absolute), request.Token);
            }
            if (request.IsCancellationRequested || generation != _generation)
            {
                player.Close();
                return;
            }
            // The player becomes current only after the stale checks; StopCurrent unhooks
            // MediaEnded again.
            _player = player;
            player.MediaEnded += PlayerEnded;
            IsLoading = false;
            // If a game started during loading, the clip stays loaded but is not started.
            if (!_gameActive)
            {
                player.Play();
                IsPlaying = true;
                _timer.Start();
            }
            Changed?.Invoke();
        }
        catch (OperationCanceledException)
        {
            player.Close();
        }
        catch (Exception ex)
        {
            player.Close();
            // Only the current load reports its error; a stale load just closes its player.
            if (generation == _generation)
            {
                Error = ex.Message;
                IsLoading = false;
                Changed?.Invoke();
                DiagnosticLog.Write("audio", "Playback failed: " + ex.GetType().Name);
            }
        }
        finally
        {
            if (ReferenceEquals(_load, request))
                _load = null;
        }
    }

    /// <summary>
    /// Turns MediaPlayer's event-based open into a task: MediaOpened completes it, MediaFailed
    /// faults it, the token cancels it, and WaitAsync throws TimeoutException after 20 seconds.
    /// Handlers are removed in finally because the fallback path opens the same player a second
    /// time.
    /// </summary>
    private static async Task OpenAsync(MediaPlayer player, Uri source, CancellationToken token)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Opened(object? sender, EventArgs e) => completion.TrySetResult();
        void Failed(object? _, ExceptionEventArgs args) =>
            completion.TrySetException(args.ErrorException ?? new InvalidDataException("Windows could not decode this audio format."));
        player.MediaOpened += Opened;
        player.MediaFailed += Failed;
        using var registration = token.Register(() => completion.TrySetCanceled(token));
        try
        {
            player.Open(source);
            await completion.Task.WaitAsync(TimeSpan.FromSeconds(20), token);
        }
        finally
        {
            player.MediaOpened -= Opened;
            player.MediaFailed -= Failed;
        }
    }

    /// <summary>
    /// Repeating the current value does nothing; activating pauses, but deactivating does not
    /// resume.
    /// </summary>
    public void SetGameActive(bool active)
    {
        if (_gameActive == active) return;
        _gameActive = active;
        if (active) Pause();
        Changed?.Invoke();
    }

    private void Pause()
    {
        if (!IsPlaying) return;
        _player?.Pause();
        IsPlaying = false;
        _timer.Stop();
        Changed?.Invoke();
    }

    /// <summary>
    /// Events from a player that is no longer current are ignored; the clip rewinds to zero and
    /// stays loaded, so the next toggle replays it from the start.
    /// </summary>
    private void PlayerEnded(object? sender, EventArgs e)
    {
        if (!ReferenceEquals(sender, _player)) return;
        _player!.Stop();
        _player.Position = TimeSpan.Zero;
        IsPlaying = false;
        _timer.Stop();
        Changed?.Invoke();
    }

    /// <summary>
    /// Resets every field and raises Changed even when nothing was loaded.
    /// </summary>
    private void StopCurrent()
    {
        _generation++;
        _load?.Cancel();
        _load = null;
        _timer.Stop();
        if (_player is not null)
        {
            _player.MediaEnded -= PlayerEnded;
            _player.Close();
            _player = null;
        }
        IsLoading = false;
        IsPlaying = false;
        SourceUrl = null;
        Peaks = null;
        Error = null;
        Changed?.Invoke();
    }

    public void Shutdown() => StopCurrent();
    public string? SourceUrl { get; private set; }
    public bool IsLoading { get; private set; }
    public bool IsPlaying { get; private set; }
    public string? Error { get; private set; }
    public IReadOnlyList<double>? Peaks { get; private set; }
    public TimeSpan Position => _player?.Position ?? TimeSpan.Zero;
    /// <summary>
    /// Zero until the media reports a known length.
    /// </summary>
    public TimeSpan Duration => _player?.NaturalDuration.HasTimeSpan == true ? _player.NaturalDuration.TimeSpan : TimeSpan.Zero;
    public bool GameActive => _gameActive;
}

/*
 * Plays named UI sound effects from .wav or .mp3 files through WPF MediaPlayer, and synthesizes
 * short rising or falling voice cues through NAudio. A sound name resolves to a file by checking
 * next to the executable, then the source-tree Assets folder, then extracting an embedded pack
 * resource into the data cache folder, and the path that is found gets cached. Each started player
 * or output stays in a locked list until it ends, fails or Shutdown runs.
 */
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using NAudio.Wave;

namespace FenvaTra;

public static class SoundService
{
    /// <summary>
    /// Names in this set resolve to Assets/Sounds/&lt;name&gt;.wav; matching ignores case, so
    /// "ROOM_ENTER" also resolves.
    /// </summary>
    private static readonly HashSet<string> RoomWavNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "room_enter", "room_exit",
        "stg_launch", "stg_ready", "stg_notready",
        "stg_other_entered", "stg_other_left", "stg_other_ready", "stg_other_notready"
    };

    /// <summary>
    /// Names here resolve to Assets/&lt;name&gt;.mp3; a name in neither set yields no path and
    /// PlayEffect stays silent.
    /// </summary>
    private static readonly HashSet<string> Mp3Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "bip", "click", "hover"
    };

    /// <summary>
    /// Players still playing; every access locks the list itself, and entries leave it when
    /// playback ends or fails, or when Shutdown runs.
    /// </summary>
    private static readonly List<System.Windows.Media.MediaPlayer> Active = new();
    private static readonly Dictionary<string, string> CachedPaths = new(StringComparer.OrdinalIgnoreCase);

    internal static event Action<string>? EffectRequested;

    /// <summary>
    /// Volume is on a 0–100 scale: 35 becomes 0.35, 150 clamps to 1, and zero or less plays
    /// nothing. Under the test harness only EffectRequested fires. Any exception is swallowed.
    /// </summary>
    public static void PlayEffect(string soundName, double volume)
    {
        if (volume <= 0) return;
        if (App.IsTestHarness)
        {
            EffectRequested?.Invoke(soundName);
            return;
        }
        System.Windows.Media.MediaPlayer? player = null;
        try
        {
            var path = GetSoundPath(soundName);
            if (path is null || !File.Exists(path)) return;

            player = new System.Windows.Media.MediaPlayer { Volume = Math.Clamp(volume / 100.0, 0, 1) };
            player.MediaEnded += (_, _) =>
            {
                player.Close();
                lock (Active) Active.Remove(player);
            };
            player.MediaFailed += (_, _) =>
            {
                player.Close();
                lock (Active) Active.Remove(player);
            };
            // Registered before Open and Play, so if either throws, the catch below still finds
            // the entry and removes it.
            lock (Active) Active.Add(player);
            player.Open(new Uri(path, UriKind.Absolute));
            player.Play();
        }
        catch
        {
            player?.Close();
            if (player is not null) lock (Active) Active.Remove(player);
        }
    }

    public static void Play(double volume, string eventName = "Notification.Default")
        => PlayEffect("bip", volume);

    /// <summary>
    /// Snapshots and clears each list under its lock, then closes players and disposes cues outside
    /// the locks; handlers that fire later remove from an already-empty list.
    /// </summary>
    public static void Shutdown()
    {
        System.Windows.Media.MediaPlayer[] players;
        lock (Active)
        {
            players = Active.ToArray();
            Active.Clear();
        }
        WaveOutEvent[] cues;
        lock (ActiveCues)
        {
            cues = ActiveCues.ToArray();
            ActiveCues.Clear();
        }
        foreach (var player in players)
        {
            player.Close();
        }
        foreach (var cue in cues)
        {
            cue.Dispose();
        }
    }

    private static readonly List<WaveOutEvent> ActiveCues = new();

    /// <summary>
    /// When started is true the cue rises, and when it is false the cue falls; volume scales as in
    /// PlayEffect, and exceptions are swallowed.
    /// </summary>
    public static void PlayVoiceCue(bool started, double volume)
    {
        if (volume <= 0) return;
        WaveOutEvent? output = null;
        try
        {
            output = new WaveOutEvent { DesiredLatency = 80, Volume = (float)Math.Clamp(volume / 100.0, 0, 1) };
            output.Init(new VoiceCueProvider(started));
            output.PlaybackStopped += (_, _) =>
            {
                output.Dispose();
                lock (ActiveCues) ActiveCues.Remove(output);
            };
            lock (ActiveCues) ActiveCues.Add(output);
            output.Play();
        }
        catch
        {
            output?.Dispose();
            if (output is not null) lock (ActiveCues) ActiveCues.Remove(output);
        }
    }

    // Sweeping detune pairs read as ascending (entry) or descending (exit).
    private sealed class VoiceCueProvider(bool started) : IWaveProvider
    {
        private const int Rate = 44_100;
        /// <summary>
        /// 9,702 samples at 44,100 Hz is 0.22 seconds; once _position reaches it, Read returns 0
        /// and playback stops.
        /// </summary>
        private readonly int _total = 9_702;
        private int _position;

        public WaveFormat WaveFormat { get; } = new(Rate, 16, 1);

        /// <summary>
        /// Writes up to count/2 16-bit samples, fewer near the end: with 100 samples left and count
        /// 7,056, it writes 100 samples and returns 200 bytes.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            var samples = Math.Min(count / 2, _total - _position);
            for (var index = 0; index < samples; index++)
            {
                var progress = (double)_position / _total;
                // Linear fade-in over the first 4.5% of the cue, about 437 samples or 10 ms, then
                // held at 1.
                var attack = Math.Min(1, progress / 0.045);
                // Falls from 1 toward 0 as (1 − progress)^2.2, about 0.22 at the halfway point.
                var decay = Math.Pow(Math.Max(0, 1 - progress), 2.2);
                var envelope = attack * decay;
                // The rising cue sweeps 420→670 Hz and 840→1,020 Hz; the falling cue sweeps
                // 650→370 Hz and 325→290 Hz.
                var low = started ? 420 + 250 * progress : 650 - 280 * progress;
                var high = started ? 840 + 180 * progress : 325 - 35 * progress;
                var t = 2 * Math.PI * _position / Rate;
                // Peak amplitude is 0.12 + 0.045 = 0.165, so the scaled sample stays within about
                // ±5,400 and never overflows a short.
                var raw = (Math.Sin(t * low) * 0.12 + Math.Sin(t * high) * 0.045) * envelope;
                var sample = (short)(raw * 32767);
                buffer[offset + index * 2] = (byte)sample;
                buffer[offset + index * 2 + 1] = (byte)(sample >> 8);
                _position++;
            }
            return samples * 2;
        }
    }

    private static string? GetSoundPath(string soundName)
    {
        var isWav = RoomWavNames.Contains(soundName);
        if (!isWav && !Mp3Names.Contains(soundName)) return null;

        if (CachedPaths.TryGetValue(soundName, out var cached) && File.Exists(cached))
            return cached;

        var fileName = soundName + (isWav ? ".wav" : ".mp3");
        var packRelativePath = isWav ? $"Assets/Sounds/{fileName}" : $"Assets/{fileName}";
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;

        // 1. Assets next to the executable (dev / portable-friendly).
        var local = Path.Combine(baseDir, "Assets", isWav ? "Sounds" : "", fileName);
        if (File.Exists(local))
        {
            CachedPaths[soundName] = local;
            return local;
        }

        // 2. Source tree layout during development (bin/Debug/net8.0-windows -> project root).
        var devRelative = Path.Combine(baseDir, "..", "..", "..", "Assets", isWav ? "Sounds" : "", fileName);
        if (File.Exists(devRelative))
        {
            var resolved = Path.GetFullPath(devRelative);
            CachedPaths[soundName] = resolved;
            return resolved;
        }

        // 3. Pack resource fallback (embedded after a single-file publish).
        try
        {
            // Extraction goes to a cache folder under the launcher data directory; File.Create
            // overwrites any earlier copy of the same file.
            var cacheDir = Path.Combine(LauncherSettings.DataDirectory, "cache");
            Directory.CreateDirectory(cacheDir);
            var extractPath = Path.Combine(cacheDir, fileName);

            var uri = new Uri($"pack://application:,,,/FenvaTra;component/{packRelativePath}", UriKind.Absolute);
            var resource = Application.GetResourceStream(uri);
            if (resource is not null)
            {
                using var src = resource.Stream;
                using var dst = File.Create(extractPath);
                src.CopyTo(dst);
                CachedPaths[soundName] = extractPath;
                return extractPath;
            }
        }
        catch
        {
            // Fall through
        }

        return null;
    }
}

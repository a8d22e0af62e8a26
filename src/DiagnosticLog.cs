/*
 * Appends one-line, scrubbed entries to a UTC-dated log file in the launcher's data folder, all
 * under one lock. On the first write of each UTC day it deletes log files last written more than
 * seven days ago and forgets recent messages. An identical area and message pair is skipped for
 * five minutes, and once a file reaches 512 KiB it takes no more entries that day. Every failure
 * is swallowed, so logging cannot throw into callers.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace FenvaTra;

/// <summary>Small size-capped diagnostic logger. It never records authentication material.</summary>
internal static class DiagnosticLog
{
    private static readonly object Gate = new();
    private const long MaximumFileBytes = 512 * 1024;
    /// <summary>
    /// Starts at the default date, so the first write in a process runs the cleanup.
    /// </summary>
    private static DateOnly _retainedOn;
    private static readonly Dictionary<string, DateTime> Recent = new(StringComparer.Ordinal);

    public static string CurrentPath => Path.Combine(LauncherSettings.DataDirectory, "logs", $"launcher-{DateTime.UtcNow:yyyyMMdd}.log");

    public static void Debug(string area, string message) { }

    public static void Write(string area, string message)
    {
        try
        {
            lock (Gate)
            {
                var path = CurrentPath;
                var directory = Path.GetDirectoryName(path)!;
                Directory.CreateDirectory(directory);
                var day = DateOnly.FromDateTime(DateTime.UtcNow);
                if (_retainedOn != day)
                {
                    _retainedOn = day;
                    foreach (var file in Directory.EnumerateFiles(directory, "launcher-????????.log"))
                        if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-7)) File.Delete(file);
                    Recent.Clear();
                }
                var safeArea = Sanitize(area);
                var safeMessage = Sanitize(message);
                var key = safeArea + "\n" + safeMessage;
                if (Recent.TryGetValue(key, out var seen) && DateTime.UtcNow - seen < TimeSpan.FromMinutes(5)) return;
                // Clears the whole table at 128 keys instead of evicting single entries, which
                // keeps memory bounded.
                if (Recent.Count >= 128) Recent.Clear();
                Recent[key] = DateTime.UtcNow;
                if (File.Exists(path) && new FileInfo(path).Length >= MaximumFileBytes) return;
                File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} [{safeArea}] {safeMessage}\n", new System.Text.UTF8Encoding(false));
            }
        }
        catch { }
    }

    private static string Sanitize(string value)
    {
        var safe = value.ReplaceLineEndings(" ");
        // Rewrites key-value secrets; for example "password: abc&x" becomes
        // "password=[redacted]&x".
        safe = Regex.Replace(safe, @"(?i)(peer_token|auth_token|password|transport_secret|device_id)\s*[:=]\s*[^\s&]+", "$1=[redacted]");
        safe = Regex.Replace(safe, @"(?i)https?://[^\s]+", match =>
        {
            if (!Uri.TryCreate(match.Value, UriKind.Absolute, out var uri)) return "[url]";
            // Drops user info, query and fragment, keeping only the scheme, host, port and path.
            return new UriBuilder(uri) { UserName = "", Password = "", Query = "", Fragment = "" }.Uri.GetLeftPart(UriPartial.Path);
        });
        safe = Regex.Replace(safe, @"\b(?:\d{1,3}\.){3}\d{1,3}\b", "[address]");
        // Runs of 32 or more hex characters, such as the 64-character device hash, become [id].
        safe = Regex.Replace(safe, @"(?i)\b[a-f0-9]{32,}\b", "[id]");
        safe = Regex.Replace(safe, @"(?i)\b[\w.%+-]+@[\w.-]+\.[a-z]{2,}\b", "[email]");
        safe = Regex.Replace(safe, @"(?i)[a-z]:\\users\\[^\\\s]+", @"C:\Users\[user]");
        return safe.Length <= 700 ? safe : safe[..700] + "…";
    }
}

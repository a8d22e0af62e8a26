/*
 * Maintains the on-disk cache in the data directory's "cache" folder. A one-time migration deletes
 * ".tmp" partial downloads older than an hour from three folders, and it writes the version marker
 * to settings only when every deletion succeeded, so an incomplete run repeats on the next launch.
 * TrimToLimits gives each folder an age cap and a size cap through CleanCategory, removes aged
 * ".tmp" files, then has EnforceTotalBudget delete the oldest files across the whole cache.
 * ClearMedia empties the in-memory caches and deletes every file in the media folders. Every
 * deletion goes through TryDelete, which turns any exception into false.
 */
using System.IO;

namespace FenvaTra;

internal static class CacheMaintenance
{
    public static void MigrateOldMediaCache(LauncherSettings settings)
    {
        // A matching marker means an earlier launch finished the migration, so the scan is
        // skipped.
        if (settings.LastCacheVersion == "4.0.2-media-v1") return;
        string cache = Path.Combine(LauncherSettings.DataDirectory, "cache");
        // A failed delete, an IOException or an UnauthorizedAccessException sets this to false,
        // which leaves the marker unwritten.
        bool migrationComplete = true;
        try
        {
            foreach (string name in new[] { "avatars", "media", "gif-previews" })
            {
                string directory = Path.Combine(cache, name);
                if (!Directory.Exists(directory)) continue;
                // A previous launch can be terminated while filling a few entries. Remove only
                // aged orphan transfer files; fresh files under normal concurrent use are kept.
                foreach (string orphan in Directory.EnumerateFiles(directory, "*.tmp", SearchOption.AllDirectories))
                    if (File.GetLastWriteTimeUtc(orphan) < DateTime.UtcNow.AddHours(-1) && !TryDelete(orphan))
                        migrationComplete = false;
            }
        }
        catch (IOException) { migrationComplete = false; }
        catch (UnauthorizedAccessException) { migrationComplete = false; }

        if (migrationComplete)
        {
            settings.LastCacheVersion = "4.0.2-media-v1";
            settings.Save();
        }
        else DiagnosticLog.Write("media", "Some legacy image cache entries could not be removed; migration will retry next launch.");
    }

    /// <summary>
    /// Returns only the count of files actually removed. Files that cannot be deleted stay on disk,
    /// and the "*" pattern also matches ".tmp" files.
    /// </summary>
    public static int ClearMedia()
    {
        AnimatedMedia.ClearMemoryCache();
        AudioMedia.ClearMemoryCache();
        string cache = Path.Combine(LauncherSettings.DataDirectory, "cache");
        int deleted = 0;
        foreach (string name in new[] { "avatars", "gif-previews", "giphy", "media", "audio", "twemoji" })
        {
            string directory = Path.Combine(cache, name);
            if (!Directory.Exists(directory)) continue;
            foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
                if (TryDelete(file)) deleted++;
        }
        return deleted;
    }

    public static void TrimToLimits()
    {
        string cache = Path.Combine(LauncherSettings.DataDirectory, "cache");
        try
        {
            Directory.CreateDirectory(cache);
            // TimeSpan.MaxValue means avatars have no age limit, so only the 24 MiB size cap
            // applies to them.
            CleanCategory(Path.Combine(cache, "avatars"), TimeSpan.MaxValue, 24L * 1024 * 1024);
            CleanCategory(Path.Combine(cache, "gif-previews"), TimeSpan.FromHours(3), 16L * 1024 * 1024);
            CleanCategory(Path.Combine(cache, "giphy"), TimeSpan.FromHours(3), 4L * 1024 * 1024);
            // Messages can be delayed, edited or revisited, so keep downloaded media
            // for a while with a bounded recency trim.
            CleanCategory(Path.Combine(cache, "media"), TimeSpan.FromHours(12), 64L * 1024 * 1024);
            CleanCategory(Path.Combine(cache, "audio"), TimeSpan.FromHours(12), 64L * 1024 * 1024);
            CleanCategory(Path.Combine(cache, "twemoji"), TimeSpan.FromDays(30), 24L * 1024 * 1024);
            // Leave a fresh transfer alone; remove only genuine orphaned partial files.
            foreach (string orphan in Directory.EnumerateFiles(cache, "*.tmp", SearchOption.AllDirectories))
                if (File.GetLastWriteTimeUtc(orphan) < DateTime.UtcNow.AddHours(-1)) TryDelete(orphan);
            // The category caps add up to 196 MiB, which is more than this 96 MiB budget, so this
            // pass can delete further files that each folder's own limit allowed.
            EnforceTotalBudget(cache, 96L * 1024 * 1024);
        }
        catch (Exception exception) { CrashReporter.Write("Cache migration", exception); }
    }

    private static void CleanCategory(string directory, TimeSpan maximumAge, long maximumBytes)
    {
        if (!Directory.Exists(directory)) return;
        // TimeSpan.MaxValue is handled on its own because DateTime.UtcNow minus it would throw. A
        // cutoff of DateTime.MinValue means no file counts as too old.
        DateTime cutoff = maximumAge == TimeSpan.MaxValue ? DateTime.MinValue : DateTime.UtcNow - maximumAge;
        // Skips ".tmp" files so that transfers in progress are neither counted nor deleted.
        // Sorting oldest first makes the size loop remove the least recently written files first.
        var files = new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories)
            .Where(file => !file.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            .OrderBy(file => file.LastWriteTimeUtc).ToList();
        foreach (FileInfo old in files.Where(file => file.LastWriteTimeUtc < cutoff)) TryDelete(old.FullName);
        files = files.Where(file => file.Exists).ToList();
        long size = files.Sum(file => file.Length);
        foreach (FileInfo file in files)
        {
            // For example, with 30 MiB present and a 24 MiB limit, the oldest files are deleted
            // until the total is at most 24 MiB. A failed delete leaves the total unchanged, and
            // the loop moves on to the next file.
            if (size <= maximumBytes) break;
            long bytes = file.Length;
            if (TryDelete(file.FullName)) size -= bytes;
        }
    }

    private static void EnforceTotalBudget(string cache, long maximumBytes)
    {
        // Skips ".tmp" files and "Happy-Birfbday.mp3", in any letter case, but only when it sits
        // directly in the cache root; a file of that name in a subfolder can still be deleted.
        var files = new DirectoryInfo(cache).EnumerateFiles("*", SearchOption.AllDirectories)
            .Where(file => !file.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) &&
                !(file.DirectoryName?.Equals(cache, StringComparison.OrdinalIgnoreCase) == true &&
                  file.Name.Equals("Happy-Birfbday.mp3", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(file => file.LastWriteTimeUtc).ToList();
        long size = files.Sum(file => file.Length);
        foreach (FileInfo file in files)
        {
            if (size <= maximumBytes) break;
            long bytes = file.Length;
            if (TryDelete(file.FullName)) size -= bytes;
        }
    }

    private static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch { return false; }
    }
}

/*
 * Moves a legacy logs directory tree into the current root's logs directory without overwriting
 * any file, and writes a marker file once every entry has moved. MigrateLogs checks for reparse
 * points and creates the target. It then hands off to the recursive MoveDirectory, which reports
 * whether the whole tree was emptied; only then are the emptied legacy directories removed.
 */
using System.IO;

namespace FenvaTra;

internal static class ProductDataMigration
{
    /// <summary>
    /// Returns true when there is no legacy logs folder or the move finished. It returns false on a
    /// reparse point, a partial move or an I/O, access or security failure, and any unmoved files
    /// stay in place for a later call.
    /// </summary>
    internal static bool MigrateLogs(string legacyRoot, string currentRoot)
    {
        var source = Path.Combine(legacyRoot, "logs");
        var target = Path.Combine(currentRoot, "logs");
        try
        {
            if (!Directory.Exists(source)) return true;
            if ((File.GetAttributes(legacyRoot) & FileAttributes.ReparsePoint) != 0 ||
                (File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) return false;
            Directory.CreateDirectory(target);
            // Checked after CreateDirectory because an existing target may itself be a reparse
            // point.
            if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) return false;
            var complete = MoveDirectory(source, target);
            if (complete)
            {
                TryRemoveEmpty(source);
                TryRemoveEmpty(legacyRoot);
                File.WriteAllText(Path.Combine(currentRoot, "log-migration-v4.0.4.complete"),
                    "Legacy logs migrated without overwriting canonical files.\n");
            }
            return complete;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Moves files first, then recurses into subdirectories. A failing entry is recorded and
    /// skipped so the rest still move, and the result is true only if nothing failed and source is
    /// now empty.
    /// </summary>
    private static bool MoveDirectory(string source, string target)
    {
        var complete = true;
        foreach (var file in Directory.EnumerateFiles(source))
        {
            try
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) { complete = false; continue; }
                var destination = Path.Combine(target, Path.GetFileName(file));
                // On a name clash the file gets the first 12 hex characters of its SHA-256, so
                // app.log becomes app.legacy-<12 hex>.log.
                if (File.Exists(destination))
                {
                    var sourceHash = Hash(file);
                    destination = Path.Combine(target, Path.GetFileNameWithoutExtension(file)
                        + ".legacy-" + sourceHash[..12] + Path.GetExtension(file));
                    if (File.Exists(destination))
                    {
                        // Identical content already sits under the hashed name, so the legacy copy
                        // is dropped rather than duplicated; otherwise a GUID name avoids the
                        // second clash.
                        if (Hash(destination) == sourceHash) { File.Delete(file); continue; }
                        destination = Path.Combine(target, Path.GetFileNameWithoutExtension(file)
                            + ".legacy-" + Guid.NewGuid().ToString("N") + Path.GetExtension(file));
                    }
                }
                File.Move(file, destination);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                complete = false;
            }
        }
        foreach (var directory in Directory.EnumerateDirectories(source))
        {
            try
            {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) { complete = false; continue; }
                var child = Path.Combine(target, Path.GetFileName(directory));
                Directory.CreateDirectory(child);
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) { complete = false; continue; }
                if (!MoveDirectory(directory, child)) complete = false;
                TryRemoveEmpty(directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                complete = false;
            }
        }
        return complete && !Directory.EnumerateFileSystemEntries(source).Any();
    }

    /// <summary>
    /// Lowercase hex SHA-256 is 64 characters, so the 12-character slice above always fits.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static void TryRemoveEmpty(string directory)
    {
        if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
            Directory.Delete(directory);
    }
}

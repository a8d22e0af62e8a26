/*
 * Checks a JSON update manifest served beside the configured API URL, downloads the installer it
 * names, and hands that installer to a separate updater helper. CheckAsync fetches the manifest
 * under a size limit, validates it, and returns it only when its stable version is newer than the
 * running one. DownloadAsync runs one download at a time: it prunes stale files, checks disk
 * space, and streams to a temporary .download file while enforcing the declared size. It then
 * verifies the SHA-256 and renames the file to a unique final name. BeginInstall checks that this
 * path lies in the updates folder, then starts a uniquely named copy of the helper.
 */
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvaTra;

/// <summary>
/// The JSON uses snake_case names; Version is not read from the JSON but is set by CheckAsync from
/// StableVersion.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("stable_version")]
    public string StableVersion { get; set; } = "";
    [JsonPropertyName("preview_version")]
    public string PreviewVersion { get; set; } = "";
    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
    [JsonPropertyName("release_notes")]
    public string ReleaseNotes { get; set; } = "";
    [JsonPropertyName("release_notes_url")]
    public string ReleaseNotesUrl { get; set; } = "";
    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; set; }

    [JsonIgnore]
    public Version Version { get; set; } = new(0, 0, 0);
}

internal static class UpdateService
{
    /// <summary>
    /// One shared client with redirects turned off, so a 3xx answer fails EnsureSuccessStatusCode;
    /// the timeout is 15 minutes.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// Allows one download at a time; a second caller waits until the first finishes or fails.
    /// </summary>
    private static readonly SemaphoreSlim DownloadGate = new(1, 1);
    private const int ManifestLimit = 256 * 1024;

    /// <summary>
    /// Returns the manifest only when its stable version is newer than the running version, and
    /// null otherwise; bad data throws InvalidDataException.
    /// </summary>
    public static async Task<UpdateManifest?> CheckAsync(LauncherSettings settings, CancellationToken token = default)
    {
        var apiBase = new Uri(settings.ApiUrl);
        var builder = new UriBuilder(new Uri(apiBase, "update.json"))
        {
            Query = $"t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"
        };
        Uri uri = builder.Uri;
        // Checked on the final URL, so an http ApiUrl throws before any request is sent.
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("The update manifest URL must use HTTPS.");
        using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // Rejects early when the server announces a large body; the loop below enforces the limit
        // even when no length is sent.
        if (response.Content.Headers.ContentLength > ManifestLimit)
            throw new InvalidDataException("The update manifest is unexpectedly large.");
        await using var content = await response.Content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        var block = new byte[8192];
        int read;
        while ((read = await content.ReadAsync(block, token)) > 0)
        {
            // For example, 258,000 bytes buffered plus an 8,192-byte block exceeds 262,144 and
            // throws before the block is written.
            if (buffer.Length + read > ManifestLimit)
                throw new InvalidDataException("The update manifest is unexpectedly large.");
            await buffer.WriteAsync(block.AsMemory(0, read), token);
        }
        buffer.Position = 0;
        var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(
            buffer,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
            token) ?? throw new InvalidDataException("The update manifest is empty.");
        if (!Version.TryParse(manifest.StableVersion, out var parsed))
            throw new InvalidDataException("The update manifest contains an invalid version.");
        ValidateManifest(manifest);
        manifest.Version = parsed;
        return parsed > AppInfo.CurrentVersion ? manifest : null;
    }

    public static async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double> progress, CancellationToken token)
    {
        await DownloadGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var directory = Path.Combine(LauncherSettings.DataDirectory, "updates");
            Directory.CreateDirectory(directory);
            // Files older than two days are removed before each download.
            CleanupOldDownloads(directory);
            EnsureDiskSpace(directory, manifest.SizeBytes);
            return await DownloadOnceAsync(manifest, new Uri(manifest.DownloadUrl), directory, progress, token).ConfigureAwait(false);
        }
        finally
        {
            DownloadGate.Release();
        }
    }

    /// <summary>
    /// A fresh GUID in each final name keeps downloads from colliding. Bytes go to a ".download"
    /// file that is renamed only after the size and hash checks pass.
    /// </summary>
    private static async Task<string> DownloadOnceAsync(UpdateManifest manifest, Uri uri, string directory, IProgress<double> progress, CancellationToken token)
    {
        var finalPath = Path.Combine(
            directory,
            $"MechCommander-Online-{manifest.Version}-{Guid.NewGuid():N}-Setup.exe");
        var temporaryPath = finalPath + ".download";
        try
        {
            using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // Compared only when both the manifest and the response give a size.
            if (manifest.SizeBytes > 0 && response.Content.Headers.ContentLength is { } advertisedSize &&
                advertisedSize != manifest.SizeBytes)
                throw new InvalidDataException(
                    $"The hosted update is {advertisedSize:N0} bytes, but update.json declares {manifest.SizeBytes:N0}. Regenerate update.json from this exact setup EXE before publishing.");
            // Progress is measured against the declared size, else the response length, else 0,
            // which turns off progress reports.
            var expected = manifest.SizeBytes > 0 ? manifest.SizeBytes : response.Content.Headers.ContentLength ?? 0;
            await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
            await using (var target = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                128 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                var bytes = new byte[128 * 1024];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(bytes, token).ConfigureAwait(false)) > 0)
                {
                    // checked makes a running total past long.MaxValue throw instead of wrapping.
                    received = checked(received + read);
                    if (manifest.SizeBytes > 0 && received > manifest.SizeBytes)
                        throw new InvalidDataException("The update is larger than its manifest declares.");
                    await target.WriteAsync(bytes.AsMemory(0, read), token).ConfigureAwait(false);
                    // Receiving 50 MB of 200 MB expected reports 25; the report is capped at 100
                    // if more arrives than the response length announced.
                    if (expected > 0) progress.Report(Math.Min(100, received * 100.0 / expected));
                }
                await target.FlushAsync(token).ConfigureAwait(false);
                // A short stream still ends the loop normally, so completeness is checked here
                // when a size is declared.
                if (manifest.SizeBytes > 0 && received != manifest.SizeBytes)
                    throw new InvalidDataException("The update download is incomplete.");
            }
            await using var hashStream = new FileStream(
                temporaryPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                128 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(hashStream, token).ConfigureAwait(false));
            if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded update failed its SHA-256 integrity check.");
            // Closed before the rename because the open handle does not share delete access, which
            // File.Move needs.
            hashStream.Close();
            File.Move(temporaryPath, finalPath, overwrite: false);
            progress.Report(100);
            return finalPath;
        }
        catch
        {
            // On any failure, including cancellation, the partial file is deleted; delete errors
            // are ignored and the original exception is rethrown.
            try { File.Delete(temporaryPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Requires the full path to lie inside the updates folder; the trailing separator keeps a
    /// sibling such as "updates2\x.exe" from matching by prefix.
    /// </summary>
    public static void BeginInstall(string installerPath)
    {
        var updatesDirectory = Path.GetFullPath(Path.Combine(LauncherSettings.DataDirectory, "updates"))
                               + Path.DirectorySeparatorChar;
        var fullInstallerPath = Path.GetFullPath(installerPath);
        if (!fullInstallerPath.StartsWith(updatesDirectory, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetExtension(fullInstallerPath).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The staged installer path is not valid.");
        var helper = Path.Combine(AppContext.BaseDirectory, "CALTATRAUpdater.exe");
        if (!File.Exists(helper))
            throw new FileNotFoundException("The updater helper is missing. Reinstall MechCommander Online once to repair it.", helper);
        // The helper runs from a uniquely named copy in the updates folder; cleanup later deletes
        // such copies once they are more than two days old.
        var agent = Path.Combine(
            Path.GetDirectoryName(fullInstallerPath)!,
            $"McoUpdateAgent-{Guid.NewGuid():N}.exe");
        File.Copy(helper, agent, overwrite: false);
        var startInfo = new ProcessStartInfo
        {
            FileName = agent,
            UseShellExecute = false
        };
        // Arguments in order: this process id, the installer path, and this executable's path,
        // falling back to FenvaTra.exe in the base folder. If no process starts, the copy is
        // deleted before throwing.
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add(installerPath);
        startInfo.ArgumentList.Add(Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "FenvaTra.exe"));
        if (Process.Start(startInfo) is null)
        {
            File.Delete(agent);
            throw new InvalidOperationException("The updater helper could not be started.");
        }
    }

    /// <summary>
    /// Rejects a download URL that is not absolute HTTPS or that carries credentials or a fragment,
    /// a hash that is not 64 hex digits (32 bytes), and a negative or oversized size. A size of 0
    /// passes and later skips every size check.
    /// </summary>
    private static void ValidateManifest(UpdateManifest manifest)
    {
        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length > 0 ||
            uri.Fragment.Length > 0)
            throw new InvalidDataException("The update download URL must use HTTPS without credentials or fragments.");
        if (manifest.Sha256 is not { Length: 64 } || manifest.Sha256.Any(value => !Uri.IsHexDigit(value)))
            throw new InvalidDataException("The update is missing a valid SHA-256 integrity value.");
        // The upper bound keeps size * 2 + 128 MiB in EnsureDiskSpace inside long range.
        if (manifest.SizeBytes < 0 || manifest.SizeBytes > long.MaxValue / 3)
            throw new InvalidDataException("The update size is invalid.");
    }

    /// <summary>
    /// Needs twice the size plus 128 MiB free on the drive holding the directory, so a 300 MiB
    /// update needs 728 MiB. Skipped when the size is 0 or the drive root cannot be found.
    /// </summary>
    private static void EnsureDiskSpace(string directory, long size)
    {
        if (size <= 0) return;
        var root = Path.GetPathRoot(Path.GetFullPath(directory));
        if (root is null) return;
        var required = checked(size * 2 + 128L * 1024 * 1024);
        if (new DriveInfo(root).AvailableFreeSpace < required)
            throw new IOException("There is not enough free disk space to download and install this update.");
    }

    public static void CleanupOldDownloads()
    {
        var directory = Path.Combine(LauncherSettings.DataDirectory, "updates");
        if (!Directory.Exists(directory)) return;
        CleanupOldDownloads(directory);
    }

    /// <summary>
    /// Deletes matching partial downloads, helper copies and setup files whose last write is more
    /// than two days old; every error is ignored.
    /// </summary>
    private static void CleanupOldDownloads(string directory)
    {
        try
        {
            var cutoff = DateTime.UtcNow.AddDays(-2);
            foreach (var path in Directory.EnumerateFiles(directory)
                .Where(path =>
                    (path.EndsWith(".download", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetFileName(path).StartsWith("CALTATRAUpdater-", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetFileName(path).StartsWith("McoUpdateAgent-", StringComparison.OrdinalIgnoreCase) ||
                    (Path.GetFileName(path).StartsWith("MechCommander-Online-", StringComparison.OrdinalIgnoreCase) &&
                     path.EndsWith("-Setup.exe", StringComparison.OrdinalIgnoreCase))) &&
                         File.GetLastWriteTimeUtc(path) < cutoff))
            {
                try { File.Delete(path); } catch { }
            }
        }
        catch { }
    }

    private static HttpClient CreateClient()
    {
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
        return client;
    }
}

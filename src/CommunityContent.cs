/*
 * Fetches a community catalogue, reports each package's install state, and installs or uninstalls
 * its files under the folder of the configured game executable. Install first downloads every file
 * into a private staging folder and checks each file's size and SHA-256. Only then does it copy
 * the files and record each file's package, version and hash in an ownership JSON file. Status and
 * uninstall read those records, and uninstall deletes a file only while its content still matches
 * the recorded hash. Writes to the ownership file take the static OwnershipGate.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace FenvaTra;

/// <summary>
/// The community catalogue (community.json beside ApiUrl) and the files this launcher installs into the
/// game folder. Ownership of each installed file is kept in community-files.json in the data folder.
/// </summary>
internal sealed class CommunityContent(LauncherSettings settings, HttpClient? http)
{
    /// <summary>
    /// Catalogue bodies are buffered up to 1,048,576 bytes; LoadIntoBufferAsync throws on a larger
    /// body.
    /// </summary>
    private const int CatalogueLimit = 1024 * 1024;
    private static readonly HttpClient SharedClient = CreateClient();
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly object OwnershipGate = new();
    /// <summary>
    /// A client passed in replaces SharedClient, and with it the no-redirect handler, the timeout
    /// and the user agent that CreateClient sets.
    /// </summary>
    private readonly HttpClient _http = http ?? SharedClient;

    private sealed record OwnedFile(string PackageId, string Version, string Sha256);

    private static string OwnershipPath => Path.Combine(LauncherSettings.DataDirectory, "community-files.json");

    /// <summary>
    /// Path.GetFullPath throws on an empty path; StatusAsync and InstallAsync check
    /// HasValidGamePath before reading this.
    /// </summary>
    private string GameFolder => Path.GetDirectoryName(Path.GetFullPath(settings.GamePath))!;

    public string GamePath => settings.GamePath ?? "";

    public bool HasValidGamePath => settings.IsGamePathValid();

    public void SetGamePath(string exe)
    {
        var previous = settings.GamePath;
        settings.GamePath = exe;
        // An invalid choice is rolled back before the throw, so the shared settings object never
        // keeps it and nothing is saved.
        if (!settings.IsGamePathValid())
        {
            settings.GamePath = previous;
            throw new ArgumentException("Choose CALTATRA.EXE or MC.EXE in your game folder.");
        }
        settings.Save();
    }

    public async Task<IReadOnlyList<CommunityPackage>> LoadAsync(string kind, CancellationToken token)
    {
        var uri = new UriBuilder(new Uri(new Uri(settings.ApiUrl), "community.json"))
        {
            Query = $"t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"
        }.Uri;
        // Settings also accept plain HTTP on a loopback host, but the catalogue itself is refused
        // unless it is fetched over HTTPS.
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("The community catalogue URL must use HTTPS.");
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await response.Content.LoadIntoBufferAsync(CatalogueLimit, token);
        await using var content = await response.Content.ReadAsStreamAsync(token);
        var packages = await JsonSerializer.DeserializeAsync<List<CommunityPackage>>(content, JsonOptions, token) ?? [];
        // Packages of other kinds are dropped (case is ignored), a missing description becomes
        // empty, and a thumbnail that is not an absolute HTTPS URL is removed.
        return packages
            .Where(package => string.Equals(package.Kind, kind, StringComparison.OrdinalIgnoreCase))
            .Select(package => package with
            {
                Description = package.Description ?? "",
                Thumbnail = IsHttps(package.Thumbnail) ? package.Thumbnail : null
            })
            .ToList();
    }

    /// <summary>"Set game path", "Available", "Update available" or "Installed".</summary>
    public Task<string> StatusAsync(CommunityPackage package, CancellationToken token) => Task.Run(() =>
    {
        if (!HasValidGamePath) return "Set game path";
        var ownership = LoadOwnership();
        var game = GameFolder;
        // A file counts as installed only when it has a record with this package id and its target
        // file exists; its content is not hashed here.
        var owned = package.Files
            .Select(file => ownership.GetValueOrDefault(file.OwnershipKey) is { } record &&
                            record.PackageId == package.Id && File.Exists(TargetPath(game, file)) ? record : null)
            .OfType<OwnedFile>()
            .ToList();
        if (owned.Count == 0) return "Available";
        // Example: with 3 files and 2 owned, the result is Update available. It is the same with
        // all 3 owned when any record's version is older than package.Version.
        return owned.Count < package.Files.Count || owned.Any(record => IsNewer(package.Version, record.Version))
            ? "Update available"
            : "Installed";
    }, token);

    /// <summary>Downloads every file into a staging folder and checks its size and SHA-256; only then copies them into the game folder.</summary>
    public async Task InstallAsync(CommunityPackage package, IProgress<string> progress, CancellationToken token)
    {
        if (!HasValidGamePath) throw new InvalidOperationException("Choose your game executable first.");
        var game = GameFolder;
        // Target paths are computed before any download, so an unsafe destination fails with
        // InvalidDataException before any network or disk work.
        var targets = package.Files.Select(file => TargetPath(game, file)).ToList();
        var staging = Path.Combine(AppInfo.PrivateTempDirectory, "community-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            for (var i = 0; i < package.Files.Count; i++)
            {
                progress.Report($"Downloading {package.Files[i].Name} ({i + 1}/{package.Files.Count})…");
                // Each staged file is named by its index, so catalogue names never become staging
                // paths.
                await DownloadAsync(package.Files[i], Path.Combine(staging, i.ToString()), token);
            }
            progress.Report("Installing…");
            await Task.Run(() =>
            {
                // The copies and the ownership update run under OwnershipGate, so they don't
                // interleave with an uninstall or another install rewriting community-files.json.
                lock (OwnershipGate)
                {
                    var ownership = LoadOwnership();
                    for (var i = 0; i < package.Files.Count; i++)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(targets[i])!);
                        File.Copy(Path.Combine(staging, i.ToString()), targets[i], overwrite: true);
                        ownership[package.Files[i].OwnershipKey] = new OwnedFile(package.Id, package.Version, package.Files[i].Sha256);
                    }
                    SaveOwnership(ownership);
                }
            }, token);
        }
        finally
        {
            // The staging folder is removed after success, failure or cancellation; an IOException
            // while deleting it is ignored.
            try { Directory.Delete(staging, true); } catch (IOException) { }
        }
    }

    /// <summary>Deletes the package's files that this launcher installed and that still hold what it installed.</summary>
    public Task<int> UninstallAsync(CommunityPackage package, CancellationToken token) => Task.Run(() =>
    {
        lock (OwnershipGate)
        {
            var ownership = LoadOwnership();
            var game = GameFolder;
            var removed = 0;
            foreach (var file in package.Files)
            {
                if (ownership.GetValueOrDefault(file.OwnershipKey) is not { } record || record.PackageId != package.Id) continue;
                var target = TargetPath(game, file);
                // A file whose hash has changed, or that is already gone, is left alone and not
                // counted, but its ownership record is still removed below.
                if (File.Exists(target) && HashFile(target).Equals(record.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(target);
                    removed++;
                }
                ownership.Remove(file.OwnershipKey);
            }
            SaveOwnership(ownership);
            return removed;
        }
    }, token);

    private async Task DownloadAsync(CommunityFile file, string path, CancellationToken token)
    {
        if (!IsHttps(file.Url)) throw new InvalidDataException($"{file.Name} must be downloaded over HTTPS.");
        using var response = await _http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long received = 0;
        await using (var source = await response.Content.ReadAsStreamAsync(token))
        await using (var target = File.Create(path))
        {
            var block = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(block, token)) > 0)
            {
                received += read;
                // The loop stops once more than file.Size bytes have arrived, and that block is
                // neither hashed nor written. Example: with Size 100,000 and a 163,840-byte body,
                // the second block brings received to 163,840, and the check below throws.
                if (received > file.Size) break;
                hash.AppendData(block, 0, read);
                await target.WriteAsync(block.AsMemory(0, read), token);
            }
        }
        if (received != file.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{file.Name} failed its size and SHA-256 check; nothing was changed in the game folder.");
    }

    /// <summary>Destination/Name under the game folder; rooted paths and ".." are refused.</summary>
    private static string TargetPath(string game, CommunityFile file)
    {
        var relative = Path.Combine(file.Destination, file.Name);
        // Path.Combine would drop Destination if Name were rooted, so both parts are checked. ".."
        // is refused only as a whole segment after splitting on / and \, so a name like a..b
        // passes.
        if (Path.IsPathRooted(file.Destination) || Path.IsPathRooted(file.Name) || relative.Split('/', '\\').Contains(".."))
            throw new InvalidDataException($"{file.Name} has an unsafe destination.");
        return Path.Combine(game, relative);
    }

    private static bool IsHttps(Uri? uri) => uri is not null && uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>Compares as System.Version when both parse, else ordinally.</summary>
    private static bool IsNewer(string available, string installed) =>
        Version.TryParse(available, out var a) && Version.TryParse(installed, out var b)
            ? a > b
            : string.CompareOrdinal(available, installed) > 0;

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// The map is rebuilt with an ignore-case comparer. A missing file or a JSON null gives an
    /// empty map.
    /// </summary>
    private static Dictionary<string, OwnedFile> LoadOwnership() => new(
        File.Exists(OwnershipPath)
            ? JsonSerializer.Deserialize<Dictionary<string, OwnedFile>>(File.ReadAllText(OwnershipPath)) ?? []
            : [],
        StringComparer.OrdinalIgnoreCase);

    private static void SaveOwnership(Dictionary<string, OwnedFile> ownership)
    {
        Directory.CreateDirectory(LauncherSettings.DataDirectory);
        var temporary = OwnershipPath + ".tmp";
        // The JSON is written to a temporary file and moved over the old one, so a failed write
        // leaves the previous ownership file intact.
        File.WriteAllText(temporary, JsonSerializer.Serialize(ownership));
        File.Move(temporary, OwnershipPath, true);
    }

    private static HttpClient CreateClient()
    {
        // Redirects are not followed: a 3xx reply fails EnsureSuccessStatusCode, so content comes
        // only from the URL that passed the HTTPS check.
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
        return client;
    }
}

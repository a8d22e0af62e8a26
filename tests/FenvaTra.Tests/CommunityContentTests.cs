using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenvaTra.Tests;

[Collection("DataDirectory")]
public sealed class CommunityContentTests : DataDirectoryTest
{
    private readonly Dictionary<string, byte[]> _served = new();
    private readonly LauncherSettings _settings = new() { ApiUrl = "https://hub.test/api/chat_api.php" };
    private readonly string _game;
    private readonly CommunityContent _content;

    public CommunityContentTests()
    {
        _game = Path.Combine(Root, "game");
        Directory.CreateDirectory(_game);
        _settings.GamePath = Path.Combine(_game, "CALTATRA.EXE");
        File.WriteAllText(_settings.GamePath, "exe");
        _content = new CommunityContent(_settings, new HttpClient(new Handler(_served)));
    }

    [Fact]
    public async Task CatalogueIsFilteredByKindWithDescriptionAndHttpsThumbnail()
    {
        var river = await PublishAsync("1.0", ("data/missions", "RIVER.FIT", "river"));
        Assert.Equal(("river", "1.0", ""), (river.Id, river.Version, river.Description));
        Assert.Null(river.Thumbnail);
        var file = Assert.Single(river.Files);
        Assert.Equal(("data/missions", "RIVER.FIT", 5L), (file.Destination, file.Name, file.Size));
        Assert.Equal("https://hub.test/files/RIVER.FIT", file.Url.AbsoluteUri);

        var tank = Assert.Single(await _content.LoadAsync("mods", default));
        Assert.Equal("Heavy", tank.Description);
        Assert.Equal("https://hub.test/tank.png", tank.Thumbnail?.AbsoluteUri);
    }

    [Fact]
    public async Task InstallPlacesBothFilesThenStatusGoesInstalledAndUpdateAvailable()
    {
        var river = await PublishAsync("1.2.0", ("data/missions", "RIVER.FIT", "river"), ("", "RIVER.TXT", "notes"));
        Assert.Equal("Available", await _content.StatusAsync(river, default));

        var steps = new Steps();
        await _content.InstallAsync(river, steps, default);
        Assert.Equal("river", File.ReadAllText(Path.Combine(_game, "data", "missions", "RIVER.FIT")));
        Assert.Equal("notes", File.ReadAllText(Path.Combine(_game, "RIVER.TXT")));
        Assert.Contains("Downloading RIVER.TXT (2/2)…", steps);
        Assert.Equal("Installed", await _content.StatusAsync(river, default));

        var newer = await PublishAsync("1.10.0", ("data/missions", "RIVER.FIT", "river"), ("", "RIVER.TXT", "notes"));
        Assert.Equal("Update available", await _content.StatusAsync(newer, default));
    }

    [Fact]
    public async Task BadHashAndParentDestinationAreRefusedLeavingGameFolderUnchanged()
    {
        var river = await PublishAsync("1.0", ("data", "RIVER.FIT", "river"), ("", "RIVER.TXT", "notes"));
        _served["/files/RIVER.TXT"] = Encoding.UTF8.GetBytes("notez");
        await Assert.ThrowsAsync<InvalidDataException>(() => _content.InstallAsync(river, new Steps(), default));

        var escape = await PublishAsync("1.0", ("../outside", "RIVER.FIT", "river"));
        await Assert.ThrowsAsync<InvalidDataException>(() => _content.InstallAsync(escape, new Steps(), default));

        Assert.Equal([_settings.GamePath], Directory.GetFileSystemEntries(_game, "*", SearchOption.AllDirectories));
        Assert.False(Directory.Exists(Path.Combine(Root, "outside")));
    }

    [Fact]
    public async Task UninstallRemovesOwnedFilesButKeepsOneTheUserChanged()
    {
        var river = await PublishAsync("1.0", ("data", "RIVER.FIT", "river"), ("", "RIVER.TXT", "notes"));
        await _content.InstallAsync(river, new Steps(), default);
        File.WriteAllText(Path.Combine(_game, "RIVER.TXT"), "my notes");

        Assert.Equal(1, await _content.UninstallAsync(river, default));
        Assert.False(File.Exists(Path.Combine(_game, "data", "RIVER.FIT")));
        Assert.Equal("my notes", File.ReadAllText(Path.Combine(_game, "RIVER.TXT")));
        Assert.Equal("Available", await _content.StatusAsync(river, default));
    }

    [Fact]
    public async Task NoValidGamePathAsksToSetIt()
    {
        var river = await PublishAsync("1.0", ("", "RIVER.TXT", "notes"));
        _settings.GamePath = Path.Combine(_game, "OTHER.EXE");
        Assert.Equal("Set game path", await _content.StatusAsync(river, default));
    }

    /// <summary>Serves a catalogue with one "maps" package of these files and one "mods" package, and returns the maps package.</summary>
    private async Task<CommunityPackage> PublishAsync(string version, params (string Destination, string Name, string Text)[] files)
    {
        foreach (var file in files) _served["/files/" + file.Name] = Encoding.UTF8.GetBytes(file.Text);
        _served["/api/community.json"] = JsonSerializer.SerializeToUtf8Bytes(new object[]
        {
            new
            {
                id = "river", name = "River", version, kind = "maps", thumbnail = "http://hub.test/river.png",
                files = files.Select(file => new
                {
                    name = file.Name, destination = file.Destination, url = "https://hub.test/files/" + file.Name,
                    size = Encoding.UTF8.GetByteCount(file.Text),
                    sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(file.Text)))
                })
            },
            new { id = "tank", name = "Tank", version = "2.0", description = "Heavy", kind = "mods", thumbnail = "https://hub.test/tank.png", files = Array.Empty<object>() }
        });
        return Assert.Single(await _content.LoadAsync("maps", default));
    }

    private sealed class Steps : List<string>, IProgress<string>
    {
        public void Report(string value) => Add(value);
    }

    private sealed class Handler(Dictionary<string, byte[]> served) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(served.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}

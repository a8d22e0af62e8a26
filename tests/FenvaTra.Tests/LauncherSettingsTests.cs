namespace FenvaTra.Tests;

[Collection("DataDirectory")]
public sealed class LauncherSettingsTests : DataDirectoryTest
{
    [Fact]
    public void MissingAndCorruptFilesLoadDefaultsWithNewClientId()
    {
        var missing = LauncherSettings.Load();
        Assert.Equal("Player", missing.Username);
        Assert.Matches("^[0-9a-f]{32}$", missing.ClientId);

        Directory.CreateDirectory(Root);
        File.WriteAllText(Path.Combine(Root, "settings.json"), "{ not json");
        var corrupt = LauncherSettings.Load();
        Assert.Equal(AppInfo.DefaultApiUrl, corrupt.ApiUrl);
        Assert.Matches("^[0-9a-f]{32}$", corrupt.ClientId);
        Assert.NotEqual(missing.ClientId, corrupt.ClientId);
    }

    [Fact]
    public void SaveAndReloadKeepChangedValues()
    {
        var settings = LauncherSettings.Load();
        settings.Username = "Ranger";
        settings.CloseToTray = true;
        settings.MasterVolume = 42.5;
        settings.LocalNicknames["abc"] = "Friend";
        settings.WindowSizes["Main"] = new SavedWindowSize { Width = 900, Height = 600 };
        settings.Save();

        var reloaded = LauncherSettings.Load();
        Assert.Equal(settings.ClientId, reloaded.ClientId);
        Assert.Equal("Ranger", reloaded.Username);
        Assert.True(reloaded.CloseToTray);
        Assert.Equal(42.5, reloaded.MasterVolume);
        Assert.Equal("Friend", reloaded.LocalNicknames["ABC"]);
        Assert.Equal(900, reloaded.WindowSizes["Main"].Width);
        Assert.Equal(600, reloaded.WindowSizes["Main"].Height);
    }

    [Fact]
    public void HttpApiUrlIsKeptOnlyOnLoopback()
    {
        var settings = LauncherSettings.Load();
        settings.ApiUrl = "http://127.0.0.1:8080/chat_api.php";
        settings.Save();
        Assert.Equal("http://127.0.0.1:8080/chat_api.php", LauncherSettings.Load().ApiUrl);
        settings.ApiUrl = "http://chat.invalid/chat_api.php";
        settings.Save();
        Assert.Equal(AppInfo.DefaultApiUrl, LauncherSettings.Load().ApiUrl);
    }

    [Fact]
    public void DataDirectoryFollowsTestDataDirectory()
    {
        Assert.Equal(Root, LauncherSettings.DataDirectory);
        LauncherSettings.TestDataDirectory = null;
        Assert.NotEqual(Root, LauncherSettings.DataDirectory);
        Assert.EndsWith(AppInfo.ProductName, LauncherSettings.DataDirectory);
    }
}

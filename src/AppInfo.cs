/*
 * Supplies fixed product constants and derives version and user-agent strings from the running
 * assembly's version, falling back to 0.0.0 when none is available.
 */
using System.Reflection;

namespace FenvaTra;

static class AppInfo
{
    public const string ProductName = "MechCommander Online";
    public const string DefaultApiUrl = "https://launcher-chat.example/chat_api.php";
    public static Version CurrentVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
    public static string DisplayVersion => $"{CurrentVersion.Major}.{CurrentVersion.Minor}.{CurrentVersion.Build}";
    public static string UserAgent => "MechCommanderOnline/" + DisplayVersion;

    /// <summary>A per-user temporary folder under DataDirectory, created on access.</summary>
    public static string PrivateTempDirectory => Directory.CreateDirectory(Path.Combine(LauncherSettings.DataDirectory, "temp")).FullName;
}

/*
 * Holds the launcher's settings as one JSON object in settings.json under the data folder; Load
 * reads it and Save writes it. Load falls back to defaults when the file is missing or unreadable.
 * It then repairs values that later code relies on: a 32-hex-digit client id, an API URL that is
 * HTTPS or loopback HTTP, ignore-case dictionaries and non-null lists. ToBrush and the NormalBrush
 * extension are the WPF parts.
 */
using System.Text.Json;
using System.Windows.Media;

namespace FenvaTra;

/// <summary>One mutable instance, shared by every window; each change is written with Save.</summary>
public sealed class LauncherSettings
{
    /// <summary>
    /// When set, this folder replaces the LocalApplicationData folder for both settings.json and
    /// community-files.json.
    /// </summary>
    public static string? TestDataDirectory { get; set; }

    public static string DataDirectory => TestDataDirectory ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.ProductName);

    private static string FilePath => Path.Combine(DataDirectory, "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string ApiUrl { get; set; } = AppInfo.DefaultApiUrl;
    public string ClientId { get; set; } = "";
    /// <summary>
    /// MainWindow's poll loop registers again for as long as this is not 64 characters long.
    /// </summary>
    public string PeerToken { get; set; } = "";
    public string Username { get; set; } = "Player";
    public string GamePath { get; set; } = "";
    /// <summary>
    /// While this is false, MainWindow shows the onboarding dialog on load.
    /// </summary>
    public bool OnboardingCompleted { get; set; }
    public string ProfilePictureUrl { get; set; } = "";
    public string ProfileBannerUrl { get; set; } = "";
    /// <summary>
    /// Banner focus is given as a fraction from 0 to 1, and 0.5 is the centre.
    /// </summary>
    public double ProfileBannerPositionX { get; set; } = 0.5;
    public double ProfileBannerPositionY { get; set; } = 0.5;
    public double ProfileBannerZoom { get; set; } = 1;
    public bool ShowMyBannerInSidebar { get; set; } = true;
    public string StreamUrl { get; set; } = "";
    public string AwayMessage { get; set; } = "";
    public string Birthday { get; set; } = "";
    public string Country { get; set; } = "";
    public string Bio { get; set; } = "";
    public string PresenceStatus { get; set; } = "Online";
    /// <summary>
    /// Keyed by player client id: ApplyLobby looks up display names here.
    /// </summary>
    public Dictionary<string, string> LocalNicknames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool ShowSidebarPing { get; set; } = true;
    public bool ShowSidebarAvatars { get; set; } = true;
    public bool ShowSidebarBanners { get; set; } = true;
    /// <summary>
    /// When false, the offline section stays hidden even when it has rows.
    /// </summary>
    public bool ShowOfflinePlayers { get; set; } = true;
    public bool ShowGraphicalPing { get; set; } = true;
    public bool ShowNumericPing { get; set; }
    public double ChatFontSize { get; set; } = 11.5;
    public string ChatFontFamily { get; set; } = "PP Neue Montreal";
    public bool UseProfileGeneralChatLayout { get; set; } = true;
    public bool UseProfileRoomChatLayout { get; set; } = true;
    public bool UseProfileChatLayout { get; set; } = true;
    public bool AutoplayMedia { get; set; } = true;
    public bool ConfirmExternalLinks { get; set; } = true;
    public string DirectMessagesPolicy { get; set; } = "Everyone";
    public string RoomInvitesPolicy { get; set; } = "Everyone";
    public string FriendRequestsPolicy { get; set; } = "Everyone";
    public string RoomVisibility { get; set; } = "Everyone";
    public bool ShowPresence { get; set; } = true;
    public bool ShowJoinLeave { get; set; } = true;
    public bool ShowGameLifecycle { get; set; } = true;
    public bool ShowNicknameChanges { get; set; } = true;
    public bool ShowTypingIndicators { get; set; } = true;
    public bool SendReadReceipts { get; set; } = true;
    public bool EnableSounds { get; set; } = true;
    public double MasterVolume { get; set; } = 100;
    /// <summary>
    /// A percentage: MainWindow divides it by 100, so 100 gives a playback volume of 1.0.
    /// </summary>
    public double VoicePlaybackVolume { get; set; } = 100;
    public bool SoundFriendOnline { get; set; } = true;
    public bool SoundPrivateMessage { get; set; } = true;
    public bool SoundMention { get; set; } = true;
    public bool SoundRoomInvitation { get; set; } = true;
    public bool SoundJoinLeave { get; set; } = true;
    public bool SoundGameReady { get; set; } = true;
    public bool SoundError { get; set; } = true;
    public bool SuppressSoundsDnd { get; set; } = true;
    public bool AutomaticRelaySelection { get; set; } = true;
    public string RelayOverride { get; set; } = "";
    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; }
    /// <summary>
    /// Closing hides the window to the tray only when a tray icon exists; otherwise the window
    /// closes normally.
    /// </summary>
    public bool CloseToTray { get; set; }
    /// <summary>
    /// Checked once the start sequence has finished, and skipped in offline mode.
    /// </summary>
    public bool AutomaticallyCheckForUpdates { get; set; } = true;
    public string UpdateChannel { get; set; } = "Stable";
    public string TimeFormat { get; set; } = "24-hour";
    public bool VoiceMessagesEnabled { get; set; } = true;
    public string VoiceInputDevice { get; set; } = "Windows default microphone";
    public Dictionary<string, SavedWindowSize> WindowSizes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string LastBirthdayCelebrationDate { get; set; } = "";
    public string LastCacheVersion { get; set; } = "";
    public string DismissedUpdateVersion { get; set; } = "";
    public bool CreateDesktopShortcut { get; set; } = true;
    public List<string> RecentEmojis { get; set; } = new();
    public Dictionary<string, int> EmojiUseCounts { get; set; } = new();

    public static LauncherSettings Load()
    {
        LauncherSettings? settings = null;
        try
        {
            if (File.Exists(FilePath))
                settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FilePath), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // Only the exception type is logged, and a new default instance is used instead.
            DiagnosticLog.Write("settings", $"Settings could not be read: {ex.GetType().Name}");
        }
        settings ??= new LauncherSettings();
        // An id that is not exactly 32 hex digits, such as a 31-character one from an edited file,
        // is replaced by 16 random bytes written as lowercase hex.
        if (settings.ClientId.Length != 32 || !settings.ClientId.All(Uri.IsHexDigit))
            settings.ClientId = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // Plain HTTP is kept only on a loopback host (local development), as ApiClient accepts it.
        if (!Uri.TryCreate(settings.ApiUrl, UriKind.Absolute, out var api) ||
            api.Scheme != Uri.UriSchemeHttps && (api.Scheme != Uri.UriSchemeHttp || !api.IsLoopback))
            settings.ApiUrl = AppInfo.DefaultApiUrl;
        // The deserializer can leave these dictionaries null or build them with the default
        // case-sensitive comparer, so they are copied into ignore-case ones.
        settings.LocalNicknames = new(settings.LocalNicknames ?? new(), StringComparer.OrdinalIgnoreCase);
        settings.WindowSizes = new(settings.WindowSizes ?? new(), StringComparer.OrdinalIgnoreCase);
        // A JSON null for either collection would otherwise leave it null for callers.
        settings.RecentEmojis ??= new();
        settings.EmojiUseCounts ??= new();
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(DataDirectory);
        // Writing to a temporary file and then moving it means a failed write leaves the previous
        // settings.json intact.
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(temporary, FilePath, true);
    }

    /// <summary>
    /// The file must exist and be named CALTATRA.EXE or MC.EXE, in any letter case; the folder
    /// itself is not checked.
    /// </summary>
    public bool IsGamePathValid() =>
        File.Exists(GamePath) &&
        (Path.GetFileName(GamePath).Equals("CALTATRA.EXE", StringComparison.OrdinalIgnoreCase) ||
         Path.GetFileName(GamePath).Equals("MC.EXE", StringComparison.OrdinalIgnoreCase));

    public static Brush ToBrush(string color, Brush fallback)
    {
        // ColorConverter accepts colour names and #-hex strings; a string it cannot parse returns
        // the fallback brush.
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
        catch (FormatException) { return fallback; }
    }
}

/// <summary>The settings' WPF member, kept outside the class so that Load and Save never load WPF.</summary>
internal static class LauncherSettingsBrushes
{
    /// <summary>
    /// With this extension block, NormalBrush reads as a property of any LauncherSettings instance,
    /// and it returns the same shared brush whatever the settings hold.
    /// </summary>
    extension(LauncherSettings settings)
    {
        /// <summary>The brush of ordinary message text.</summary>
        public Brush NormalBrush => PilotPortraits.PrimaryTextBrush;
    }
}

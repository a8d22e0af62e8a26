/*
 * The lobby window's state and lifecycle: the fields the other parts share, the JSON readers, the
 * constructor, the start sequence on Loaded (onboarding, lobby registration, first poll, then the
 * poll and ping loops and the update check), the tray and close behaviour, and the window hook.
 * PollAsync is the one refresh path: General Chat, the social summary and the lobby's rooms and
 * players, one request each, under _pollGate so polls never overlap.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace FenvaTra;

public partial class MainWindow
{
    /// <summary>
    /// More than one 50-message page, so a page loaded at either end does not trim itself away.
    /// </summary>
    private const int GeneralMessageWindowLimit = 150;

    private const int WmGetMinMaxInfo = 0x0024;
    private const uint MonitorDefaultToNearest = 2;

    private readonly LauncherSettings _settings;
    private readonly LobbyState _state = new();
    private ApiClient? _api;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _pollGate = new(1, 1);

    private long _lastMessageId;
    private long _oldestMessageId;
    private long _newestLoadedMessageId;
    private long _generalChatRevision;
    private long _generalChatWindowGeneration;
    private readonly HashSet<long> _messageIds = [];
    private bool _hasMoreGeneralHistory;
    private bool _hasNewerGeneralHistory;
    private bool _loadingNewerGeneralHistory;
    private bool _loadingGeneralHistory;
    private int _unreadShoutMessages;

    private readonly HashSet<string> _onlineFriendIds = new(StringComparer.OrdinalIgnoreCase);
    private bool _friendsInitialized;
    private long _lastDirectMessageId;
    private bool _directMessagesInitialized;
    private int _lastRequestCount;
    private int _lastNoticeCount;

    private bool _sending;
    private string? _pendingMediaPath;
    private PendingMediaUpload? _pendingUpload;
    private VoiceRecorderOverlay? _voiceOverlay;

    private bool _roomOpen;
    private bool _roomHost;
    private bool _joiningRoom;
    private string _activeRoomName = "";
    private string _activeRoomId = "";
    private RoomWindow? _roomWindow;
    // The room the server last reported for this client, read by RecoverExistingRoom.
    private string _serverRoomName = "Lobby";
    private string _serverRoomId = "";
    private bool _serverRoomHost;

    private bool _probingPing;
    private int _lobbyPingMs;

    private SettingsWindow? _settingsWindow;
    private SocialWindow? _socialWindow;
    private Window? _detachedGeneralChatWindow;
    private readonly Dictionary<string, CommunityWindow> _communityWindows = [];
    private Forms.NotifyIcon? _trayIcon;
    private UpdateManifest? _availableUpdate;
    private string? _appliedChatFontName;
    private bool _forceClose;
    private bool _closingCleanup;

    private ICollectionView? _onlinePlayersView;
    private ICollectionView? _friendsView;
    private ICollectionView? _offlinePlayersView;
    private ICollectionView? _lobbyPlayersView;
    private ICollectionView? _waitingPlayersView;
    private ICollectionView? _playingPlayersView;

    /// <summary>
    /// Raised once, after the first poll has finished (or was skipped when offline).
    /// </summary>
    public event Action? InitialUiReady;

    public MainWindow(LauncherSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        DataContext = _state;
        WindowTheme.ApplyDarkCaption(this);
        // Subscribed before ShellIdentity.Attach, which creates the handle and so raises
        // SourceInitialized at once.
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WindowHook);
        WindowSizePersistence.Attach(this, settings, "Main");
        ShellIdentity.Attach(this, true);
        // Offline mode and an unusable service URL both leave _api null: no request is sent.
        if (App.IsOffline)
        {
            SetError("Offline mode: no server connection.");
        }
        else
        {
            try { _api = new ApiClient(settings); }
            catch (InvalidOperationException exception) { SetError(exception.Message); }
        }
        if (_api is null) ChatLoadingSpinner.Visibility = Visibility.Collapsed;
        ApplySettingsToUi();
        ConfigureSidebarFilters();
        UpdateRoomActions();
        ConfigureTrayIcon();
        ChatScroll.ObserveNearTop(ShoutboxList, () => _ = LoadOlderGeneralHistoryAsync());
        ChatScroll.Observe(ShoutboxList, () =>
        {
            // At the bottom of an older window the next page is fetched; at the live end the
            // unread badge is cleared.
            if (_hasNewerGeneralHistory)
            {
                _ = LoadNewerGeneralMessagesAsync();
                return;
            }
            _unreadShoutMessages = 0;
            NewShoutMessagesButton.Visibility = Visibility.Collapsed;
        });
        ChatAttachment.EnablePaste(ShoutText, this, SetPendingMedia);
        GeneralAttachment.Removed += (_, _) => { if (!_sending) ClearPendingMedia(); };
        GeneralAttachment.RetryRequested += (_, _) =>
        {
            if (_pendingUpload is null || _sending) return;
            if (_pendingUpload.Ready.IsCompletedSuccessfully) _ = SendShoutAsync();
            else
            {
                _pendingUpload.Retry();
                GeneralAttachment.SetUploading(true);
                _ = ObserveUploadAsync(_pendingUpload);
            }
        };
        VoiceAudio.Volume = settings.VoicePlaybackVolume / 100.0;
        Loaded += MainWindow_Loaded;
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized && _settings.MinimizeToTray) HideToTray();
        };
        Closing += (_, e) =>
        {
            // Without a tray icon the window closes normally, so it never becomes unreachable.
            if (_forceClose || !_settings.CloseToTray || _trayIcon is null) return;
            e.Cancel = true;
            HideToTray();
        };
        Closed += MainWindow_Closed;
    }

    /// <summary>
    /// The start sequence. Each step catches its own errors, so a failed registration or poll
    /// still leaves the loops running to retry.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_settings.OnboardingCompleted)
            new OnboardingWindow(_settings) { Owner = this }.ShowDialog();
        if (Content is Grid root)
        {
            // The confetti canvas spans the whole window above everything and takes no input.
            var overlay = new Canvas { IsHitTestVisible = false };
            Grid.SetRowSpan(overlay, Math.Max(1, root.RowDefinitions.Count));
            Grid.SetColumnSpan(overlay, Math.Max(1, root.ColumnDefinitions.Count));
            Panel.SetZIndex(overlay, int.MaxValue);
            root.Children.Add(overlay);
            BirthdayCelebration.TryStart(overlay, _settings);
        }
        await RegisterLobbyAsync(true);
        await PollAsync();
        InitialUiReady?.Invoke();
        _ = PollLoopAsync(_lifetime.Token);
        _ = PingLoopAsync(_lifetime.Token);
        if (_settings.AutomaticallyCheckForUpdates && !App.IsOffline) _ = CheckForUpdatesAsync();
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        _closingCleanup = true;
        _lifetime.Cancel();
        OptimisticChat.DiscardPending(_state.Shoutbox);
        ClearPendingMedia();
        _voiceOverlay?.Dispose();
        _detachedGeneralChatWindow?.Close();
        _roomWindow?.Close();
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }
        _api?.Dispose();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Polls every three seconds until the token is cancelled, registering again first while no
    /// peer token is held (a failed registration at start); both report their own errors.
    /// </summary>
    private async Task PollLoopAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                if (_settings.PeerToken.Length != 64) await RegisterLobbyAsync(false);
                await PollAsync();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Registers this client in the Lobby and keeps the peer token from the reply. With
    /// reportErrors false a failure is only logged, for callers that poll next and report there.
    /// </summary>
    private async Task RegisterLobbyAsync(bool reportErrors)
    {
        if (_api is null) return;
        try
        {
            var form = _api.PeerAuth();
            form["username"] = _settings.Username;
            form["room"] = "Lobby";
            form["is_host"] = "0";
            form["is_ready"] = "0";
            using var registration = await _api.PostAsync("register_peer", form, _lifetime.Token);
            CapturePeerToken(registration.RootElement);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (BannedException ban) { BanNotice.ShowAndExit(this, ban); }
        catch (Exception exception)
        {
            if (reportErrors) SetError(exception.Message);
            else DiagnosticLog.Write("lobby", "Lobby registration failed: " + exception.Message);
        }
    }

    /// <summary>
    /// An unforced poll is skipped while another runs; a forced one waits its turn. Never throws.
    /// </summary>
    private async Task PollAsync(bool force = false)
    {
        if (_api is null || _lifetime.IsCancellationRequested) return;
        try
        {
            if (force) await _pollGate.WaitAsync(_lifetime.Token);
            else if (!await _pollGate.WaitAsync(0)) return;
        }
        catch (OperationCanceledException) { return; }
        try
        {
            var chat = _api.PeerAuth();
            chat["last_id"] = _lastMessageId.ToString();
            chat["limit"] = "50";
            using (var messages = await _api.GetAsync("get_shoutbox", chat, _lifetime.Token))
                ApplyMessages(messages.RootElement);
            using (var social = await _api.GetAsync("social_get_summary", _api.PeerAuth(), _lifetime.Token))
                ApplySocial(social.RootElement);
            using (var lobby = await _api.GetAsync("get_lobby", _api.PeerAuth(), _lifetime.Token))
                ApplyLobby(lobby.RootElement);
            StreamingPresence.Apply(_state.OnlinePlayers.Concat(_state.Friends));
            UpdateRoomActions();
            SetConnected("Online");
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (BannedException ban) { BanNotice.ShowAndExit(this, ban); }
        catch (Exception exception) { SetError(exception.Message); }
        finally { _pollGate.Release(); }
    }

    /// <summary>
    /// Fills the room list and cards, the player lists and the room the server has this client
    /// in. The Lobby, Waiting and Playing lists hold the same instances as OnlinePlayers, so
    /// settings applied to OnlinePlayers reach every section.
    /// </summary>
    private void ApplyLobby(JsonElement root)
    {
        var rooms = new List<RoomItem>();
        if (root.TryGetProperty("rooms", out var roomValues))
            foreach (var room in roomValues.EnumerateArray())
                rooms.Add(new RoomItem
                {
                    RoomId = Text(room, "room_id"),
                    Name = Text(room, "room"),
                    Host = Text(room, "host"),
                    Description = Text(room, "description"),
                    PlayerCount = Number(room, "player_count"),
                    MaxPlayers = Number(room, "max_players", 6),
                    Status = Text(room, "status", "Waiting"),
                    Locked = Bool(room, "locked"),
                    PredictedPing = _lobbyPingMs,
                    ShowGraphicalPing = _settings.ShowGraphicalPing,
                    ShowNumericPing = _settings.ShowNumericPing,
                });
        RoomDirectory.Merge(_state.Rooms, _state.RoomSlots, rooms);

        var online = new List<PlayerItem>();
        var offline = new List<PlayerItem>();
        if (root.TryGetProperty("players", out var playerValues))
            foreach (var player in playerValues.EnumerateArray())
            {
                var id = Text(player, "client_id");
                AvatarProfileState.PublishFromProfile(id, player);
                var item = new PlayerItem
                {
                    ClientId = id,
                    PlayerId = Number64(player, "player_id"),
                    Role = Text(player, "role"),
                    Username = Text(player, "username"),
                    DisplayName = _settings.LocalNicknames.GetValueOrDefault(id, ""),
                    Room = Text(player, "room", "Lobby"),
                    Online = Bool(player, "online"),
                    IsHost = Bool(player, "is_host"),
                    IsReady = Bool(player, "is_ready"),
                    Status = Text(player, "status", "Online"),
                    AwayMessage = Text(player, "away_message"),
                    AvatarUrl = Text(player, "avatar_url"),
                    BannerUrl = Text(player, "banner_url"),
                    BannerPositionX = Fraction(player, "banner_position_x"),
                    BannerPositionY = Fraction(player, "banner_position_y"),
                    BannerZoom = BannerMediaView.ReadZoom(player),
                    SidebarBannerEnabled = !player.TryGetProperty("sidebar_banner_enabled", out var banner) || banner.ValueKind == JsonValueKind.True,
                    StreamUrl = Text(player, "stream_url"),
                    IsCurrentUser = id == _settings.ClientId,
                    PingMs = Number(player, "ping_ms"),
                    ShowAvatar = _settings.ShowSidebarAvatars,
                    ShowBanner = _settings.ShowSidebarBanners,
                };
                // Offline rows never show ping, as ApplySettingsToUi keeps them.
                item.ShowPing = item.Online && _settings.ShowSidebarPing;
                (item.Online ? online : offline).Add(item);
            }
        CollectionReconciler.Sync(_state.OnlinePlayers, online, player => player.ClientId, (existing, value) => existing.Apply(value));
        CollectionReconciler.Sync(_state.OfflinePlayers, offline, player => player.ClientId, (existing, value) => existing.Apply(value));
        static bool InGame(PlayerItem player) => player.Status.Equals("In Game", StringComparison.OrdinalIgnoreCase);
        static bool InLobby(PlayerItem player) => player.Room.Equals("Lobby", StringComparison.OrdinalIgnoreCase);
        SyncSection(_state.LobbyPlayers, player => !InGame(player) && InLobby(player));
        SyncSection(_state.WaitingPlayers, player => !InGame(player) && !InLobby(player));
        SyncSection(_state.PlayingPlayers, InGame);

        var hasPeer = root.TryGetProperty("peer", out var peer);
        _serverRoomName = hasPeer ? Text(peer, "room", "Lobby") : "Lobby";
        _serverRoomId = hasPeer ? Text(peer, "room_id") : "";
        _serverRoomHost = hasPeer && Bool(peer, "is_host");
        // The server's room for this client follows a rename by the host while the room window is open.
        if (_roomWindow is not null && !_serverRoomName.Equals("Lobby", StringComparison.OrdinalIgnoreCase))
        {
            _activeRoomName = _serverRoomName;
            if (_serverRoomId.Length == 32) _activeRoomId = _serverRoomId;
        }
        UpdatePlayerSectionState();
    }

    private void SyncSection(System.Collections.ObjectModel.ObservableCollection<PlayerItem> section, Func<PlayerItem, bool> belongs) =>
        CollectionReconciler.Sync(section, _state.OnlinePlayers.Where(belongs).ToList(), player => player.ClientId, (_, _) => { });

    private void UpdatePlayerSectionState()
    {
        _state.TotalPlayersCount = _state.OnlinePlayers.Count;
        _state.LobbyCount = _state.LobbyPlayers.Count;
        _state.WaitingCount = _state.WaitingPlayers.Count;
        _state.PlayingCount = _state.PlayingPlayers.Count;
        _state.OfflineCount = _state.OfflinePlayers.Count;
        UpdateVisiblePlayerSections();
    }

    /// <summary>
    /// A section shows while its filtered view has a row; the offline section also needs the
    /// setting. Before ConfigureSidebarFilters the views are null and every section hides.
    /// </summary>
    private void UpdateVisiblePlayerSections()
    {
        static Visibility Shown(ICollectionView? view, bool allowed = true) =>
            allowed && view is { IsEmpty: false } ? Visibility.Visible : Visibility.Collapsed;
        FriendsSection.Visibility = Shown(_friendsView);
        LobbySection.Visibility = Shown(_lobbyPlayersView);
        WaitingSection.Visibility = Shown(_waitingPlayersView);
        PlayingSection.Visibility = Shown(_playingPlayersView);
        OfflineSection.Visibility = Shown(_offlinePlayersView, _settings.ShowOfflinePlayers);
    }

    /// <summary>
    /// Hides separators that would lead, trail or follow another separator among the visible
    /// entries. Separators already hidden stay hidden.
    /// </summary>
    private static void NormalizeMenuSeparators(ContextMenu menu)
    {
        Separator? pending = null;
        var anyItem = false;
        foreach (var entry in menu.Items.OfType<Control>().Where(entry => entry.Visibility == Visibility.Visible))
        {
            if (entry is not Separator separator)
            {
                anyItem = true;
                pending = null;
            }
            else if (!anyItem || pending is not null) separator.Visibility = Visibility.Collapsed;
            else pending = separator;
        }
        if (pending is not null) pending.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Answers a second instance's activation message by coming back from the tray, and keeps a
    /// maximised window inside the work area of its monitor.
    /// </summary>
    private IntPtr WindowHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == ShellIdentity.ActivationMessage)
        {
            ShowFromTray();
            handled = true;
        }
        else if (msg == WmGetMinMaxInfo)
        {
            var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
            {
                var limits = Marshal.PtrToStructure<MinMaxInfo>(lParam);
                limits.MaxPosition.X = info.WorkArea.Left - info.MonitorArea.Left;
                limits.MaxPosition.Y = info.WorkArea.Top - info.MonitorArea.Top;
                limits.MaxSize.X = info.WorkArea.Right - info.WorkArea.Left;
                limits.MaxSize.Y = info.WorkArea.Bottom - info.WorkArea.Top;
                Marshal.StructureToPtr(limits, lParam, false);
            }
        }
        return IntPtr.Zero;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    private static string Text(JsonElement element, string name, string fallback = "") =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;

    private static int Number(JsonElement element, string name, int fallback = 0) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : fallback;

    private static long Number64(JsonElement element, string name, long fallback = 0) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : fallback;

    /// <summary>
    /// A number clamped to 0..1; a missing or non-numeric value gives the centre, 0.5.
    /// </summary>
    private static double Fraction(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) ? Math.Clamp(number, 0, 1) : 0.5;

    private static bool Bool(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
}

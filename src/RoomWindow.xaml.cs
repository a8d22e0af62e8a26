/*
 * The game room the lobby opens after hosting or joining (MainWindow.OpenRoom). Every two seconds it
 * polls get_room_state (players, host and ready flags, room fields, game session) and the room
 * channel of get_shoutbox (messages after the lobby's watermark). Comparing two state replies gives
 * the system rows and stg_* sounds (RoomRules); the session fields go through RoomGameLifecycle for
 * the start and end rows and through ConfirmedGameLaunch, which starts the game once per session:
 * prerequisites, relay choice, then NativeTransport.Start, whose status comes back on the UI thread.
 * Sends mirror General Chat with the room channel and OptimisticChat rows. Leaving re-registers the
 * peer in the Lobby before the window closes.
 */
using System.ComponentModel;
using System.Text.Json;

namespace FenvaTra;

public partial class RoomWindow : Window
{
    private readonly RoomViewState _state = new();
    private readonly LauncherSettings _settings;
    private readonly MainWindow _lobby;
    private readonly ApiClient _api;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Has one slot: PollAsync tries it without waiting and skips the poll if it is held, while
    /// Launch_Click waits for it, so a state reply is never applied while another is being applied.
    /// </summary>
    private readonly SemaphoreSlim _pollGate = new(1, 1);
    /// <summary>
    /// Holds the ids of the messages already in the chat, so a message that a later poll returns
    /// again is not added twice; ids leave the set when their rows are trimmed away.
    /// </summary>
    private readonly HashSet<long> _messageIds = [];
    private readonly RoomGameLifecycle _lifecycle = new();
    private readonly ConfirmedGameLaunch _launches = new();
    /// <summary>
    /// Stays null until the first state reply is applied; ApplyState treats null as the baseline
    /// that raises no notices.
    /// </summary>
    private List<RoomRules.Member>? _members;
    private string _roomName;
    /// <summary>
    /// Sent to the server only when it has exactly 32 characters; otherwise requests name the room
    /// only.
    /// </summary>
    private string _roomId = "";
    private string _description = "";
    /// <summary>
    /// Keeps this value until a reply carries a positive max_players.
    /// </summary>
    private int _maxPlayers = 6;
    private bool _locked;
    private bool _isHost;
    /// <summary>
    /// Replaced by the own row's flag once a reply lists this client; until then Ready_Click
    /// toggles from true.
    /// </summary>
    private bool _ready = true;
    /// <summary>
    /// Starts at the lobby's watermark so the room does not replay older messages, and only grows
    /// through Math.Max.
    /// </summary>
    private long _lastMessageId;
    /// <summary>
    /// _sending allows one text, GIF or voice send at a time; _leaving and _left drive the two
    /// passes of Room_Closing.
    /// </summary>
    private bool _sending, _launching, _leaving, _left;
    private string? _pendingMediaPath;
    private PendingMediaUpload? _pendingUpload;
    private VoiceRecorderOverlay? _voiceOverlay;
    private NativeTransport? _transport;
    /// <summary>
    /// Non-empty while a game session is being started or is running; UpdateHeader disables Launch
    /// while it is set.
    /// </summary>
    private string _gameSession = "";
    private TextBox Composer => RoomComposer.Input;
    private PendingAttachmentView Attachment => RoomComposer.Attachment;

    public RoomWindow(string roomName, bool isHost, LauncherSettings settings, long messageWatermark, MainWindow lobby)
    {
        InitializeComponent();
        _roomName = roomName;
        _isHost = isHost;
        _settings = settings;
        _lastMessageId = messageWatermark;
        _lobby = lobby;
        _api = new ApiClient(settings);
        DataContext = _state;
        WindowTheme.ApplyDarkCaption(this);
        WindowSizePersistence.Attach(this, settings, "Room");
        EmojiComposer.SetEnabled(Composer, true);
        ChatAttachment.EnablePaste(Composer, this, SetPendingMedia);
        InvitePopup.PlacementTarget = Composer;
        ChatList.AddHandler(EmojiTextBlock.RoomInviteRequestedEvent,
            new EventHandler<RoomInviteRequestedEventArgs>((_, e) => _lobby.HandleChatInvite(e)));
        // While a send is in flight the attachment belongs to SendAsync, so a remove click is
        // ignored then.
        Attachment.Removed += (_, _) => { if (!_sending) ClearPendingMedia(); };
        Attachment.RetryRequested += (_, _) =>
        {
            if (_pendingUpload is null || _sending) return;
            // If the upload has already finished, retry means sending again; otherwise the upload
            // restarts and its outcome is observed again.
            if (_pendingUpload.Ready.IsCompletedSuccessfully) _ = SendAsync();
            else
            {
                _pendingUpload.Retry();
                Attachment.SetUploading(true);
                _ = ObserveUploadAsync(_pendingUpload);
            }
        };
        ApplySettings();
        UpdateHeader();
        // Polling starts only once the window is loaded and stops when the lifetime token is
        // cancelled in Closed.
        Loaded += (_, _) => _ = PollLoopAsync(_lifetime.Token);
        Closing += Room_Closing;
        Closed += (_, _) =>
        {
            // Cancelled first, so polls and queued transport callbacks that run after this see the
            // cancellation and return (TransportChanged checks it).
            _lifetime.Cancel();
            _transport?.Stop();
            _transport?.Dispose();
            AudioPlaybackService.Instance.SetGameActive(false);
            _voiceOverlay?.Dispose();
            OptimisticChat.DiscardPending(_state.Chat);
            _pendingUpload?.Cancel();
            // The temporary file of an unsent attachment is deleted; an empty path is passed when
            // there is none.
            ChatAttachment.DeleteTemporary(_pendingMediaPath ?? "");
            _api.Dispose();
        };
    }

    public void ApplySettings()
    {
        _state.ChatFontSize = _settings.ChatFontSize;
        _state.ChatFontFamily = FontService.Resolve(_settings.ChatFontFamily);
        _state.UseProfileChatLayout = _settings.UseProfileRoomChatLayout;
    }

    private async Task PollLoopAsync(CancellationToken token)
    {
        // The first poll runs at once, not after the first two-second tick.
        await PollAsync();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        // If a poll outlasts a tick, PeriodicTimer completes the next wait at once without queuing
        // extra ticks; cancelling the token ends the loop through the caught exception.
        try { while (await timer.WaitForNextTickAsync(token)) await PollAsync(); }
        catch (OperationCanceledException) { }
    }

    /// <summary>One poll at a time: a call while another runs returns, and the next tick catches up.</summary>
    private async Task PollAsync()
    {
        // A zero timeout returns false immediately while another poll or a launch holds the gate.
        if (!await _pollGate.WaitAsync(0)) return;
        try
        {
            // The state reply is applied, and its document disposed, before the chat request is
            // made.
            using (var state = await _api.GetAsync("get_room_state", RoomQuery(), _lifetime.Token))
                ApplyState(state.RootElement);
            var query = RoomQuery();
            query["channel"] = "room";
            // Asks only for room messages newer than the watermark, at most 50 per poll.
            query["last_id"] = _lastMessageId.ToString();
            query["limit"] = "50";
            using var chat = await _api.GetAsync("get_shoutbox", query, _lifetime.Token);
            ApplyMessages(chat.RootElement);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { _pollGate.Release(); }
    }

    /// <summary>
    /// Callers add their own keys to the dictionary this returns, such as channel, session or
    /// message.
    /// </summary>
    private Dictionary<string, string> RoomQuery()
    {
        var query = _api.PeerAuth();
        query["room"] = _roomName;
        if (_roomId.Length == 32) query["room_id"] = _roomId;
        return query;
    }

    /// <summary>
    /// The first reply is the baseline: it raises no rows for the players already there and starts
    /// no game already running (it only marks that session as seen).
    /// </summary>
    private void ApplyState(JsonElement root)
    {
        // A missing room or room_id keeps the current value, while a missing description resets to
        // "" and a missing locked flag to false.
        _roomName = RoomRules.Text(root, "room", _roomName);
        _roomId = RoomRules.Text(root, "room_id", _roomId);
        _description = RoomRules.Text(root, "description");
        // A missing, zero or negative max_players keeps the previous maximum; for example, 0
        // leaves the default of 6.
        _maxPlayers = (int)RoomRules.Number(root, "max_players") is > 0 and var maximum ? maximum : _maxPlayers;
        _locked = RoomRules.Bool(root, "locked");
        var members = RoomRules.Members(root);
        // True only for the first reply, because _members is set below and never reset to null.
        var first = _members is null;
        if (!first)
            foreach (var notice in RoomRules.Compare(_members!, members, _settings.ClientId))
            {
                AddSystemRow(notice.Kind, notice.Text);
                PlaySound(notice.Sound);
            }
        _members = members;
        // Find returns a default Member when this client is not listed, so a null ClientId marks
        // that the own row is absent.
        var own = members.Find(member => member.ClientId.Equals(_settings.ClientId, StringComparison.OrdinalIgnoreCase));
        if (own.ClientId is not null) (_isHost, _ready) = (own.IsHost, own.IsReady);
        var players = new List<PlayerItem>();
        // The list rows are built from the raw JSON again because PlayerItem needs fields that
        // Member does not carry.
        if (root.TryGetProperty("players", out var values))
            foreach (var value in values.EnumerateArray()) players.Add(CreatePlayer(value));
        // Matches rows by client id: existing items are updated in place and the collection is
        // brought in line with the new list.
        CollectionReconciler.Sync(_state.RoomPlayers, players, player => player.ClientId, (existing, value) => existing.Apply(value));

        // Rows for a started or ended game come from the lifecycle tracker; an ended game shows
        // its formatted duration.
        foreach (var game in RoomRules.GameEvents(_lifecycle, root))
            AddSystemRow(game.Kind == RoomGameEventKind.Started ? RoomEventKind.GameStarted : RoomEventKind.GameEnded,
                game.Kind == RoomGameEventKind.Started
                    ? "The game has started."
                    : $"The game ended after {RoomGameLifecycle.FormatDuration(game.DurationSeconds)}.");
        var session = RoomRules.Text(root, "game_session");
        // Observe comes first so that every reply, the first included, registers its session. The
        // game is started only on a later reply, and only for the host or a ready player.
        if (_launches.Observe(session) && !first && (_isHost || _ready))
            _ = StartGameAsync(session, RoomRules.Text(root, "session_guid"), RoomRules.Text(root, "transport_secret"),
                own.ClientId ?? _settings.ClientId, own.Name ?? _settings.Username);
        // Runs after the player list has been synced, so the player count in the header is
        // current.
        UpdateHeader();
    }

    /// <summary>The lobby's copy of a player supplies the local nickname and the measured ping.</summary>
    private PlayerItem CreatePlayer(JsonElement value)
    {
        var id = RoomRules.Text(value, "client_id");
        // When the lobby does not know the player, the display name is empty, the friend flag
        // false and the ping 0.
        var known = _lobby.FindPlayer(id);
        return new PlayerItem
        {
            ClientId = id,
            PlayerId = RoomRules.Number(value, "player_id"),
            Role = RoomRules.Text(value, "role"),
            Username = RoomRules.Text(value, "username", "Player"),
            DisplayName = known?.DisplayName ?? "",
            Room = _roomName,
            Status = RoomRules.Text(value, "status", "Online"),
            AvatarUrl = RoomRules.Text(value, "avatar_url"),
            StreamUrl = RoomRules.Text(value, "stream_url"),
            IsHost = RoomRules.Bool(value, "is_host"),
            IsReady = RoomRules.Bool(value, "is_ready"),
            IsFriend = known?.IsFriend ?? false,
            IsCurrentUser = id.Equals(_settings.ClientId, StringComparison.OrdinalIgnoreCase),
            PingMs = known?.PingMs ?? 0,
            ShowAvatar = _settings.ShowSidebarAvatars,
            ShowPing = _settings.ShowSidebarPing,
        };
    }

    private void ApplyMessages(JsonElement root)
    {
        // Measured before any row is added, because new rows would move the list away from the
        // bottom.
        var follow = ChatScroll.ShouldFollowNewContent(ChatList);
        var added = false;
        if (root.TryGetProperty("messages", out var messages))
            foreach (var message in messages.EnumerateArray())
            {
                var item = CreateChatItem(message);
                // A message whose id is already in the set was merged by an earlier poll and is
                // skipped.
                if (!_messageIds.Add(item.Id)) continue;
                OptimisticChat.Merge(_state.Chat, item);
                _lastMessageId = Math.Max(_lastMessageId, item.Id);
                added = true;
            }
        // The reply's last_id can move the watermark past the returned messages; for example,
        // last_id 120 with messages up to 118 gives 120.
        _lastMessageId = Math.Max(_lastMessageId, RoomRules.Number(root, "last_id"));
        // Keeps at most 200 sent rows; the ids of trimmed rows leave the set so it follows the
        // visible chat.
        foreach (var old in OptimisticChat.TrimSent(_state.Chat, 200)) _messageIds.Remove(old.Id);
        if (added && follow) ChatScroll.ScrollToBottom(ChatList);
    }

    private ChatItem CreateChatItem(JsonElement message)
    {
        // The type decides several fields: audio messages get no MediaUrl, gif marks a GIF, and
        // only room_invite fills InviteRoom.
        var type = RoomRules.Text(message, "type");
        return new ChatItem
        {
            Id = RoomRules.Number(message, "id"),
            ClientNonce = RoomRules.Text(message, "request_id"),
            SenderId = RoomRules.Text(message, "sender_client_id"),
            Role = RoomRules.Text(message, "role"),
            Username = RoomRules.Text(message, "username"),
            Message = RoomRules.Text(message, "message"),
            Timestamp = DateTimeOffset.FromUnixTimeSeconds(RoomRules.Number(message, "timestamp")),
            MediaUrl = type.Equals("audio", StringComparison.OrdinalIgnoreCase) ? "" : RoomRules.Text(message, "media_url"),
            IsGif = type.Equals("gif", StringComparison.OrdinalIgnoreCase) ||
                    RoomRules.Text(message, "media_mime").Equals("image/gif", StringComparison.OrdinalIgnoreCase),
            VoiceUrl = RoomRules.Text(message, "voice_url"),
            AvatarUrl = RoomRules.Text(message, "avatar_url"),
            StreamUrl = RoomRules.Text(message, "stream_url"),
            InviteRoom = type.Equals("room_invite", StringComparison.OrdinalIgnoreCase) ? RoomRules.Text(message, "invite_room") : "",
            InviterClientId = RoomRules.Text(message, "inviter_client_id"),
            InviteRoomId = RoomRules.Text(message, "invite_room_id"),
            InviteNoticeId = RoomRules.Text(message, "invite_notice_id"),
            InvitePrefix = RoomRules.Text(message, "invite_prefix"),
            InviteSuffix = RoomRules.Text(message, "invite_suffix"),
            UsernameBrush = RoomRules.Text(message, "role").Equals("Moderator", StringComparison.OrdinalIgnoreCase)
                ? PilotPortraits.ModeratorBrush : _settings.NormalBrush,
            MessageBrush = _settings.NormalBrush,
            TimeFormat = _settings.TimeFormat,
            IsOwnMessage = RoomRules.Text(message, "sender_client_id") == _settings.ClientId,
        };
    }

    private void AddSystemRow(RoomEventKind kind, string text)
    {
        // Sound-only notices have Kind None, which Shows rejects, so they add no row while
        // PlaySound still handles their sound.
        if (!RoomRules.Shows(kind, _settings)) return;
        var follow = ChatScroll.ShouldFollowNewContent(ChatList);
        _state.Chat.Add(new ChatItem
        {
            EventKind = kind,
            Username = "System",
            Message = text,
            Timestamp = DateTimeOffset.UtcNow,
            MessageBrush = _settings.NormalBrush,
            TimeFormat = _settings.TimeFormat,
        });
        if (follow) ChatScroll.ScrollToBottom(ChatList);
    }

    private void PlaySound(string sound)
    {
        // SoundAllowed rejects an empty name, so notices without a sound stay silent.
        if (RoomRules.SoundAllowed(sound, _settings)) SoundService.PlayEffect(sound, _settings.MasterVolume);
    }

    private void UpdateHeader()
    {
        // Example: 3 players, a maximum of 6, locked, description "Casual" gives the details "3/6
        // players · Locked · Casual".
        Title = $"{_roomName} — Room";
        RoomTitle.Text = _roomName;
        RoomDetails.Text = $"{_state.RoomPlayers.Count}/{_maxPlayers} players" + (_locked ? " · Locked" : "") +
            (_description.Length > 0 ? " · " + _description : "");
        // The button names the action, the opposite of the current ready state.
        ReadyButton.Content = _ready ? "Not ready" : "Ready";
        // Edit and Launch are shown only to the host.
        EditRoomButton.Visibility = LaunchButton.Visibility = _isHost ? Visibility.Visible : Visibility.Collapsed;
        EditRoomMenuItem.IsEnabled = _isHost;
        LaunchButton.IsEnabled = !_launching && _gameSession.Length == 0;
    }

    /// <summary>
    /// register_peer with this client's name and the given room, host and ready values; in a room
    /// also its maximum and id, as the lobby's join sends them.
    /// </summary>
    private async Task RegisterAsync(string room, bool host, bool ready)
    {
        var request = _api.PeerAuth();
        request["username"] = _settings.Username;
        request["room"] = room;
        // Flags are sent as "1" or "0".
        request["is_host"] = host ? "1" : "0";
        request["is_ready"] = ready ? "1" : "0";
        // Moving back to the Lobby sends neither the maximum nor the room id.
        if (room != "Lobby")
        {
            request["max_players"] = _maxPlayers.ToString();
            if (_roomId.Length == 32) request["room_id"] = _roomId;
        }
        // The reply is disposed unread; any exception reaches the caller, and each caller catches
        // it.
        using var _ = await _api.PostAsync("register_peer", request, _lifetime.Token);
    }

    private async void Ready_Click(object sender, RoutedEventArgs e)
    {
        var ready = !_ready;
        try
        {
            // The local flag changes only after the server has accepted the new state.
            await RegisterAsync(_roomName, _isHost, ready);
            _ready = ready;
            // Played here because Compare leaves out this client's own ready change.
            PlaySound(ready ? "stg_ready" : "stg_notready");
            UpdateHeader();
            // Polls at once instead of waiting up to two seconds for the next tick.
            await PollAsync();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private void Leave_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Every close (Leave, the caption button, the lobby's room card) first moves the peer back to
    /// the Lobby; a failure is logged and the window closes anyway. Every close while the leave is
    /// pending is cancelled, so that none aborts it; only the close posted after it goes through.
    /// </summary>
    private async void Room_Closing(object? sender, CancelEventArgs e)
    {
        if (_left) return;
        // Set before the first await: an async void handler returns to WPF there, and only a
        // cancel set synchronously keeps the window open.
        e.Cancel = true;
        if (_leaving) return;
        _leaving = true;
        try { await RegisterAsync("Lobby", false, false); }
        catch (Exception ex) { DiagnosticLog.Write("room", "Leaving the room failed: " + ex.Message); }
        // Played even when the leave request failed.
        PlaySound("room_exit");
        _left = true;
        // Posted: should the leave finish at once, this still runs inside Closing, where Close throws.
        _ = Dispatcher.BeginInvoke(Close);
    }

    private async void EditRoom_Click(object sender, RoutedEventArgs e)
    {
        // Non-hosts never see the button, and this check also blocks the menu path.
        if (!_isHost) return;
        var dialog = new HostRoomWindow(_roomName) { Owner = this };
        dialog.ConfigureEdit(_description, _maxPlayers, _locked);
        if (dialog.ShowDialog() != true) return;
        try
        {
            var request = RoomQuery();
            // The new name replaces RoomQuery's room; the 32-character id, when known, is still
            // sent.
            request["room"] = dialog.RoomName;
            request["description"] = dialog.Description;
            request["max_players"] = dialog.MaxPlayers.ToString();
            request["password"] = dialog.Password;
            request["remove_password"] = dialog.RemovePassword ? "1" : "0";
            using var _ = await _api.PostAsync("update_room", request, _lifetime.Token);
            // Updated before the poll, so the poll and later requests already use the new name.
            _roomName = dialog.RoomName;
            StatusText.Text = "Room updated.";
            await PollAsync();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    /// <summary>
    /// The host checks the game before asking the server for a session; the reply is a room state,
    /// and its new session starts the game through ApplyState as everyone else's poll does.
    /// </summary>
    private async void Launch_Click(object sender, RoutedEventArgs e)
    {
        // Repeated clicks are ignored while a launch is pending or a session is running.
        if (_launching || _gameSession.Length > 0) return;
        _launching = true;
        UpdateHeader();
        try
        {
            // Returning here still runs the finally block, which clears _launching and re-enables
            // the button.
            if (!await GamePrerequisites.EnsureAsync(this, _settings, _lifetime.Token)) return;
            using var reply = await _api.PostAsync("launch_game", RoomQuery(), _lifetime.Token);
            // Under the poll gate, so that a poll answered before the launch is not applied after it.
            await _pollGate.WaitAsync(_lifetime.Token);
            try { ApplyState(reply.RootElement); }
            finally { _pollGate.Release(); }
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally
        {
            _launching = false;
            UpdateHeader();
        }
    }

    /// <summary>
    /// _gameSession holds the session from the first line until the transport stops, so Launch
    /// stays disabled; a missing or failing transport DLL ends here as a status line.
    /// </summary>
    private async Task StartGameAsync(string session, string sessionGuid, string secret, string clientId, string playerName)
    {
        // Set before any await, so Launch is disabled for the whole start.
        _gameSession = session;
        UpdateHeader();
        try
        {
            if (!await GamePrerequisites.EnsureAsync(this, _settings, _lifetime.Token))
            {
                StatusText.Text = "The game was not started: its setup is incomplete.";
                // Each failure path clears the session so that Launch becomes usable again.
                _gameSession = "";
                return;
            }
            StatusText.Text = "Choosing a relay…";
            // With no relay available the exception is caught below and shown as the status line.
            var relay = await ChooseRelayAsync() ?? throw new ApiException("No relay is available for the game.");
            // Created once and reused for later sessions, so StatusChanged is subscribed only
            // once.
            _transport ??= CreateTransport();
            // A non-zero return means the start failed, and LastError holds the reason.
            if (_transport.Start(_isHost, relay.Host, (ushort)relay.Port, session, sessionGuid, secret,
                    clientId, playerName, _settings.GamePath) != 0)
            {
                StatusText.Text = _transport.LastError;
                _gameSession = "";
                return;
            }
            AudioPlaybackService.Instance.SetGameActive(true);
            PlaySound("stg_launch");
            StatusText.Text = $"Starting the game through {relay.Region}…";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            _gameSession = "";
        }
        finally { UpdateHeader(); }
    }

    /// <summary>Probes only when the automatic choice needs scores (no listed relay is the override).</summary>
    private async Task<RelayCandidate?> ChooseRelayAsync()
    {
        // get_relays is requested with no extra query values.
        using var document = await _api.GetAsync("get_relays", null, _lifetime.Token);
        var relays = RoomRules.Relays(document.RootElement);
        // Example: if the override matches a listed relay, no probes run and ChooseRelay returns
        // that relay; otherwise, with automatic selection, all relays are probed at once.
        if (_settings.AutomaticRelaySelection &&
            !relays.Any(relay => relay.Id.Equals(_settings.RelayOverride, StringComparison.OrdinalIgnoreCase)))
            await Task.WhenAll(relays.Select(relay => RelayProbeService.ProbeAsync(relay, 4, _lifetime.Token)));
        return RoomRules.ChooseRelay(relays, _settings.RelayOverride, _settings.AutomaticRelaySelection);
    }

    /// <summary>The native callback runs on the transport's thread; its status is handled on the UI thread.</summary>
    private NativeTransport CreateTransport()
    {
        var transport = new NativeTransport();
        // InvokeAsync queues the handling on the window's dispatcher without blocking the
        // transport's thread.
        transport.StatusChanged += (state, message) => Dispatcher.InvokeAsync(() => TransportChanged(state, message));
        return transport;
    }

    /// <summary>When the game stops or fails, audio comes back and the host tells the server the session ended.</summary>
    private void TransportChanged(TransportState state, string message)
    {
        // Callbacks queued after the window closed are ignored.
        if (_lifetime.IsCancellationRequested) return;
        // The callback's message is shown first; with none, Failed shows LastError and other
        // states show "Game: " followed by the state.
        StatusText.Text = message.Length > 0 ? message
            : state == TransportState.Failed ? _transport?.LastError ?? "" : "Game: " + state;
        // Only Stopped or Failed, and only while a session is set, end the game; clearing the
        // session below keeps a second terminal callback from ending it again.
        if (state is not (TransportState.Stopped or TransportState.Failed) || _gameSession.Length == 0) return;
        AudioPlaybackService.Instance.SetGameActive(false);
        // The session is passed before it is cleared on the next line.
        if (_isHost) _ = EndGameAsync(_gameSession);
        _gameSession = "";
        UpdateHeader();
    }

    private async Task EndGameAsync(string session)
    {
        try
        {
            var request = RoomQuery();
            request["session"] = session;
            using var _ = await _api.PostAsync("end_game", request, _lifetime.Token);
            // The poll picks up the session's ended fields, which become the end row.
            await PollAsync();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private async void Send_Click(object sender, RoutedEventArgs e) => await SendAsync();

    private async void Composer_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the suggestion popup; when the popup is open, Tab completes the command to
        // "/invite".
        if (e.Key == Key.Escape) InvitePopup.IsOpen = false;
        if (e.Key == Key.Tab && InvitePopup.IsOpen)
        {
            Composer.Text = "/invite";
            Composer.CaretIndex = Composer.Text.Length;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Marked handled before the await, since the handler returns to WPF at that point.
            e.Handled = true;
            await SendAsync();
        }
    }

    private void Composer_TextChanged(object sender, TextChangedEventArgs e) =>
        InvitePopup.IsOpen = ChatCommands.Suggestions(Composer.Text).Count > 0;

    private async void InviteSuggestion_Click(object sender, RoutedEventArgs e)
    {
        // Replaces whatever was typed, so the click sends the invite command itself.
        Composer.Text = "/invite";
        await SendAsync();
    }

    /// <summary>
    /// As General Chat: text, a prepared attachment (its caption) or /invite (send_room_invite);
    /// text and attachments go to the room channel.
    /// </summary>
    private async Task SendAsync()
    {
        if (_sending) return;
        var text = Composer.Text.Trim();
        var path = _pendingMediaPath;
        var upload = _pendingUpload;
        // Nothing is sent when there is neither text nor an attachment.
        if (text.Length == 0 && path is null) return;
        // With an attachment, "/invite" text is a caption, not an invite.
        var invite = ChatCommands.IsInvite(text) && path is null;
        _sending = true;
        // The composer and attachment are cleared and the upload detached before any await, so the
        // user can write the next message and a remove or paste cannot touch the one in flight.
        Composer.Clear();
        InvitePopup.IsOpen = false;
        _pendingUpload = null;
        _pendingMediaPath = null;
        Attachment.Clear();
        var audio = path is not null && ChatAttachment.IsAudio(path);
        // The optimistic row shows a generated invite line for invites, the local file as an image
        // preview (not for audio), a GIF flag from the extension, and an empty voice value for
        // audio.
        var pending = OptimisticChat.Add(_state.Chat, _settings,
            invite ? $"{_settings.Username} is inviting you to join {_roomName}." : text, upload?.RequestId,
            path is not null && !audio ? new Uri(Path.GetFullPath(path)).AbsoluteUri : null,
            path is not null && Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase),
            audio ? "" : null);
        // If the row is discarded, the upload is cancelled and the temporary file deleted.
        pending.DiscardSend = () => { upload?.Cancel(); ChatAttachment.DeleteTemporary(path ?? ""); };
        ChatScroll.ScrollToBottom(ChatList);
        try
        {
            await OptimisticChat.SendAsync(_state.Chat, pending, async nonce =>
            {
                if (upload is not null)
                {
                    // A failed or cancelled upload is restarted before being committed with the
                    // text as its caption.
                    if (upload.Ready.IsFaulted || upload.Ready.IsCanceled) upload.Retry();
                    return await upload.CommitAsync(text, "room", "", _lifetime.Token);
                }
                // Invites carry only the peer credentials and no channel; text goes to send_shout
                // on the room channel.
                var query = invite ? _api.PeerAuth() : RoomQuery();
                query["message"] = text;
                // The nonce is sent as request_id, the field that CreateChatItem reads back into
                // ClientNonce.
                query["request_id"] = nonce;
                if (!invite) query["channel"] = "room";
                return await _api.PostAsync(invite ? "send_room_invite" : "send_shout", query, _lifetime.Token);
            }, () => ChatAttachment.DeleteTemporary(path ?? ""));
            // Polls at once so the server's copy of the message arrives without waiting for the
            // next tick.
            await PollAsync();
        }
        finally { _sending = false; }
    }

    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = ChatAttachment.PickerFilter, Multiselect = false, Title = "Choose an image or audio file" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // An invalid file throws here and is shown as a warning instead of being attached.
            ChatAttachment.Validate(dialog.FileName);
            SetPendingMedia(dialog.FileName);
        }
        catch (Exception ex) { AppDialog.Show(this, ex.Message, "Attach media", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>The upload starts on selection, so a send only commits it.</summary>
    private void SetPendingMedia(string path)
    {
        // Paste reaches this method as well as the picker; during a send it throws instead of
        // replacing the attachment.
        if (_sending) throw new ApiException("Wait for the current message to finish sending.");
        // Choosing the same file with a live upload changes nothing.
        if (_pendingMediaPath == path && _pendingUpload is not null) return;
        // Any previous upload is cancelled and its temporary file deleted before the new one takes
        // over.
        _pendingUpload?.Cancel();
        ChatAttachment.DeleteTemporary(_pendingMediaPath ?? "");
        Attachment.ShowFile(path);
        _pendingMediaPath = path;
        var upload = _pendingUpload = new PendingMediaUpload(_api, path);
        Attachment.SetUploading(true);
        StatusText.Text = "Uploading " + Path.GetFileName(path) + "…";
        _ = ObserveUploadAsync(upload);
        Composer.Focus();
    }

    private async Task ObserveUploadAsync(PendingMediaUpload upload)
    {
        // Each step checks that this upload is still the pending one, so a replaced or already
        // sent upload cannot overwrite the status of the current one.
        try { await upload.Ready; if (_pendingUpload == upload) StatusText.Text = "Attachment ready to send."; }
        catch (Exception error) { if (_pendingUpload == upload) { StatusText.Text = error.Message; Attachment.SetFailed(error.Message); } }
        finally { if (_pendingUpload == upload) Attachment.SetUploading(false); }
    }

    private void ClearPendingMedia()
    {
        _pendingUpload?.Cancel();
        _pendingUpload = null;
        ChatAttachment.DeleteTemporary(_pendingMediaPath ?? "");
        _pendingMediaPath = null;
        Attachment.Clear();
    }

    private void Emoji_Click(object sender, RoutedEventArgs e) =>
        EmojiPicker.Show((FrameworkElement)sender, Composer, _settings);

    private async void Gif_Click(object sender, RoutedEventArgs e)
    {
        if (_sending) return;
        var picker = new GifPickerWindow(_api) { Owner = this };
        if (picker.ShowDialog() != true || picker.SelectedGif is not { } gif) return;
        _sending = true;
        // The row shows the remote GIF URL immediately, with no request id.
        var pending = OptimisticChat.Add(_state.Chat, _settings, "", null, gif.MediaUrl, true);
        ChatScroll.ScrollToBottom(ChatList);
        try
        {
            await OptimisticChat.SendAsync(_state.Chat, pending,
                nonce => _api.SendGifAsync(gif, global: false, _lifetime.Token, nonce));
            await PollAsync();
        }
        finally { _sending = false; }
    }

    private void Voice_Click(object sender, RoutedEventArgs e)
    {
        if (_sending) return;
        if (!_settings.VoiceMessagesEnabled)
        {
            AppDialog.Show(this, "Enable voice recording in Settings → Voice.", "Voice messages", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The overlay is created once; its handlers are attached only then, and later clicks
        // reopen it.
        if (_voiceOverlay is null)
        {
            _voiceOverlay = new VoiceRecorderOverlay(_settings);
            _voiceOverlay.Closed += (_, _) => VoiceOverlayHost.Visibility = Visibility.Collapsed;
            _voiceOverlay.RecordingSubmitted += async (_, wave) => await SubmitVoiceAsync(wave);
            VoiceOverlayHost.Children.Add(_voiceOverlay);
        }
        VoiceOverlayHost.Visibility = Visibility.Visible;
        _voiceOverlay.Open();
    }

    private async Task SubmitVoiceAsync(byte[] recording)
    {
        if (_sending) return;
        _sending = true;
        var pending = OptimisticChat.Add(_state.Chat, _settings, "Voice message", null, null, false, "");
        ChatScroll.ScrollToBottom(ChatList);
        try
        {
            await OptimisticChat.SendAsync(_state.Chat, pending,
                nonce => _api.UploadVoiceAsync(recording, _roomName, _lifetime.Token, "room", nonce, ""));
            await PollAsync();
        }
        finally { _sending = false; }
    }

    private void ChatList_PreviewMouseWheel(object sender, MouseWheelEventArgs e) =>
        e.Handled = ChatScroll.ScrollByWheel(ChatList, e.Delta);

    private void ChatMedia_LoadCompleted(bool success)
    {
        // A finished image load grows its row, so the list scrolls again if it was following.
        if (success && ChatScroll.ShouldFollowNewContent(ChatList)) ChatScroll.ScrollToBottom(ChatList);
    }

    /// <summary>Menu Tags are the lobby's NavigateFromRoom actions ("command" or "command:payload").</summary>
    private void Navigate_Click(object sender, RoutedEventArgs e) => _lobby.NavigateFromRoom((string)((MenuItem)sender).Tag);

    /// <summary>A double-click opens a private message, or the profile editor on the own row.</summary>
    private void PlayersList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (PlayersList.SelectedItem is not PlayerItem player) return;
        // The own row opens the lobby's profile editor instead of a private message.
        if (player.IsCurrentUser) _lobby.EditOwnProfile();
        else PrivateMessageWindows.Open(_settings, player.ClientId, player.EffectiveName, player.AvatarUrl);
    }

    private void PlayerMenu_Click(object sender, RoutedEventArgs e)
    {
        if (PlayersList.SelectedItem is not PlayerItem player) return;
        // A "copy" tag copies the player's public id; any other tag opens a private message.
        if (Equals(((MenuItem)sender).Tag, "copy")) Clipboard.SetText(player.PublicId);
        else PrivateMessageWindows.Open(_settings, player.ClientId, player.EffectiveName, player.AvatarUrl);
    }
}

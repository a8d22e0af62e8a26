/*
 * Bindable view models for the lobby, chat, social notices, GIF search and relay testing.
 * PlayerItem, ChatItem and LobbyState derive from ObservableModel and route each write through
 * Set, which also names the computed properties that depend on that field so their bindings
 * refresh together. Apply and Accept copy a freshly built instance into an already bound one, so
 * the UI keeps its existing object. PilotPortraits supplies hashed portrait paths and shared
 * frozen brushes that the items' brush properties return. The remaining record types are init-only
 * or plain setters and raise no notifications.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace FenvaTra;

/// <summary>
/// A lobby player row. Its fields mutate in place, so bound elements update without
/// re-templating.
/// </summary>
public sealed class PlayerItem : ObservableModel
{
    private string _clientId = "";
    private long _playerId;
    private string _role = "";
    private string _username = "";
    /// <summary>
    /// The default room is "Lobby", so a new row reads "In Lobby" in PresenceText until a room is
    /// applied.
    /// </summary>
    private string _room = "Lobby";
    private bool _online = true;
    private bool _isHost;
    private bool _isFriend;
    private string _status = "Online";
    private string _awayMessage = "";
    private string _avatarUrl = "";
    private string _bannerUrl = "";
    /// <summary>
    /// Banner focus starts centred (0.5, 0.5) at zoom 1.
    /// </summary>
    private double _bannerPositionX = 0.5;
    private double _bannerPositionY = 0.5;
    private double _bannerZoom = 1;
    private bool _sidebarBannerEnabled = true;
    private bool _showBanner = true;
    private string _streamUrl = "";
    private bool _isReady;
    private string _displayName = "";
    private bool _isCurrentUser;
    /// <summary>
    /// _pingBars starts at 0, and the hysteresis test needs both old and new bars above 0, so the
    /// first real reading always sets the signal directly.
    /// </summary>
    private int _pingMs;
    private int _pingBars;
    private bool _showAvatar = true;
    private bool _showPing = true;

    // Stable row identity: Apply never overwrites the client ID.
    public string ClientId { get => _clientId; set => Set(ref _clientId, value, nameof(ClientId), nameof(PilotImage)); }
    /// <summary>
    /// Changing PlayerId also re-raises PublicId, which falls back to ClientId while PlayerId is 0
    /// or negative.
    /// </summary>
    public long PlayerId { get => _playerId; set => Set(ref _playerId, value, nameof(PlayerId), nameof(PublicId)); }
    /// <summary>The player row ID when available; otherwise the client ID.</summary>
    public string PublicId => PlayerId > 0 ? PlayerId.ToString() : ClientId;
    public string Role { get => _role; set => Set(ref _role, value, nameof(Role), nameof(IsModerator), nameof(SidebarNameBrush)); }
    /// <summary>
    /// Compared case-insensitively, so "moderator" also qualifies and turns SidebarNameBrush gold.
    /// </summary>
    public bool IsModerator => Role.Equals("Moderator", StringComparison.OrdinalIgnoreCase);
    public string Username { get => _username; set => Set(ref _username, value, nameof(Username), nameof(EffectiveName), nameof(PilotImage)); }
    public string Room { get => _room; set => Set(ref _room, value, nameof(Room), nameof(PresenceText), nameof(SidebarPresenceText), nameof(SidebarIndicatorState)); }
    /// <summary>
    /// Online feeds every presence-derived property, so its change notification lists all of them.
    /// </summary>
    public bool Online { get => _online; set => Set(ref _online, value, nameof(Online), nameof(PresenceText), nameof(SidebarPresenceText), nameof(SidebarIndicatorState), nameof(PresenceBrush), nameof(StatusIcon)); }
    public bool IsHost { get => _isHost; set => Set(ref _isHost, value, nameof(IsHost), nameof(ReadyText), nameof(RoomPresenceText)); }
    public bool IsFriend { get => _isFriend; set => Set(ref _isFriend, value, nameof(IsFriend)); }
    /// <summary>
    /// Status changes ripple into the same presence texts, indicator, brush and icon as Online.
    /// </summary>
    public string Status { get => _status; set => Set(ref _status, value, nameof(Status), nameof(PresenceText), nameof(SidebarPresenceText), nameof(SidebarIndicatorState), nameof(PresenceBrush), nameof(StatusIcon)); }
    public string AwayMessage { get => _awayMessage; set => Set(ref _awayMessage, value, nameof(AwayMessage)); }
    public string AvatarUrl { get => _avatarUrl; set => Set(ref _avatarUrl, value, nameof(AvatarUrl)); }
    public string BannerUrl { get => _bannerUrl; set => Set(ref _bannerUrl, value, nameof(BannerUrl), nameof(HasSidebarBanner)); }
    public double BannerPositionX { get => _bannerPositionX; set => Set(ref _bannerPositionX, value, nameof(BannerPositionX)); }
    public double BannerPositionY { get => _bannerPositionY; set => Set(ref _bannerPositionY, value, nameof(BannerPositionY)); }
    public double BannerZoom { get => _bannerZoom; set => Set(ref _bannerZoom, value, nameof(BannerZoom)); }
    public bool SidebarBannerEnabled { get => _sidebarBannerEnabled; set => Set(ref _sidebarBannerEnabled, value, nameof(SidebarBannerEnabled), nameof(HasSidebarBanner)); }
    public bool ShowBanner { get => _showBanner; set => Set(ref _showBanner, value, nameof(ShowBanner), nameof(HasSidebarBanner)); }
    /// <summary>
    /// For example, BannerUrl "x.png" with both flags true gives true; a whitespace-only URL or
    /// either flag false gives false.
    /// </summary>
    public bool HasSidebarBanner => ShowBanner && SidebarBannerEnabled && !string.IsNullOrWhiteSpace(BannerUrl);
    public string StreamUrl { get => _streamUrl; set => Set(ref _streamUrl, value, nameof(StreamUrl)); }
    public bool IsReady { get => _isReady; set => Set(ref _isReady, value, nameof(IsReady), nameof(ReadyText), nameof(RoomPresenceText)); }
    public string DisplayName { get => _displayName; set => Set(ref _displayName, value, nameof(DisplayName), nameof(EffectiveName)); }
    public bool IsCurrentUser { get => _isCurrentUser; set => Set(ref _isCurrentUser, value, nameof(IsCurrentUser), nameof(SidebarNameBrush)); }
    public int PingMs
    {
        get => _pingMs;
        set
        {
            // Negative readings are clamped to 0, which means unavailable. When Set reports no
            // change, the bars are left alone. PingText is raised even when the bar update below
            // is suppressed, so the text can move while the bars stay put.
            if (!Set(ref _pingMs, Math.Max(0, value), nameof(PingMs), nameof(PingText))) return;

            // Signal hysteresis: a one-bar change within 15 ms of the crossing is ignored.
            // Larger jumps always apply.
            var bars = PingBarsFor(_pingMs);
            // Worked example: the bars are 5 (reading 150) and the new reading is 205, giving 4
            // bars. The step is one bar, so the boundary is LowerBoundFor(4) = 200. Since |205 −
            // 200| = 5 < 15, the bars stay at 5. A reading of 215 would apply. Any change to or
            // from 0 bars, or a change of two or more bars, skips this check.
            if (bars != _pingBars && bars > 0 && _pingBars > 0 && Math.Abs(bars - _pingBars) == 1)
            {
                // The boundary is the lower edge of the slower band, which is the crossing line
                // between the two adjacent bands. Going 5 to 6 bars uses 100, and going 5 to 4
                // bars uses 200.
                var boundary = _pingBars > bars ? LowerBoundFor(bars) : LowerBoundFor(_pingBars);
                if (Math.Abs(_pingMs - boundary) < 15) return;
            }

            // Only reached when the change is large enough or not a single-step move between
            // non-zero bars.
            PingBars = bars;
        }
    }
    /// <summary>Consumers bind to this signal, never to the raw reading, so ping bursts
    /// straddling a boundary don't make it oscillate.</summary>
    public int PingBars
    {
        get => _pingBars;
        // The setter is private, so only the PingMs setter and its hysteresis can change the
        // signal.
        private set => Set(ref _pingBars, value, nameof(PingBars));
    }

    /// <summary>Maps a raw reading to signal bars: 0 when unavailable, 1 at 550 ms and
    /// above, through 6 below 100 ms.</summary>
    public static int PingBarsFor(int milliseconds) => milliseconds switch
    {
        <= 0 => 0,
        < 100 => 6,
        < 200 => 5,
        < 300 => 4,
        < 450 => 3,
        < 550 => 2,
        _ => 1,
    };

    /// <summary>The lowest reading whose bars match the given signal.</summary>
    private static int LowerBoundFor(int bars) => bars switch
    {
        6 => 0,
        5 => 100,
        4 => 200,
        3 => 300,
        2 => 450,
        1 => 550,
        _ => 0,
    };
    public bool ShowAvatar { get => _showAvatar; set => Set(ref _showAvatar, value, nameof(ShowAvatar)); }
    public bool ShowPing { get => _showPing; set => Set(ref _showPing, value, nameof(ShowPing)); }
    /// <summary>
    /// Uses the clamped value, so any non-positive reading shows "Ping unavailable".
    /// </summary>
    public string PingText => PingMs <= 0 ? "Ping unavailable" : $"{PingMs} ms";
    /// <summary>
    /// Only an empty DisplayName falls back to Username; a whitespace-only display name is shown as
    /// is.
    /// </summary>
    public string EffectiveName => DisplayName.Length > 0 ? DisplayName : Username;
    /// <summary>
    /// Checked in order: offline, then any non-"Online" status shown verbatim (e.g. "Away"), then
    /// room. The status test ignores case but the "Lobby" test is ordinal, so a room "lobby"
    /// renders "In lobby".
    /// </summary>
    public string PresenceText => !Online ? "Offline" : !Status.Equals("Online", StringComparison.OrdinalIgnoreCase) ? Status : string.Equals(Room, "Lobby", StringComparison.Ordinal) ? "In Lobby" : $"In {Room}";
    /// <summary>
    /// "In Game" status wins over room. Outside the lobby, a leading '#' is trimmed before being
    /// re-added, so rooms "7" and "#7" both give "In Room – #7". In the lobby, any status other
    /// than "Online" is shown as is.
    /// </summary>
    public string SidebarPresenceText => !Online ? "Offline" : Status.Equals("In Game", StringComparison.OrdinalIgnoreCase) ? "In Game" : Room.Equals("Lobby", StringComparison.OrdinalIgnoreCase) ? Status.Equals("Online", StringComparison.OrdinalIgnoreCase) ? "Online" : Status : "In Room – #" + Room.TrimStart('#');
    /// <summary>
    /// Precedence: Offline, then Do Not Disturb, then Away, Busy or Idle map to "Waiting". After
    /// that, lobby or In Game gives "Online", and any other room gives "Waiting".
    /// </summary>
    public string SidebarIndicatorState => !Online ? "Offline" : Status.Equals("Do Not Disturb", StringComparison.OrdinalIgnoreCase) ? "Do Not Disturb" : Status.Equals("Away", StringComparison.OrdinalIgnoreCase) || Status.Equals("Busy", StringComparison.OrdinalIgnoreCase) || Status.Equals("Idle", StringComparison.OrdinalIgnoreCase) ? "Waiting" : Room.Equals("Lobby", StringComparison.OrdinalIgnoreCase) || Status.Equals("In Game", StringComparison.OrdinalIgnoreCase) ? "Online" : "Waiting";
    public string ReadyText => IsHost ? "Host" : IsReady ? "Ready" : "Not Ready";
    /// <summary>
    /// Unlike ReadyText, a host here also shows readiness, e.g. "Host – Ready".
    /// </summary>
    public string RoomPresenceText => IsHost ? "Host – " + (IsReady ? "Ready" : "Not Ready") : IsReady ? "Ready" : "Not Ready";
    /// <summary>
    /// The portrait follows ClientId, and Username only while ClientId is empty, so renames don't
    /// change it once a client ID is set.
    /// </summary>
    public string PilotImage => PilotPortraits.For(ClientId.Length > 0 ? ClientId : Username);
    public Brush SidebarNameBrush => IsModerator ? PilotPortraits.ModeratorBrush : PilotPortraits.PrimaryTextBrush;
    /// <summary>
    /// Busy status is not listed, so a Busy player gets the online colour here while the indicator
    /// state says "Waiting".
    /// </summary>
    public Brush PresenceBrush => !Online ? PilotPortraits.OfflineBrush : Status.Equals("Do Not Disturb", StringComparison.OrdinalIgnoreCase) ? PilotPortraits.DoNotDisturbBrush : Status.Equals("Idle", StringComparison.OrdinalIgnoreCase) || Status.Equals("Away", StringComparison.OrdinalIgnoreCase) ? PilotPortraits.IdleBrush : PilotPortraits.OnlineBrush;
    /// <summary>
    /// Do Not Disturb falls through to the Ready icon; only Idle and Away get the away icon.
    /// </summary>
    public string StatusIcon => !Online ? "/Assets/NotReady.png" : Status.Equals("Idle", StringComparison.OrdinalIgnoreCase) || Status.Equals("Away", StringComparison.OrdinalIgnoreCase) ? "/Assets/Away.png" : "/Assets/Ready.png";

    /// <summary>Updates every field of this row in place from a freshly-built value, preserving
    /// the row's identity (and any bindings).</summary>
    public void Apply(PlayerItem value)
    {
        // ClientId is deliberately not copied. The ID is the reconciliation key, and the row must
        // keep it.
        PlayerId = value.PlayerId;
        Role = value.Role;
        Username = value.Username;
        Room = value.Room;
        Online = value.Online;
        IsHost = value.IsHost;
        IsFriend = value.IsFriend;
        Status = value.Status;
        AwayMessage = value.AwayMessage;
        AvatarUrl = value.AvatarUrl;
        BannerUrl = value.BannerUrl;
        BannerPositionX = value.BannerPositionX;
        BannerPositionY = value.BannerPositionY;
        BannerZoom = value.BannerZoom;
        SidebarBannerEnabled = value.SidebarBannerEnabled;
        ShowBanner = value.ShowBanner;
        IsReady = value.IsReady;
        StreamUrl = value.StreamUrl;
        DisplayName = value.DisplayName;
        IsCurrentUser = value.IsCurrentUser;
        // The copied reading goes through the PingMs hysteresis, so this row's PingBars can differ
        // from value.PingBars.
        PingMs = value.PingMs;
        ShowAvatar = value.ShowAvatar;
        ShowPing = value.ShowPing;
    }
}

/// <summary>
/// A chat or shoutbox row that may start as an optimistic local send. The row tracks that send's
/// state and callbacks until Accept or CompleteSend settles it.
/// </summary>
public sealed class ChatItem : ObservableModel
{
    private long _id;
    private System.DateTimeOffset _timestamp;
    private string _message = "";
    private string _mediaUrl;
    private string _voiceUrl;
    /// <summary>
    /// Defaults to Sent, so rows built from server data look delivered without extra setup.
    /// </summary>
    private ChatSendState _sendState = ChatSendState.Sent;

    /// <summary>Client-side correlation key for a send; empty by default.</summary>
    public string ClientNonce { get; init; } = "";
    /// <summary>Creation tick (Environment.TickCount64) captured when the row is built.
    /// Init-only, so it never restarts when a failed send is retried.</summary>
    internal long SendCreatedTick { get; init; } = Environment.TickCount64;
    /// <summary>
    /// Has no change notification; bindings read it only when they are otherwise refreshed, e.g.
    /// when SendState changes.
    /// </summary>
    public string FailureReason { get; internal set; } = "";
    private Brush _usernameBrush = Brushes.Black;
    private Brush _messageBrush = Brushes.Black;

    /// <summary>True only for a row this client committed on its own behalf.</summary>
    public bool IsLocalSend { get; init; }

    public ChatSendState SendState
    {
        get => _sendState;
        set => Set(ref _sendState, value, nameof(SendState), nameof(DeliveryOpacity), nameof(IsFailed));
    }

    /// <summary>
    /// default(ChatSendState) is Pending, so only pending rows are dimmed to 0.48; Sent and Failed
    /// rows render fully opaque.
    /// </summary>
    public double DeliveryOpacity => SendState != default ? 1 : 0.48;
    public bool IsFailed => SendState == ChatSendState.Failed;
    /// <summary>
    /// The retry and discard hooks are attached by the sender and cleared together in CompleteSend.
    /// </summary>
    internal Func<Task> RetrySend { get; set; }
    internal Action DiscardSend { get; set; }
    /// <summary>Invoked at most once, when the send completes; cleared by
    /// <see cref="CompleteSend"/>.</summary>
    internal Action SendAccepted { get; set; }
    /// <summary>
    /// When no retry hook is set (e.g. after completion), this returns an already completed task
    /// instead of null.
    /// </summary>
    public Task RetryAsync() => RetrySend?.Invoke() ?? Task.CompletedTask;
    public string Role { get; init; } = "";
    public string StreamUrl { get; init; } = "";
    public string Username { get; init; } = "";
    public string SenderId { get; init; } = "";
    public string AvatarUrl { get; init; } = "";
    public string VoiceUrl
    {
        get => _voiceUrl;
        set => Set(ref _voiceUrl, value, nameof(VoiceUrl), nameof(HasAttachment));
    }

    /// <summary>
    /// Id and Timestamp are settable with notification so Accept can replace them on a row that is
    /// already displayed.
    /// </summary>
    public long Id { get => _id; set => Set(ref _id, value, nameof(Id)); }
    public string Message { get => _message; set => Set(ref _message, value, nameof(Message), nameof(HasMessage)); }

    /// <summary>Change-notified so server reconciliation can update a confirmed message's
    /// time.</summary>
    public System.DateTimeOffset Timestamp
    {
        get => _timestamp;
        set => Set(ref _timestamp, value, nameof(Timestamp), nameof(TimeText));
    }

    public string MediaUrl
    {
        get => _mediaUrl;
        set => Set(ref _mediaUrl, value, nameof(MediaUrl), nameof(HasMedia), nameof(HasAttachment));
    }

    public bool IsGif { get; init; }
    /// <summary>
    /// GIFs get a smaller bounding box: 269×166 versus 336×208 for other media.
    /// </summary>
    public double GeneralMediaMaxWidth => IsGif ? 269 : 336;
    public double GeneralMediaMaxHeight => IsGif ? 166 : 208;
    public Brush UsernameBrush { get => _usernameBrush; set => Set(ref _usernameBrush, value, nameof(UsernameBrush)); }
    public Brush MessageBrush { get => _messageBrush; set => Set(ref _messageBrush, value, nameof(MessageBrush)); }
    /// <summary>
    /// TimeFormat is init-only, so Timestamp is the only change that re-raises TimeText.
    /// </summary>
    public string TimeText => ChatTimestampFormatter.Format(Timestamp, format: TimeFormat);
    public string TimeFormat { get; init; } = "24-hour";
    public bool IsOwnMessage { get; init; }
    public RoomEventKind EventKind { get; init; } = RoomEventKind.None;
    /// <summary>
    /// A row counts as a system row either through an event kind, or as a "System" username with no
    /// sender id.
    /// </summary>
    public bool IsSystem => EventKind != RoomEventKind.None || (Username.Equals("System", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(SenderId));
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);
    public bool HasMedia => !string.IsNullOrWhiteSpace(MediaUrl);
    /// <summary>
    /// True for an image or media URL or a voice clip; a message with only text has no attachment.
    /// </summary>
    public bool HasAttachment => HasMedia || !string.IsNullOrWhiteSpace(VoiceUrl);

    /// <summary>Room invitation metadata lives on the authoritative shoutbox row.</summary>
    public string InviteRoom { get; set; } = "";
    /// <summary>
    /// These invite setters raise no notifications themselves, which is why Accept raises them
    /// explicitly.
    /// </summary>
    public string InviterClientId { get; set; } = "";
    public string InvitePrefix { get; set; } = "";
    public string InviteSuffix { get; set; } = "";
    public string InviteRoomId { get; set; } = "";
    public string InviteNoticeId { get; set; } = "";

    /// <summary>A deterministic pilot portrait derived through <see cref="PilotPortraits.For"/>
    /// from the sender's id, or the username when no sender id is present. Independent of
    /// <see cref="MediaUrl"/>, which is an attachment.</summary>
    public string PilotImage => PilotPortraits.For(SenderId.Length > 0 ? SenderId : Username);

    /// <summary>
    /// Same moderator rule as PlayerItem, but keyed on the init-only Role, so it never changes
    /// after construction.
    /// </summary>
    public Brush SidebarNameBrush =>
        Role.Equals("Moderator", StringComparison.OrdinalIgnoreCase)
            ? PilotPortraits.ModeratorBrush
            : PilotPortraits.PrimaryTextBrush;

    /// <summary>
    /// Completes an optimistic row with its authoritative record. The caller's binding
    /// and screen position stay; the renderer updates the bound side.
    /// </summary>
    internal void Accept(ChatItem canonical)
    {
        // Order matters: content first, then the invite notifications, then SendState = Sent, and
        // CompleteSend last. This way the completion callback sees a row that already shows as
        // delivered.
        Id = canonical.Id;
        Timestamp = canonical.Timestamp;
        Message = canonical.Message;
        MediaUrl = canonical.MediaUrl;
        VoiceUrl = canonical.VoiceUrl;
        InviteRoom = canonical.InviteRoom;
        InviterClientId = canonical.InviterClientId;
        InvitePrefix = canonical.InvitePrefix;
        InviteSuffix = canonical.InviteSuffix;
        InviteRoomId = canonical.InviteRoomId;
        InviteNoticeId = canonical.InviteNoticeId;
        // Manual notifications are needed because the invite properties are plain auto-properties.
        OnChanged(nameof(InviteRoom));
        OnChanged(nameof(InviterClientId));
        OnChanged(nameof(InvitePrefix));
        OnChanged(nameof(InviteSuffix));
        OnChanged(nameof(InviteRoomId));
        OnChanged(nameof(InviteNoticeId));
        SendState = ChatSendState.Sent;
        CompleteSend();
    }

    internal void CompleteSend()
    {
        // All three hooks are captured and cleared before invoking, so a re-entrant or second call
        // finds SendAccepted null and does nothing. This is what keeps the callback to at most one
        // run.
        var completion = SendAccepted;
        SendAccepted = null;
        RetrySend = null;
        DiscardSend = null;
        completion?.Invoke();
    }
}

/// <summary>
/// Deterministic portrait selection and shared brushes used by the player, chat and social rows.
/// </summary>
internal static class PilotPortraits
{
    public static string For(string identity)
    {
        // Uses the 32-bit FNV-1a offset basis and prime. Each character is upper-cased invariantly
        // before mixing, so "Ace" and "ACE" map to the same portrait.
        uint hash = 2166136261;
        foreach (var c in identity)
            hash = (hash ^ char.ToUpperInvariant(c)) * 16777619;
        // The hash is reduced to 0–29 and zero-padded, e.g. 7 becomes PILOT07.png.
        int number = (int)(hash % 30);
        return $"pack://application:,,,/Assets/Pilots/PILOT{number:00}.png";
    }

    /// <summary>Frozen once so every row shares one immutable, thread-safe instance instead
    /// of allocating a fresh brush per rebuild.</summary>
    public static readonly Brush PrimaryTextBrush = FrozenBrush(245, 245, 245);
    public static readonly Brush OnlineBrush = FrozenBrush(90, 175, 106);
    public static readonly Brush DoNotDisturbBrush = FrozenBrush(228, 59, 36);
    public static readonly Brush IdleBrush = FrozenBrush(232, 197, 60);
    public static readonly Brush OfflineBrush = FrozenBrush(94, 93, 91);
    public static readonly Brush ModeratorBrush = FrozenBrush(255, 195, 0);

    /// <summary>
    /// The RGB overload makes the brush fully opaque (alpha 255).
    /// </summary>
    public static Brush FrozenBrush(byte red, byte green, byte blue) =>
        FrozenBrush(255, red, green, blue);
    public static Brush FrozenBrush(byte alpha, byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
        // A frozen WPF Freezable cannot be modified, and can be read from threads other than the
        // one that created it.
        brush.Freeze();
        return brush;
    }
}
/// <summary>
/// A GIF search result; all values are init-only and Title defaults to "GIF".
/// </summary>
public sealed class GifSearchItem
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "GIF";
    public string PreviewUrl { get; init; } = "";
    public string MediaUrl { get; init; } = "";
    /// <summary>
    /// KLIPY's per-result send-analytics URL, to be reported when the GIF is actually sent.
    /// </summary>
    public string AnalyticsSendUrl { get; init; } = "";
}

/// <summary>
/// An incoming friend request. It is immutable, and its name colour follows the same moderator rule
/// as the other rows.
/// </summary>
public sealed class FriendRequestItem
{
    public string Id { get; init; } = "";
    public string SenderId { get; init; } = "";
    public string Username { get; init; } = "";
    public string Role { get; init; } = "";
    public System.DateTimeOffset Timestamp { get; init; }
    public Brush UsernameBrush => Role.Equals("Moderator", StringComparison.OrdinalIgnoreCase) ? PilotPortraits.ModeratorBrush : PilotPortraits.PrimaryTextBrush;
}
public sealed class SocialNoticeItem
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";
    public string SenderId { get; init; } = "";
    public string Username { get; init; } = "";
    public string Role { get; init; } = "";
    public string Room { get; init; } = "";
    public System.DateTimeOffset Timestamp { get; init; }
    public Brush UsernameBrush => Role.Equals("Moderator", StringComparison.OrdinalIgnoreCase) ? PilotPortraits.ModeratorBrush : PilotPortraits.PrimaryTextBrush;
    /// <summary>
    /// Only the exact lower-case Kind "invite" yields the invitation wording; every other kind,
    /// including an empty one, reads as a join request.
    /// </summary>
    public string Summary => Kind == "invite" ? Username + " invited you to " + Room : Username + " wants to join " + Room;
}

public sealed class DirectMessageItem
{
    public long Id { get; init; }
    public string OtherId { get; init; } = "";
    public string SenderId { get; init; } = "";
    public string ReceiverId { get; init; } = "";
    public string Username { get; init; } = "";
    public string Role { get; init; } = "";
    public string AvatarUrl { get; init; } = "";
    public string Message { get; init; } = "";
    public string StreamUrl { get; init; } = "";
    public System.DateTimeOffset Timestamp { get; init; }
    /// <summary>
    /// "g" is the short date plus short time pattern of the current culture, applied after
    /// converting to local time.
    /// </summary>
    public string TimeText => Timestamp.ToLocalTime().ToString("g");
    public Brush UsernameBrush => Role.Equals("Moderator", StringComparison.OrdinalIgnoreCase) ? PilotPortraits.ModeratorBrush : PilotPortraits.PrimaryTextBrush;
}


/// <summary>
/// A relay endpoint with its latest measurement results. The measurement setters raise no
/// notifications, and Port defaults to 47800.
/// </summary>
public sealed class RelayCandidate
{
    public string Id { get; init; } = "";
    public string Region { get; init; } = "";
    public string Host { get; init; } = "";
    public int Port { get; init; } = 47800;
    public double MedianMs { get; set; }
    public double P95Ms { get; set; }
    public double JitterMs { get; set; }
    public double LossRatio { get; set; }
    public DateTimeOffset? LastTest { get; set; }
    /// <summary>
    /// Until LastTest is set this shows "Not tested". Afterwards the median and jitter are rounded
    /// to whole ms and loss is shown as a percentage, e.g. 0.05 shows as 5 percent.
    /// </summary>
    public string ResultText => LastTest is null ? "Not tested" : $"{MedianMs:F0} ms median · {JitterMs:F0} ms jitter · {LossRatio:P0} loss";
}

/// <summary>
/// Root bindable state for the lobby screen: the room, player and shoutbox collections plus
/// presence counts and chat display settings.
/// </summary>
public sealed class LobbyState : ObservableModel
{
    private int _totalPlayersCount;
    private int _lobbyCount;
    private int _waitingCount;
    private int _playingCount;
    private int _offlineCount;
    private double _chatFontSize = 11.5;
    /// <summary>
    /// The font is resolved once at construction, through FontService.
    /// </summary>
    private FontFamily _chatFontFamily = FontService.Resolve("PP Neue Montreal");
    private bool _useProfileChatLayout = true;

    public ObservableCollection<RoomItem> Rooms { get; } = [];
    public ObservableCollection<RoomCardSlot> RoomSlots { get; } = [];
    public ObservableCollection<PlayerItem> OnlinePlayers { get; } = [];
    public ObservableCollection<PlayerItem> Friends { get; } = [];
    public ObservableCollection<PlayerItem> Moderators { get; } = [];
    public ObservableCollection<PlayerItem> LobbyPlayers { get; } = [];
    public ObservableCollection<PlayerItem> WaitingPlayers { get; } = [];
    public ObservableCollection<PlayerItem> PlayingPlayers { get; } = [];
    public ObservableCollection<PlayerItem> OfflinePlayers { get; } = [];
    public ObservableCollection<ChatItem> Shoutbox { get; } = [];
    public int TotalPlayersCount { get => _totalPlayersCount; set => Set(ref _totalPlayersCount, value, nameof(TotalPlayersCount)); }
    public int LobbyCount { get => _lobbyCount; set => Set(ref _lobbyCount, value, nameof(LobbyCount)); }
    public int WaitingCount { get => _waitingCount; set => Set(ref _waitingCount, value, nameof(WaitingCount)); }
    public int PlayingCount { get => _playingCount; set => Set(ref _playingCount, value, nameof(PlayingCount)); }
    public int OfflineCount { get => _offlineCount; set => Set(ref _offlineCount, value, nameof(OfflineCount)); }
    public double ChatFontSize { get => _chatFontSize; set => Set(ref _chatFontSize, value, nameof(ChatFontSize), nameof(ChatTimestampFontSize)); }
    public double ChatAvatarSize => 40;
    /// <summary>
    /// The timestamp size is 78% of the chat size with a floor of 8. The default 11.5 gives 8.97,
    /// and the floor takes over below a chat size of about 10.26.
    /// </summary>
    public double ChatTimestampFontSize => Math.Max(8, ChatFontSize * 0.78);
    public FontFamily ChatFontFamily { get => _chatFontFamily; set => Set(ref _chatFontFamily, value, nameof(ChatFontFamily)); }
    public bool UseProfileChatLayout { get => _useProfileChatLayout; set => Set(ref _useProfileChatLayout, value, nameof(UseProfileChatLayout)); }

    public LobbyState()
    {
        // Creates 24 fixed slots numbered 1 to 24, so RoomSlots never starts empty.
        for (var m = 1; m <= 24; m++) RoomSlots.Add(new RoomCardSlot(m));
    }
}

/// <summary>
/// Pending is first, so it is the default value that DeliveryOpacity tests against.
/// </summary>
public enum ChatSendState { Pending, Sent, Failed }

/// <summary>
/// None is the default, so a ChatItem counts as a room event only when EventKind is set explicitly.
/// </summary>
public enum RoomEventKind { None, Joined, Left, NicknameChanged, GameStarted, GameEnded, Presence }

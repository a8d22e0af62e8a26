/*
 * A window that shows the local player's social state: friends, blocked players, pending friend
 * requests, the latest message in each conversation, and invitation notices. All of it is rebuilt
 * from a single "social_get_summary" response. Each user action posts one form action through the
 * window's ApiClient, writes a status line, and then runs the same refresh so the lists match the
 * server again. Two flags, one guarding against overlapping refreshes and one set on close, decide
 * whether a refresh may touch the bound collections. Accepting an invite notice raises
 * JoinRoomRequested with its room and closes the window instead of refreshing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace FenvaTra;

public partial class SocialWindow : Window
{
    /// <summary>
    /// These five collections are bound once in the constructor. RefreshAsync clears and refills
    /// them in place, so the list bindings never have to be reset.
    /// </summary>
    private readonly ObservableCollection<PlayerItem> _friends = [];
    private readonly ObservableCollection<PlayerItem> _blocked = [];
    private readonly ObservableCollection<FriendRequestItem> _requests = [];
    private readonly ObservableCollection<DirectMessageItem> _messages = [];
    private readonly ObservableCollection<SocialNoticeItem> _notices = [];
    private readonly LauncherSettings _settings;
    private readonly ApiClient _api;
    /// <summary>
    /// Set for the whole length of a refresh. A second call while one is pending returns at once
    /// instead of queuing, so a Refresh click during a load is dropped.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set by the Closed handler. RefreshAsync checks it before and after its await, so a response
    /// that arrives after closing writes nothing to the window.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Raised with the room text of an accepted "invite" notice, just before the window closes.
    /// </summary>
    public event EventHandler<string>? JoinRoomRequested;

    public SocialWindow(LauncherSettings settings, string selectedTab)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkCaption(this);
        _settings = settings;
        _api = new ApiClient(settings);
        WindowSizePersistence.Attach(this, settings, "Friends");
        PlayerIdText.Text = "Loading…";
        FriendsList.ItemsSource = _friends;
        BlockedList.ItemsSource = _blocked;
        RequestsList.ItemsSource = _requests;
        MessagesList.ItemsSource = _messages;
        NoticesList.ItemsSource = _notices;
        // Selects the tab whose Tag equals selectedTab. A name that matches no tab falls back to
        // the first tab.
        Tabs.SelectedItem = Tabs.Items
            .Cast<System.Windows.Controls.TabItem>()
            .FirstOrDefault(t => Equals(t.Tag, selectedTab)) ?? Tabs.Items[0];
        Loaded += async (_, _) => await RefreshAsync();
        // The client is disposed here, which is why RefreshAsync checks _closed again after
        // awaiting the request.
        Closed += (_, _) => { _closed = true; _api.Dispose(); };
    }

    private async Task RefreshAsync()
    {
        if (_refreshing || _closed) return;
        _refreshing = true;
        try
        {
            // "profile" is optional, but the five arrays are read with GetProperty. If any array
            // is missing, the exception is caught below and its message becomes the status text,
            // and the lists already cleared stay empty.
            using var doc = await _api.GetAsync("social_get_summary", _api.PeerAuth());
            var root = doc.RootElement;
            if (_closed) return;
            if (root.TryGetProperty("profile", out var profile))
            {
                var playerId = Long(profile, "player_id");
                // A player ID is shown only when it is positive. A missing or non-integer value
                // reads as 0, and the client id is shown instead.
                PlayerIdText.Text = playerId > 0 ? playerId.ToString(System.Globalization.CultureInfo.InvariantCulture) : _settings.ClientId;
                AvatarProfileState.PublishFromProfile(_settings.ClientId, profile);
            }
            _friends.Clear();
            // Friends must be filled before messages are read, because the message loop looks up
            // names, roles and avatars in _friends. Person also publishes each friend's avatar
            // profile as a side effect.
            foreach (var item in root.GetProperty("friends").EnumerateArray()) _friends.Add(Person(item));
            _blocked.Clear();
            foreach (var item in root.GetProperty("blocked").EnumerateArray()) _blocked.Add(Person(item));
            _requests.Clear();
            foreach (var item in root.GetProperty("requests").EnumerateArray())
                _requests.Add(new FriendRequestItem
                {
                    Id = Text(item, "id"),
                    SenderId = Text(item, "sender_id"),
                    Username = Text(item, "username"),
                    Role = Text(item, "role"),
                    Timestamp = Time(item)
                });
            // Keyed by the other participant's client id with ordinal comparison, so only one
            // message per conversation survives.
            var latestDirectMessages = new Dictionary<string, DirectMessageItem>(StringComparer.Ordinal);
            foreach (var item in root.GetProperty("messages").EnumerateArray())
            {
                var sender = Text(item, "sender_id");
                var receiver = Text(item, "receiver_id");
                // When the local client sent the message, the other party is the receiver;
                // otherwise it is the sender. For example, if sender "A" equals ClientId and
                // receiver is "B", then otherId is "B".
                var otherId = sender == _settings.ClientId ? receiver : sender;
                if (otherId.Length == 0) continue;
                var matchedFriend = _friends.FirstOrDefault(person => person.ClientId == otherId);
                // Name and role come from the matching friend when there is one. The avatar comes
                // from "other_avatar_url" if present, then the friend's avatar, then the message's
                // own "avatar_url", but only if the other party sent it. Line breaks become spaces
                // so the preview stays on one line.
                var directMessage = new DirectMessageItem
                {
                    Id = Long(item, "id"),
                    SenderId = sender,
                    ReceiverId = receiver,
                    OtherId = otherId,
                    Username = matchedFriend?.EffectiveName ?? Text(item, "username"),
                    Role = matchedFriend?.Role ?? Text(item, "other_role", Text(item, "role")),
                    AvatarUrl = Text(item, "other_avatar_url", matchedFriend?.AvatarUrl ?? (sender == otherId ? Text(item, "avatar_url") : "")),
                    StreamUrl = Text(item, "other_stream_url"),
                    Message = Text(item, "message").Replace('\n', ' ').Replace('\r', ' '),
                    Timestamp = Time(item)
                };
                // The higher id wins whatever the array order: if ids 5 and 9 belong to the same
                // partner, 9 is kept. On equal ids the first one seen stays.
                if (!latestDirectMessages.TryGetValue(otherId, out var existing) || directMessage.Id > existing.Id)
                    latestDirectMessages[otherId] = directMessage;
            }
            _messages.Clear();
            // Conversations are ordered newest first by message id, not by timestamp.
            foreach (var directMessage in latestDirectMessages.Values.OrderByDescending(item => item.Id))
                _messages.Add(directMessage);
            _notices.Clear();
            foreach (var item in root.GetProperty("notices").EnumerateArray())
                _notices.Add(new SocialNoticeItem { Id = Text(item, "id"), Kind = Text(item, "kind"), SenderId = Text(item, "sender_id"), Username = Text(item, "username"), Role = Text(item, "role"), Room = Text(item, "room"), Timestamp = Time(item) });
            // The "invitations" figure counts every notice, whatever its kind.
            StatusText.Text = $"{_friends.Count} friends · {_requests.Count} requests · {_notices.Count} invitations";
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
        finally { _refreshing = false; }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    /// <summary>
    /// While the loading placeholder is still showing, the client id is copied instead.
    /// </summary>
    private void CopyId_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(PlayerIdText.Text == "Loading…" ? _settings.ClientId : PlayerIdText.Text);

    private async void AddFriend_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new TextPromptDialog("Add Friend", "Enter a player name or Player ID:", "") { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // The typed text is sent unchanged as "target", including an empty string.
        await PostAsync("social_send_friend_request", new() { ["target"] = dialog.Value }, "Friend request sent.");
    }

    private async void RespondFriend_Click(object sender, RoutedEventArgs e)
    {
        if (RequestsList.SelectedItem is not FriendRequestItem request) { StatusText.Text = "Select a request first."; return; }
        // Accept and Decline share this handler and differ only by the clicked button's Tag, which
        // is sent as text. A sender without a Tag sends null.
        await PostAsync("social_respond_friend_request", new() { ["request_id"] = request.Id, ["accept"] = (sender as System.Windows.Controls.Button)?.Tag?.ToString() }, "Friend request updated.");
    }

    private async void RemoveFriend_Click(object sender, RoutedEventArgs e)
    {
        if (FriendsList.SelectedItem is not PlayerItem friend) { StatusText.Text = "Select a friend first."; return; }
        await PostAsync("social_remove_friend", new() { ["target_client_id"] = friend.ClientId }, "Friend removed.");
    }

    private void MessageFriend_Click(object sender, RoutedEventArgs e)
    {
        // Only on the Messages tab is the conversation selection used; on any other tab the
        // selection in the friends list is used.
        var messagesTab = object.Equals((Tabs.SelectedItem as System.Windows.Controls.TabItem)?.Tag, "Messages");
        var friend = messagesTab ? null : FriendsList.SelectedItem as PlayerItem;
        if (messagesTab && MessagesList.SelectedItem is DirectMessageItem directMessage)
        {
            var otherId = directMessage.SenderId == _settings.ClientId ? directMessage.ReceiverId : directMessage.SenderId;
            // A partner who is a friend reuses the friend's item. Anyone else gets an offline
            // PlayerItem built from the message, using the local nickname if one is stored.
            friend = _friends.FirstOrDefault(friend => friend.ClientId == otherId) ?? new PlayerItem
            {
                ClientId = otherId,
                Username = directMessage.Username,
                AvatarUrl = directMessage.AvatarUrl,
                DisplayName = _settings.LocalNicknames.GetValueOrDefault(otherId, ""),
                Online = false
            };
        }
        if (friend == null) { StatusText.Text = "Select a friend or conversation first."; return; }
        PrivateMessageWindows.Open(_settings, friend.ClientId, friend.EffectiveName, friend.AvatarUrl, true);
    }

    private async void RespondNotice_Click(object sender, RoutedEventArgs e)
    {
        if (NoticesList.SelectedItem is not SocialNoticeItem notice) { StatusText.Text = "Select an invitation or request first."; return; }
        // Accepts only when the button's Tag reads exactly "1"; any other Tag, or none, declines.
        var accept = (sender as System.Windows.Controls.Button)?.Tag?.ToString() == "1";
        try
        {
            var form = _api.PeerAuth();
            form["notice_id"] = notice.Id;
            form["accept"] = accept ? "1" : "0";
            using var _ = await _api.PostAsync("social_respond_notice", form);
            // An accepted invite leaves the window: the room is handed to subscribers and the
            // window closes without a refresh. Other notices, and declined invites, fall through
            // to the status text and a refresh.
            if (accept && notice.Kind == "invite")
            {
                JoinRoomRequested?.Invoke(this, notice.Room);
                Close();
                return;
            }
            StatusText.Text = accept ? "Request accepted." : "Request declined.";
            await RefreshAsync();
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    private async void Unblock_Click(object sender, RoutedEventArgs e)
    {
        if (BlockedList.SelectedItem is not PlayerItem player) { StatusText.Text = "Select a blocked player first."; return; }
        await PostAsync("social_unblock", new() { ["target_client_id"] = player.ClientId }, "Player unblocked.");
    }

    /// <summary>
    /// Shared path for simple actions. It starts from the PeerAuth form, lets extra overwrite any
    /// key with the same name, posts the action, then sets the status and refreshes. On failure it
    /// shows the exception message and skips the refresh.
    /// </summary>
    private async Task PostAsync(string action, Dictionary<string, string?> extra, string success)
    {
        try
        {
            var form = _api.PeerAuth();
            foreach (var (key, value) in extra) form[key] = value;
            using var _ = await _api.PostAsync(action, form);
            StatusText.Text = success;
            await RefreshAsync();
        }
        catch (Exception exception) { StatusText.Text = exception.Message; }
    }

    /// <summary>
    /// A missing or non-numeric value gives the centre value 0.5. Other values are clamped to 0..1,
    /// so 1.4 becomes 1 and -0.2 becomes 0.
    /// </summary>
    private static double Fraction(JsonElement value, string key) => value.TryGetProperty(key, out var item) && item.TryGetDouble(out var number) ? Math.Clamp(number, 0, 1) : 0.5;
    private PlayerItem Person(JsonElement value)
    {
        var clientId = Text(value, "client_id");
        AvatarProfileState.PublishFromProfile(clientId, value);
        // IsFriend is set to true for every item, including entries in the blocked list.
        return new PlayerItem { ClientId = clientId, PlayerId = Long(value, "player_id"), Role = Text(value, "role"), Username = Text(value, "username"), DisplayName = _settings.LocalNicknames.GetValueOrDefault(clientId, ""), Status = Text(value, "status", "Offline"), AwayMessage = Text(value, "away_message"), AvatarUrl = Text(value, "avatar_url"), StreamUrl = Text(value, "stream_url"), Online = Bool(value, "online"), Room = Text(value, "room", "Lobby"), IsFriend = true, PingMs = (int)Long(value, "ping_ms"), ShowPing = _settings.ShowSidebarPing, ShowAvatar = _settings.ShowSidebarAvatars, ShowBanner = _settings.ShowSidebarBanners, BannerUrl = Text(value, "banner_url"), BannerPositionX = Fraction(value, "banner_position_x"), BannerPositionY = Fraction(value, "banner_position_y"), BannerZoom = BannerMediaView.ReadZoom(value) };
    }
    /// <summary>
    /// A value that is not a JSON string, such as a number or null, gives the fallback.
    /// </summary>
    private static string Text(JsonElement value, string name, string fallback = "") => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() ?? fallback : fallback;
    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Returns 0 when the value is missing, not an integer, or outside the long range.
    /// </summary>
    private static long Long(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.TryGetInt64(out var number) ? number : 0;
    /// <summary>
    /// The Unix-seconds timestamp is clamped to the range DateTimeOffset can hold, so
    /// FromUnixTimeSeconds never throws. A missing timestamp gives the 1970 epoch.
    /// </summary>
    private static DateTimeOffset Time(JsonElement value) => DateTimeOffset.FromUnixTimeSeconds(Math.Clamp(Long(value, "timestamp"), DateTimeOffset.MinValue.ToUnixTimeSeconds(), DateTimeOffset.MaxValue.ToUnixTimeSeconds()));
}

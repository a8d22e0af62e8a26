/*
 * Handles the lobby window's social and sidebar actions. It decides which player context-menu
 * entries appear, edits and pushes the local profile, sends friend requests, answers room
 * invitations and resets the local identity, and it also manages update notices, the tray icon and
 * the player list filters. Most actions follow one path: change _settings, call Save, post to _api
 * with PeerAuth parameters, then PollAsync(true) to refresh _state. Each async handler catches its
 * own errors and shows them through SetError or StatusText. The sidebar filters read
 * PlayerSearchBox directly, so the views are refreshed whenever that text changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace FenvaTra;

public partial class MainWindow
{
    /// <summary>
    /// Shows only the entries that fit the clicked player. For the local user that means just the
    /// items tagged profile, edit_profile and set_status; for anyone else each tag has its own
    /// rule. When no player can be resolved, the menu is closed at once rather than offering
    /// actions with no target.
    /// </summary>
    void UserContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        var player = ContextPlayer(sender as ContextMenu);
        if (player is null)
        {
            if (sender is ContextMenu empty) empty.IsOpen = false;
            return;
        }
        var own = player.ClientId == _settings.ClientId;
        var friend = _state.Friends.Any(candidate => candidate.ClientId == player.ClientId);
        var menu = (ContextMenu)sender;
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            var id = item.Tag?.ToString();
            // Join needs the target online in a room other than Lobby (ignoring case), with no
            // room open here and no join in progress. Invite needs this user to host the open room
            // and the target to be outside it. Unknown or untagged items stay visible. Example: a
            // friend online in "Arena" while no room is open shows remove_friend and join, but not
            // friend or invite.
            item.Visibility = own
                ? id is "profile" or "edit_profile" or "set_status" ? Visibility.Visible : Visibility.Collapsed
                : id switch
                {
                    "edit_profile" or "set_status" => Visibility.Collapsed,
                    "friend" => !own && !friend ? Visibility.Visible : Visibility.Collapsed,
                    "remove_friend" => !own && friend ? Visibility.Visible : Visibility.Collapsed,
                    "join" => !own && player.Online && !_roomOpen && !_joiningRoom && !player.Room.Equals("Lobby", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed,
                    "invite" => !own && _roomOpen && _roomHost && !player.Room.Equals(_activeRoomName, StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed,
                    "report" or "message" or "nickname" or "block" => own ? Visibility.Collapsed : Visibility.Visible,
                    _ => Visibility.Visible
                };
        }
        // Separators tagged self_profile_separator or self_status_separator show only on the own
        // menu, and all other separators only for other players; comparing the two booleans covers
        // both cases.
        foreach (var separator in menu.Items.OfType<Separator>())
            separator.Visibility = own == (separator.Tag?.ToString() is "self_profile_separator" or "self_status_separator")
                ? Visibility.Visible
                : Visibility.Collapsed;
        // Runs last so it works from the final item visibilities set above.
        NormalizeMenuSeparators(menu);
    }

    /// <summary>
    /// Opens the profile editor modally; cancelling changes nothing. On OK, the avatar or banner
    /// URL is replaced only when a new one was uploaded, and the old URL is passed to
    /// AnimatedMedia.Invalidate first. All fields are saved locally before the server is contacted,
    /// so a failed request still keeps the edits on disk.
    /// </summary>
    async void EditProfile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ProfileEditorDialog(_settings, _api, _lifetime.Token) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            if (dialog.UploadedAvatarUrl is not null)
            {
                AnimatedMedia.Invalidate(_settings.ProfilePictureUrl);
                _settings.ProfilePictureUrl = dialog.UploadedAvatarUrl;
                // Publishes the new avatar URL for the own ClientId.
                AvatarProfileState.Publish(_settings.ClientId, dialog.UploadedAvatarUrl, true);
            }
            if (dialog.UploadedBannerUrl is not null)
            {
                AnimatedMedia.Invalidate(_settings.ProfileBannerUrl);
                _settings.ProfileBannerUrl = dialog.UploadedBannerUrl;
            }
            _settings.Username = dialog.Username;
            _settings.PresenceStatus = dialog.PresenceStatus;
            _settings.StreamUrl = dialog.StreamUrl;
            _settings.AwayMessage = dialog.AwayMessage;
            _settings.Birthday = dialog.Birthday;
            _settings.Country = dialog.Country;
            _settings.Bio = dialog.Bio;
            _settings.ShowMyBannerInSidebar = dialog.ShowMyBannerInSidebar;
            _settings.ProfileBannerPositionX = dialog.BannerPositionX;
            _settings.ProfileBannerPositionY = dialog.BannerPositionY;
            _settings.ProfileBannerZoom = dialog.BannerZoom;
            _settings.Save();
            // Pushes the profile and then re-polls the lists; an exception from either step ends
            // up in SetError.
            await UpdateProfileAsync();
            await PollAsync(true);
        }
        catch (Exception ex) { SetError(ex.Message); }
    }

    /// <summary>
    /// The status entry opens the same full profile editor.
    /// </summary>
    void SetStatus_Click(object sender, RoutedEventArgs e) => EditProfile_Click(sender, e);

    /// <summary>
    /// Lets other windows open the own profile editor; both branches end in EditProfile_Click, so
    /// callers cannot await the outcome.
    /// </summary>
    internal void EditOwnProfile(bool statusOnly = false)
    {
        if (statusOnly) SetStatus_Click(this, new RoutedEventArgs());
        else EditProfile_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Searches online players, then offline players, then friends, returning the first exact
    /// ClientId match (online entries win over friend entries), or null.
    /// </summary>
    internal PlayerItem? FindPlayer(string clientId) =>
        _state.OnlinePlayers.Concat(_state.OfflinePlayers).Concat(_state.Friends).FirstOrDefault(player => player.ClientId == clientId);

    /// <summary>
    /// An empty message sets presence to Online and any other text sets it to Away, e.g. "brb"
    /// gives Away. Only the profile update is sent here; no poll follows.
    /// </summary>
    async void SetAwayMessage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new TextPromptDialog("Away Message", "Message shown with your presence:", _settings.AwayMessage) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        _settings.AwayMessage = dialog.Value;
        _settings.PresenceStatus = dialog.Value.Length == 0 ? "Online" : "Away";
        _settings.Save();
        await UpdateProfileAsync();
    }

    /// <summary>
    /// Sends the whole stored profile plus privacy settings in one request built on PeerAuth
    /// parameters. It does nothing without an API client or a 64-character peer token, so edits
    /// made before then stay local. Numbers use the invariant culture so a decimal-comma locale
    /// does not alter the values sent.
    /// </summary>
    private async Task UpdateProfileAsync()
    {
        if (_api is null || _settings.PeerToken.Length != 64) return;
        try
        {
            var parameters = _api.PeerAuth();
            parameters["username"] = _settings.Username;
            parameters["status"] = _settings.PresenceStatus;
            parameters["stream_url"] = _settings.StreamUrl;
            parameters["away_message"] = _settings.AwayMessage;
            parameters["birthday"] = _settings.Birthday;
            parameters["country"] = _settings.Country;
            parameters["bio"] = _settings.Bio;
            parameters["sidebar_banner_enabled"] = _settings.ShowMyBannerInSidebar ? "1" : "0";
            parameters["banner_position_x"] = _settings.ProfileBannerPositionX.ToString(System.Globalization.CultureInfo.InvariantCulture);
            parameters["banner_position_y"] = _settings.ProfileBannerPositionY.ToString(System.Globalization.CultureInfo.InvariantCulture);
            parameters["banner_zoom"] = _settings.ProfileBannerZoom.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Policy turns the stored display labels into lowercase underscore keys.
            parameters["direct_messages"] = Policy(_settings.DirectMessagesPolicy);
            parameters["room_invites"] = Policy(_settings.RoomInvitesPolicy);
            parameters["friend_requests"] = Policy(_settings.FriendRequestsPolicy);
            parameters["room_visibility"] = Policy(_settings.RoomVisibility);
            // The response is only disposed; reaching the next line means the post did not throw.
            using var response = await _api.PostAsync("social_update_profile", parameters, _lifetime.Token);
            StatusText.Text = "Profile updated.";
        }
        catch (Exception ex) { SetError(ex.Message); }
    }

    /// <summary>
    /// Keeps a single social window: a visible one is brought forward and the requested page is
    /// ignored. The page comes from the menu item's Tag and defaults to Friends. The Closed handler
    /// clears the field so the next click builds a new window.
    /// </summary>
    void Friends_Click(object sender, RoutedEventArgs e)
    {
        var page = (sender as MenuItem)?.Tag?.ToString() ?? "Friends";
        if (_socialWindow is not null && _socialWindow.IsVisible) { _socialWindow.Activate(); return; }
        _socialWindow = new SocialWindow(_settings, page);
        // Join requests from the social window go through JoinAdmittedRoomAsync; the returned task
        // is discarded.
        _socialWindow.JoinRoomRequested += (_, room) => _ = JoinAdmittedRoomAsync(room);
        _socialWindow.Closed += (_, _) => _socialWindow = null;
        _socialWindow.Show();
    }

    /// <summary>
    /// Sends the typed name or ID as target exactly as entered, even if empty.
    /// </summary>
    async void AddFriend_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new TextPromptDialog("Add Friend", "Enter a player name or Player ID:", "") { Owner = this };
        if (dialog.ShowDialog() != true) return;
        await SocialPostAsync("social_send_friend_request", new() { ["target"] = dialog.Value }, "Friend request sent.");
    }

    /// <summary>
    /// Accepts either the ContextMenu or a clicked MenuItem. For an item, the menu is found through
    /// its logical Parent first and its owning ItemsControl second, then the ContextMenu overload
    /// decides.
    /// </summary>
    private PlayerItem? ContextPlayer(object? sender)
    {
        var menu = sender as ContextMenu;
        var menuItem = sender as MenuItem;
        if (menuItem is not null)
            menu = menuItem.Parent as ContextMenu ?? ItemsControl.ItemsControlFromItemContainer(menuItem) as ContextMenu;
        return ContextPlayer(menu);
    }

    /// <summary>
    /// The menu's PlacementTarget decides: a sidebar row carries a PlayerItem directly, while a
    /// chat line is matched by sender. The lookup order is online players by SenderId, friends by
    /// SenderId, online players by username ignoring case, then a placeholder offline player in
    /// Lobby built from the chat data. System messages, or a blank SenderId, give null, which
    /// closes the menu.
    /// </summary>
    private PlayerItem? ContextPlayer(ContextMenu? menu)
    {
        if (menu?.PlacementTarget is not FrameworkElement target) return null;
        if (target.DataContext is PlayerItem player) return player;
        if (target.DataContext is not ChatItem chat || chat.IsSystem) return null;
        return _state.OnlinePlayers.FirstOrDefault(candidate => candidate.ClientId == chat.SenderId)
            ?? _state.Friends.FirstOrDefault(candidate => candidate.ClientId == chat.SenderId)
            ?? _state.OnlinePlayers.FirstOrDefault(candidate => candidate.Username.Equals(chat.Username, StringComparison.OrdinalIgnoreCase))
            ?? (!string.IsNullOrWhiteSpace(chat.SenderId)
                ? new PlayerItem { ClientId = chat.SenderId, Username = chat.Username, Online = false, Room = "Lobby",
                    IsCurrentUser = chat.IsOwnMessage }
                : null);
    }

    /// <summary>
    /// Shared path for simple social actions. The extra fields are copied over the PeerAuth
    /// parameters, so an extra key overrides an auth key with the same name. On success the message
    /// goes to StatusText and the lists are re-polled; any failure goes to SetError.
    /// </summary>
    private async Task SocialPostAsync(string action, Dictionary<string, string> extra, string success)
    {
        try
        {
            var parameters = _api!.PeerAuth();
            foreach (var pair in extra) parameters[pair.Key] = pair.Value;
            using var response = await _api.PostAsync(action, parameters, _lifetime.Token);
            StatusText.Text = success;
            await PollAsync(true);
        }
        catch (Exception ex) { SetError(ex.Message); }
    }

    /// <summary>
    /// Passes true and an empty room id to JoinRoomAsync.
    /// </summary>
    private async Task JoinAdmittedRoomAsync(string roomName) =>
        await JoinRoomAsync(roomName, true, "");

    internal void HandleChatInvite(RoomInviteRequestedEventArgs e) => ChatInvite_Click(this, e);

    /// <summary>
    /// Refuses invites from this same ClientId (ignoring case) and any invite while a room is open.
    /// An invite with a 16-character NoticeId is first accepted on the server, and the room name
    /// and id are read from the reply, falling back to the invite's name and an empty id. Other
    /// invites join with their own name and id and false. Errors go only to StatusText, so the
    /// connection indicator is left unchanged.
    /// </summary>
    private async void ChatInvite_Click(object? sender, RoomInviteRequestedEventArgs e)
    {
        if (e.InviterClientId.Equals(_settings.ClientId, StringComparison.OrdinalIgnoreCase)) { StatusText.Text = "This is your own room invitation."; return; }
        if (_roomOpen) { StatusText.Text = "Leave your current room before accepting another invitation."; return; }
        try
        {
            if (e.NoticeId.Length == 16)
            {
                var parameters = _api!.PeerAuth();
                parameters["notice_id"] = e.NoticeId; parameters["accept"] = "1";
                using var response = await _api.PostAsync("social_respond_notice", parameters, _lifetime.Token);
                await JoinRoomAsync(Text(response.RootElement, "room", e.RoomName), true, Text(response.RootElement, "room_id", ""));
            }
            else await JoinRoomAsync(e.RoomName, false, e.RoomId);
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    /// <summary>
    /// When the reply's peer object reports a room other than Lobby, its room_id becomes
    /// _activeRoomId; a missing peer or Lobby leaves that field as it was. A peer_token is stored
    /// only when it is a 64-character string that differs from the saved one, so repeated replies
    /// do not rewrite settings.
    /// </summary>
    private void CapturePeerToken(JsonElement root)
    {
        if (root.TryGetProperty("peer", out var peer) && !Text(peer, "room", "Lobby").Equals("Lobby", StringComparison.OrdinalIgnoreCase))
            _activeRoomId = Text(peer, "room_id", "");
        if (!root.TryGetProperty("peer_token", out var token) || token.ValueKind != JsonValueKind.String) return;
        var value = token.GetString() ?? "";
        if (value.Length != 64 || value.Equals(_settings.PeerToken, StringComparison.Ordinal)) return;
        _settings.PeerToken = value;
        _settings.Save();
    }

    /// <summary>
    /// After confirmation, asks the server to unregister the current peer but swallows any failure,
    /// so the reset still proceeds offline. A new ClientId is made from 16 random bytes (32
    /// lowercase hex characters), and the token and local nicknames are cleared. A fresh ApiClient
    /// is then built before re-registering and polling.
    /// </summary>
    private async void SignOut_Click(object? sender, RoutedEventArgs? e)
    {
        if (AppDialog.Show(this, "Reset this installation's Player ID? " +
                "This disconnects its friends and blocked-user list. This cannot be undone.",
                "Reset Local Identity", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            if (_api is not null && _settings.PeerToken.Length == 64)
                using (await _api.PostAsync("unregister_peer", _api.PeerAuth()))
                { }
        }
        catch { }
        _settings.ClientId = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _settings.PeerToken = "";
        _settings.LocalNicknames.Clear();
        _settings.Save();
        // The old client is disposed and replaced with one created after the reset, so later calls
        // go through the new instance.
        _api?.Dispose();
        _api = new ApiClient(_settings);
        await RegisterLobbyAsync(false);
        await PollAsync(false);
        StatusText.Text = "A new local Player ID was created.";
    }

    /// <summary>
    /// Pushes the current settings into shared state and into the items already shown, so it must
    /// run after a settings change to restyle existing messages and rows. The font is resolved only
    /// when its name changed (ignoring case), tracked through _appliedChatFontName. Offline rows
    /// never show ping, whatever the ping setting.
    /// </summary>
    private void ApplySettingsToUi()
    {
        ExternalLinkService.Configure(_settings);
        _state.ChatFontSize = _settings.ChatFontSize;
        if (!string.Equals(_appliedChatFontName, _settings.ChatFontFamily, StringComparison.OrdinalIgnoreCase))
        {
            _state.ChatFontFamily = FontService.Resolve(_settings.ChatFontFamily);
            _appliedChatFontName = _settings.ChatFontFamily;
        }
        _state.UseProfileChatLayout = _settings.UseProfileGeneralChatLayout;
        // The shoutbox always uses the ComposerFont resource at size 16 on a transparent
        // background, independent of the chat font settings.
        ShoutboxList.FontFamily = (System.Windows.Media.FontFamily)FindResource("ComposerFont");
        ShoutboxList.FontSize = 16;
        ShoutboxList.Background = System.Windows.Media.Brushes.Transparent;
        AnimatedMedia.DefaultAutoplay = _settings.AutoplayMedia;
        foreach (var item in _state.Shoutbox)
        {
            item.UsernameBrush = ChatBrush(item.SenderId, item.Username, item.Role);
            item.MessageBrush = _settings.NormalBrush;
        }
        foreach (var player in _state.OnlinePlayers)
        {
            player.ShowAvatar = _settings.ShowSidebarAvatars;
            player.ShowPing = _settings.ShowSidebarPing;
            player.ShowBanner = _settings.ShowSidebarBanners;
        }
        foreach (var player in _state.OfflinePlayers)
        {
            player.ShowAvatar = _settings.ShowSidebarAvatars;
            player.ShowPing = false;
            player.ShowBanner = _settings.ShowSidebarBanners;
        }
        if (OfflineSection is not null) OfflineSection.Visibility = _settings.ShowOfflinePlayers ? Visibility.Visible : Visibility.Collapsed;
        UpdateSidebarOptionLabels();
        UpdatePlayerSectionState();
    }

    /// <summary>
    /// A role of Moderator (ignoring case) gets ModeratorBrush; any other or missing role gets
    /// NormalBrush.
    /// </summary>
    private System.Windows.Media.Brush ChatBrush(JsonElement message)
    {
        return Text(message, "role", "").Equals("Moderator", StringComparison.OrdinalIgnoreCase)
            ? PilotPortraits.ModeratorBrush : _settings.NormalBrush;
    }

    /// <summary>
    /// Same rule for stored items: only role decides the brush.
    /// </summary>
    private System.Windows.Media.Brush ChatBrush(string sender, string username, string role = "")
    {
        return role.Equals("Moderator", StringComparison.OrdinalIgnoreCase) ? PilotPortraits.ModeratorBrush : _settings.NormalBrush;
    }

    /// <summary>
    /// Plays when sounds are enabled, unless DND suppression is on and the presence is exactly "Do
    /// Not Disturb".
    /// </summary>
    private void PlayNotification()
    {
        if (_settings.EnableSounds && (!_settings.SuppressSoundsDnd || _settings.PresenceStatus != "Do Not Disturb"))
            SoundService.Play(_settings.MasterVolume, "Notification.Default");
    }

    /// <summary>
    /// Lowercases the label, drops " only", turns " of " into "_of_" and then remaining spaces into
    /// underscores. Examples: "Friends only" gives "friends"; "Friends of friends" gives
    /// "friends_of_friends".
    /// </summary>
    private static string Policy(string value) =>
        value.ToLowerInvariant().Replace(" only", "").Replace(" of ", "_of_").Replace(' ', '_');

    /// <summary>
    /// Stores any update found and always shows the indicator. The update window opens
    /// automatically only the first time a given version is seen, because that version is recorded
    /// as dismissed before the window is shown. Results arriving after shutdown began are dropped,
    /// and every failure is ignored, so a failed check shows nothing.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var manifest = await UpdateService.CheckAsync(_settings, _lifetime.Token);
            if (manifest is null || _lifetime.IsCancellationRequested) return;
            _availableUpdate = manifest;
            StatusText.Text = $"MechCommander Online {manifest.Version} is available.";

            // UI changes run through the Dispatcher.
            await Dispatcher.InvokeAsync(() =>
            {
                UpdateIndicatorButton.Visibility = UpdateIndicatorSeparator.Visibility = Visibility.Visible;
                if (_settings.DismissedUpdateVersion == manifest.Version.ToString()) return;
                _settings.DismissedUpdateVersion = manifest.Version.ToString();
                _settings.Save();
                ShowUpdateWindow();
            });
        }
        catch
        {
        }
    }

    private void UpdateIndicator_Click(object sender, RoutedEventArgs e) => ShowUpdateWindow();

    /// <summary>
    /// Does nothing until an update is found; an already open UpdateWindow is activated instead of
    /// opening a second one.
    /// </summary>
    private void ShowUpdateWindow()
    {
        if (_availableUpdate is null) return;
        var existing = Application.Current.Windows.OfType<UpdateWindow>().FirstOrDefault();
        if (existing is not null) { existing.Activate(); return; }
        new UpdateWindow(_availableUpdate).Show();
    }

    /// <summary>
    /// _forceClose is set before Close; the tray Exit entry and PrepareForUpdate set the same flag.
    /// </summary>
    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        _forceClose = true;
        Close();
    }

    internal void PrepareForUpdate() => _forceClose = true;

    /// <summary>
    /// Builds a hidden tray icon from the process's own executable icon, with Open and Exit
    /// entries. Its events are raised by Windows Forms, so each action goes through
    /// Dispatcher.Invoke. Any failure leaves _trayIcon null, and HideToTray then does nothing.
    /// </summary>
    private void ConfigureTrayIcon()
    {
        try
        {
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = "MechCommander Online",
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
                Visible = false
            };
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Open MechCommander Online", null, (_, _) => Dispatcher.Invoke(ShowFromTray));
            menu.Items.Add("Exit", null, (_, _) => Dispatcher.Invoke(() => { _forceClose = true; Close(); }));
            _trayIcon.ContextMenuStrip = menu;
            _trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(ShowFromTray);
        }
        catch
        {
            _trayIcon = null;
        }
    }

    /// <summary>
    /// Without a tray icon the window is not hidden, so it can never become unreachable.
    /// </summary>
    private void HideToTray()
    {
        if (_trayIcon is null) return;
        _trayIcon.Visible = true;
        Hide();
    }

    /// <summary>
    /// Restores from a minimized state before activating, then hides the icon again so it shows
    /// only while the window is hidden.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        if (_trayIcon is not null) _trayIcon.Visible = false;
    }

    /// <summary>
    /// Hides the loading spinner and shows the text in a fixed colour.
    /// </summary>
    private void SetConnected(string text)
    {
        ChatLoadingSpinner.Visibility = Visibility.Collapsed; ConnectionText.Text = text;
        ConnectionText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(90, 175, 106));
    }

    /// <summary>
    /// Marks the connection Offline, puts the message in the status bar and zeroes every online
    /// player's ping so stale values disappear.
    /// </summary>
    private void SetError(string text)
    {
        ConnectionText.Text = "Offline"; ConnectionText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(248, 81, 73));
        StatusText.Text = text;
        foreach (var player in _state.OnlinePlayers) player.PingMs = 0;
    }

    /// <summary>
    /// Uses the default views of the shared collections, so the filters apply wherever these
    /// collections are bound. The offline list filters by search only; the lobby, waiting and
    /// playing lists also drop players who are not Online. The online and friends views get no
    /// filter here.
    /// </summary>
    private void ConfigureSidebarFilters()
    {
        _onlinePlayersView = System.Windows.Data.CollectionViewSource.GetDefaultView(_state.OnlinePlayers);
        _friendsView = System.Windows.Data.CollectionViewSource.GetDefaultView(_state.Friends);
        _offlinePlayersView = System.Windows.Data.CollectionViewSource.GetDefaultView(_state.OfflinePlayers);
        _lobbyPlayersView = System.Windows.Data.CollectionViewSource.GetDefaultView(_state.LobbyPlayers);
        _waitingPlayersView = System.Windows.Data.CollectionViewSource.GetDefaultView(_state.WaitingPlayers);
        _playingPlayersView = System.Windows.Data.CollectionViewSource.GetDefaultView(_state.PlayingPlayers);
        _offlinePlayersView.Filter = item => MatchesPlayerFilter(item as PlayerItem, false);
        _lobbyPlayersView.Filter = item => MatchesPlayerFilter(item as PlayerItem, true);
        _waitingPlayersView.Filter = item => MatchesPlayerFilter(item as PlayerItem, true);
        _playingPlayersView.Filter = item => MatchesPlayerFilter(item as PlayerItem, true);
        UpdatePlayerSectionState();
    }

    /// <summary>
    /// Null items never match. The trimmed search text shows everyone when empty; otherwise a
    /// case-insensitive substring of EffectiveName or Username matches, e.g. "ace" matches "Grace".
    /// </summary>
    private bool MatchesPlayerFilter(PlayerItem? player, bool onlineOnly)
    {
        if (player is null || (onlineOnly && !player.Online)) return false;
        var search = PlayerSearchBox?.Text.Trim() ?? "";
        return search.Length == 0 || player.EffectiveName.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
            player.Username.Contains(search, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Filtered views do not re-filter by themselves, so each is refreshed on every keystroke
    /// before section visibility is recomputed. The clear button shows for any non-empty text, even
    /// just spaces.
    /// </summary>
    private void PlayerSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _offlinePlayersView?.Refresh();
        _lobbyPlayersView?.Refresh();
        _waitingPlayersView?.Refresh();
        _playingPlayersView?.Refresh();
        if (ClearPlayerSearchButton is not null)
            ClearPlayerSearchButton.Visibility = string.IsNullOrEmpty(PlayerSearchBox.Text) ? Visibility.Collapsed : Visibility.Visible;
        UpdateVisiblePlayerSections();
    }

    /// <summary>
    /// Clearing raises TextChanged, which refreshes the views; focus then leaves the box.
    /// </summary>
    private void ClearPlayerSearch_Click(object sender, RoutedEventArgs e)
    {
        PlayerSearchBox.Clear();
        PlayerSidebarScroll.Focus();
    }

    private void PlayerListMore_Click(object sender, RoutedEventArgs e)
    {
        PlayerListOptionsPopup.IsOpen = !PlayerListOptionsPopup.IsOpen;
    }

    /// <summary>
    /// The Tag holds "Open" while the popup is shown and null otherwise.
    /// </summary>
    private void PlayerListOptionsPopup_Opened(object? sender, EventArgs? e) => PlayerListMoreButton.Tag = "Open";

    private void PlayerListOptionsPopup_Closed(object? sender, EventArgs? e) => PlayerListMoreButton.Tag = null;

    /// <summary>
    /// Each label names the action a click will take, the opposite of the current setting. It
    /// returns early if the controls do not exist yet.
    /// </summary>
    private void UpdateSidebarOptionLabels()
    {
        if (SidebarBannersOption is null) return;
        SidebarBannersOption.Text = _settings.ShowSidebarBanners ? "Hide Profile Banners..." : "Show Profile Banners...";
        SidebarPingOption.Text = _settings.ShowSidebarPing ? "Hide Ping Indicators..." : "Show Ping Indicators...";
        SidebarOfflineOption.Text = _settings.ShowOfflinePlayers ? "Hide Offline Players..." : "Show Offline Players...";
    }

    /// <summary>
    /// Banners apply to both online and offline rows.
    /// </summary>
    private void ToggleSidebarBanners_Click(object sender, RoutedEventArgs e)
    {
        _settings.ShowSidebarBanners = !_settings.ShowSidebarBanners;
        _settings.Save();
        foreach (var player in _state.OnlinePlayers.Concat(_state.OfflinePlayers)) player.ShowBanner = _settings.ShowSidebarBanners;
        UpdateSidebarOptionLabels();
        PlayerListOptionsPopup.IsOpen = false;
    }

    /// <summary>
    /// Ping applies only to online rows, matching ApplySettingsToUi.
    /// </summary>
    private void ToggleSidebarPing_Click(object sender, RoutedEventArgs e)
    {
        _settings.ShowSidebarPing = !_settings.ShowSidebarPing;
        _settings.Save();
        foreach (var player in _state.OnlinePlayers) player.ShowPing = _settings.ShowSidebarPing;
        UpdateSidebarOptionLabels();
        PlayerListOptionsPopup.IsOpen = false;
    }

    /// <summary>
    /// Also recomputes which sidebar sections are visible.
    /// </summary>
    private void ToggleSidebarOffline_Click(object sender, RoutedEventArgs e)
    {
        _settings.ShowOfflinePlayers = !_settings.ShowOfflinePlayers;
        _settings.Save();
        OfflineSection.Visibility = _settings.ShowOfflinePlayers ? Visibility.Visible : Visibility.Collapsed;
        UpdateVisiblePlayerSections();
        UpdateSidebarOptionLabels();
        PlayerListOptionsPopup.IsOpen = false;
    }

    /// <summary>
    /// Scrolls the sidebar by 0.35 of the wheel delta, clamped to the scrollable range, and marks
    /// the event handled so nested lists do not scroll too. Example: one notch up (Delta 120) moves
    /// 42 units toward the top. Ctrl+wheel is left alone.
    /// </summary>
    private void PlayerSidebar_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)) return;
        var scroll = PlayerSidebarScroll;
        scroll.ScrollToVerticalOffset(Math.Clamp(scroll.VerticalOffset - e.Delta * .35, 0, scroll.ScrollableHeight));
        e.Handled = true;
    }

    /// <summary>
    /// A left click on blank space moves focus off the search box to the scroll viewer, but only
    /// while the box has focus.
    /// </summary>
    private void PlayerSidebarBlank_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left && PlayerSearchBox.IsKeyboardFocusWithin)
            PlayerSidebarScroll.Focus();
    }
}

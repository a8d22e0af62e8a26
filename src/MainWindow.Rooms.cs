/*
 * Runs the lobby's main-window actions: hosting and joining rooms, tracking the one room window
 * the user may have open, moving General Chat into its own window and back, reloading the newest
 * General Chat page, and routing menu, context-menu and room-window commands. Host and join share
 * one flow: state guards, game path and prerequisite checks, a register_peer post,
 * CapturePeerToken, then OpenRoom and a forced PollAsync. _joiningRoom and _roomOpen are the
 * shared flags that block overlapping joins, and UpdateRoomActions must run after every change to
 * them so the Join and Host controls stay in step.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace FenvaTra;

public partial class MainWindow
{
    /// <summary>
    /// Guards run in order: a join in flight, then an open room (which is brought to front), then a
    /// room recorded on the server, and only then the game checks and the host dialog.
    /// </summary>
    private async void HostRoom_Click(object sender, RoutedEventArgs e)
    {
        if (_joiningRoom)
        {
            StatusText.Text = "Wait for the current room join to finish.";
            return;
        }
        if (_roomOpen)
        {
            _roomWindow?.Activate();
            StatusText.Text = "Leave your current room before hosting another one.";
            return;
        }
        if (RecoverExistingRoom())
        {
            return;
        }
        // Set before the first await so a second click cannot start a parallel registration;
        // the finally block always clears it, also after the early returns inside the try.
        _joiningRoom = true;
        UpdateRoomActions();
        try
        {
            if (!EnsureGamePath() ||
                !await GamePrerequisites.EnsureAsync(this, _settings, _lifetime.Token))
            {
                return;
            }
            HostRoomWindow dialog = new("Room 1") { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // PeerAuth supplies the authentication fields, and the room fields are added to that
            // same dictionary.
            Dictionary<string, string> request = _api!.PeerAuth();
            request["username"] = _settings.Username;
            request["room"] = dialog.RoomName;
            request["is_host"] = "1";
            request["max_players"] = dialog.MaxPlayers.ToString();
            request["description"] = dialog.Description;
            request["password"] = dialog.Password;
            request["is_ready"] = "1";
            using JsonDocument registration = await _api.PostAsync(
                "register_peer",
                request,
                _lifetime.Token);
            CapturePeerToken(registration.RootElement);
            // The room_last_message_id from the registration reply is passed to the room window as
            // its message watermark.
            OpenRoom(dialog.RoomName, true,
                Number64(registration.RootElement, "room_last_message_id"));
            await PollAsync(force: true);
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
        }
        finally
        {
            _joiningRoom = false;
            UpdateRoomActions();
        }
    }

    /// <summary>
    /// Reopens the room the server reports this client is already in, unless that room is "Lobby"
    /// (any case) or the stored room id is not exactly 32 characters. It returns true when a room
    /// was reopened, and the host flow then stops.
    /// </summary>
    private bool RecoverExistingRoom()
    {
        if (_serverRoomName.Equals("Lobby", StringComparison.OrdinalIgnoreCase) ||
            _serverRoomId.Length != 32)
        {
            return false;
        }
        // Set before OpenRoom because OpenRoom keeps the current _activeRoomId when no listed room
        // matches the name.
        _activeRoomId = _serverRoomId;
        // The watermark is 0 here because no registration reply is available.
        OpenRoom(_serverRoomName, _serverRoomHost, 0);
        StatusText.Text =
            $"You are already in {_serverRoomName}. The existing Room has been " +
            "reopened; leave it before hosting another.";
        return true;
    }

    private async void JoinSelected_Click(object sender, RoutedEventArgs e)
    {
        if (RoomsGrid.SelectedItem is RoomItem room)
        {
            await JoinRoomAsync(room.Name, false, room.RoomId);
        }
    }

    /// <summary>
    /// Room names are trimmed and must be 1 to 60 characters with no control characters; "  " trims
    /// to empty and is rejected. When admitted is true, a room missing from the list is still
    /// joined and no password is asked.
    /// </summary>
    private async Task JoinRoomAsync(
        string roomName,
        bool admitted = false,
        string roomId = "")
    {
        roomName = roomName.Trim();
        if (roomName.Length is < 1 or > 60 || roomName.Any(char.IsControl))
        {
            StatusText.Text = "That room invitation is invalid.";
            return;
        }
        if (_joiningRoom)
        {
            StatusText.Text = "A room join is already in progress.";
            return;
        }
        if (_roomOpen)
        {
            _roomWindow?.Activate();
            StatusText.Text = roomName.Equals(_activeRoomName, StringComparison.OrdinalIgnoreCase)
                ? "You are already in this room."
                : "Leave your current room before joining another one.";
            return;
        }

        // A roomId of exactly 32 characters matches rooms by id; any other roomId, including the
        // default empty one, matches by name ignoring case.
        RoomItem? room = _state.Rooms.FirstOrDefault(
            candidate => roomId.Length == 32
                ? candidate.RoomId == roomId
                : candidate.Name.Equals(roomName, StringComparison.OrdinalIgnoreCase));
        if (room is null && admitted)
        {
            // Placeholder room for an admitted join, with a fixed maximum of 6 players and Waiting
            // status, because the room list has no entry to copy them from.
            room = new RoomItem { Name = roomName, MaxPlayers = 6, Status = "Waiting" };
        }
        if (room is null)
        {
            StatusText.Text = "That room is no longer available or is not visible to you.";
            return;
        }
        if (room.IsInGame)
        {
            StatusText.Text = "That game is in progress. Join when the room returns to Waiting.";
            return;
        }

        // Set outside the try, but the early returns inside the try still run the finally, so the
        // flag cannot stay stuck on.
        _joiningRoom = true;
        UpdateRoomActions();
        try
        {
            if (!EnsureGamePath() ||
                !await GamePrerequisites.EnsureAsync(this, _settings, _lifetime.Token))
            {
                return;
            }
            string password = "";
            // Only locked rooms prompt for a password, and cancelling the prompt abandons the
            // join; other rooms send an empty password.
            if (room.Locked && !admitted)
            {
                PasswordPromptWindow prompt = new() { Owner = this };
                if (prompt.ShowDialog() != true)
                {
                    return;
                }
                password = prompt.Password;
            }
            Dictionary<string, string> request = _api!.PeerAuth();
            request["username"] = _settings.Username;
            request["room"] = room.Name;
            request["is_host"] = "0";
            request["max_players"] = room.MaxPlayers.ToString();
            request["password"] = password;
            request["is_ready"] = "1";
            // The explicit roomId wins over the listed room's id; room_id is left out when neither
            // is 32 characters.
            if (roomId.Length == 32 || room.RoomId.Length == 32)
            {
                request["room_id"] = roomId.Length == 32 ? roomId : room.RoomId;
            }
            using JsonDocument registration = await _api.PostAsync(
                "register_peer",
                request,
                _lifetime.Token);
            CapturePeerToken(registration.RootElement);
            OpenRoom(room.Name, false,
                Number64(registration.RootElement, "room_last_message_id"));
            await PollAsync(force: true);
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
        }
        finally
        {
            _joiningRoom = false;
            UpdateRoomActions();
        }
    }

    /// <summary>
    /// Only one room window exists at a time: a visible one is activated and nothing else changes.
    /// The Closed handler resets every room flag and starts an unawaited poll so the lobby view
    /// catches up after leaving.
    /// </summary>
    private void OpenRoom(string roomName, bool host, long messageWatermark)
    {
        if (_roomWindow is { IsVisible: true })
        {
            _roomWindow.Activate();
            return;
        }
        RoomWindow window = new(roomName, host, _settings, messageWatermark, this);
        _roomWindow = window;
        _roomOpen = true;
        _roomHost = host;
        _activeRoomName = roomName;
        // Looks the room id up by name in the current list; when the list has no match, the id set
        // earlier (as RecoverExistingRoom does) is kept.
        _activeRoomId = _state.Rooms.FirstOrDefault(room =>
            room.Name.Equals(roomName, StringComparison.OrdinalIgnoreCase))?.RoomId
            ?? _activeRoomId;
        UpdateRoomActions();
        window.Closed += (_, _) =>
        {
            _roomWindow = null;
            _roomOpen = false;
            _roomHost = false;
            _activeRoomName = "";
            _activeRoomId = "";
            // The room just left is not recovered by a Host click before the next poll tells otherwise.
            _serverRoomName = "Lobby";
            _serverRoomId = "";
            UpdateRoomActions();
            _ = PollAsync(force: true);
        };
        window.Show();
        // The entry sound needs both sound switches, and is muted only when Do Not Disturb
        // suppression is on and the status is exactly "Do Not Disturb".
        if (_settings.EnableSounds && _settings.SoundJoinLeave &&
            (!_settings.SuppressSoundsDnd ||
             _settings.PresenceStatus != "Do Not Disturb"))
        {
            SoundService.PlayEffect("room_enter", _settings.MasterVolume);
        }
        StatusText.Text = "In room: " + roomName;
    }

    /// <summary>
    /// Returns false after warning and opening Settings on the Game tab, so callers simply stop.
    /// </summary>
    private bool EnsureGamePath()
    {
        if (_settings.IsGamePathValid())
        {
            return true;
        }
        AppDialog.Show(
            this,
            "Choose a valid CALTATRA.EXE or MC.EXE in Settings > Game before hosting or joining.",
            "Game path required",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        OpenSettingsWindow("Game");
        return false;
    }

    private void RoomsGrid_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        UpdateRoomActions();
    }

    /// <summary>
    /// Ctrl+wheel changes the chat font by one step per event, kept between 8 and 24 and saved at
    /// once; at 24 a further step up stays 24. With the profile chat layout the event is swallowed
    /// and the size is left alone. Without Ctrl, ChatScroll decides whether it took the scroll.
    /// </summary>
    private void ChatList_PreviewMouseWheel(
        object sender,
        MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            if (_state.UseProfileChatLayout)
            {
                e.Handled = true;
                return;
            }
            _state.ChatFontSize = Math.Clamp(
                _state.ChatFontSize + (e.Delta > 0 ? 1 : -1), 8, 24);
            _settings.ChatFontSize = _state.ChatFontSize;
            _settings.Save();
            e.Handled = true;
        }
        else if (sender is ListBox chat)
        {
            e.Handled = ChatScroll.ScrollByWheel(chat, e.Delta);
        }
    }

    /// <summary>
    /// When newer history exists, the latest page is fetched instead of just scrolling. The flag is
    /// checked again afterwards because a failed fetch leaves it true, and the unread count and
    /// button are kept in that case.
    /// </summary>
    private async void NewShoutMessages_Click(object sender, RoutedEventArgs e)
    {
        if (_hasNewerGeneralHistory)
        {
            await JumpToLatestGeneralMessagesAsync();
        }
        else
        {
            ChatScroll.ScrollToBottom(ShoutboxList);
        }
        if (!_hasNewerGeneralHistory)
        {
            _unreadShoutMessages = 0;
            NewShoutMessagesButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A second click closes the detached window, and its Closed handler puts the panel back. WPF
    /// lets an element have only one logical parent, so the panel is removed from the grid before
    /// it becomes the new window's Content.
    /// </summary>
    private void DetachGeneralChat_Click(object sender, RoutedEventArgs e)
    {
        if (_detachedGeneralChatWindow is not null)
        {
            _detachedGeneralChatWindow.Close();
            return;
        }
        if (GeneralChatPanel.Parent is not Grid parent)
        {
            return;
        }
        parent.Children.Remove(GeneralChatPanel);
        Button returnButton = new()
        {
            Content = "General Chat is open in a separate window. Click to return it here.",
            Style = (Style)FindResource("FourPlainReturnButton"),
            Height = 42,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The return button takes the grid row the chat panel leaves empty.
        Grid.SetRow(returnButton, 2);
        parent.Children.Add(returnButton);
        Window detached = new()
        {
            Title = "General Chat",
            DataContext = _state,
            Width = 780,
            Height = 620,
            MinWidth = 540,
            MinHeight = 360,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = (Brush)FindResource("FourWindowBackground"),
            FontFamily = FontFamily,
            FontWeight = FontWeight,
            Foreground = Foreground,
            UseLayoutRounding = UseLayoutRounding,
            SnapsToDevicePixels = SnapsToDevicePixels,
            ShowActivated = true,
            Content = GeneralChatPanel
        };
        // Copies the main window's text formatting and rendering modes so the moved panel renders
        // the same way.
        TextOptions.SetTextFormattingMode(
            detached,
            TextOptions.GetTextFormattingMode(this));
        TextOptions.SetTextRenderingMode(
            detached,
            TextOptions.GetTextRenderingMode(this));
        WindowTheme.ApplyDarkCaption(detached);
        WindowSizePersistence.Attach(detached, _settings, "GeneralChat");
        _detachedGeneralChatWindow = detached;
        returnButton.Click += (_, _) => detached.Close();
        DetachGeneralChatButton.ToolTip = "Return General Chat to the main window";
        detached.Closed += (_, _) =>
        {
            // Clearing Content releases the panel from this window; adding it to the grid while it
            // still has a parent would throw.
            detached.Content = null;
            parent.Children.Remove(returnButton);
            // The panel is not put back while the main window is shutting down.
            if (!_closingCleanup && !_lifetime.IsCancellationRequested)
            {
                parent.Children.Add(GeneralChatPanel);
            }
            DetachGeneralChatButton.ToolTip = "Open General Chat in a separate window";
            _detachedGeneralChatWindow = null;
        };
        detached.Show();
        // Activation and focus are deferred to Input priority so they run after the window is
        // shown. The check skips them if the window was closed or replaced in between.
        detached.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (ReferenceEquals(_detachedGeneralChatWindow, detached) &&
                detached.IsVisible)
            {
                detached.Activate();
                ShoutText.Focus();
            }
        });
        ChatScroll.ScrollToBottom(ShoutboxList);
    }

    /// <summary>
    /// Replaces the loaded General Chat with the newest 50 messages (last_id 0). Each call bumps a
    /// generation counter, and a reply is dropped if any later bump happened while it was awaited.
    /// _pollGate keeps this from running at the same time as polling.
    /// </summary>
    private async Task JumpToLatestGeneralMessagesAsync()
    {
        if (_api is null || _lifetime.IsCancellationRequested)
        {
            return;
        }
        long requestGeneration = ++_generalChatWindowGeneration;
        try
        {
            await _pollGate.WaitAsync(_lifetime.Token);
            try
            {
                Dictionary<string, string> request = _api.PeerAuth();
                request["last_id"] = "0";
                request["limit"] = "50";
                using JsonDocument response =
                    await _api.GetAsync("get_shoutbox", request, _lifetime.Token);
                JsonElement result = response.RootElement;
                if (requestGeneration != _generalChatWindowGeneration)
                {
                    return;
                }
                List<ChatItem> messages = [];
                if (result.TryGetProperty("messages", out JsonElement items))
                {
                    foreach (JsonElement item in items.EnumerateArray())
                    {
                        messages.Add(CreateGeneralChatItem(item));
                    }
                }
                // Only after the whole reply has parsed does the Shoutbox get reset and refilled,
                // so a parse failure leaves it as it was.
                OptimisticChat.ClearSent(_state.Shoutbox);
                // The id set is rebuilt from this page alone, so a message repeated in the reply
                // is merged once.
                _messageIds.Clear();
                foreach (ChatItem message in messages)
                {
                    if (_messageIds.Add(message.Id))
                    {
                        OptimisticChat.Merge(_state.Shoutbox, message);
                    }
                }
                _oldestMessageId = Number64(result, "oldest_id");
                _newestLoadedMessageId = Number64(result, "newest_id");
                // Math.Max keeps the newest seen id from moving backwards, for example max(120,
                // 95) stays 120.
                _lastMessageId = Math.Max(_lastMessageId, Number64(result, "last_id"));
                _generalChatRevision = Number64(result, "message_revision");
                _hasMoreGeneralHistory = result.TryGetProperty("has_more", out JsonElement more) &&
                    more.ValueKind == JsonValueKind.True;
                _hasNewerGeneralHistory = false;
                ChatScroll.ScrollToBottom(ShoutboxList);
            }
            finally
            {
                _pollGate.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("chat", "Could not jump to latest General Chat: " + exception.Message);
            NewShoutMessagesButton.Visibility = Visibility.Visible;
        }
    }

    private void ChatMedia_LoadCompleted(bool success)
    {
        // Scrolls only when the media loaded and the list was already following new content, so a
        // user reading older messages keeps their place.
        if (success && ChatScroll.ShouldFollowNewContent(ShoutboxList))
        {
            ChatScroll.ScrollToBottom(ShoutboxList);
        }
    }

    /// <summary>
    /// Joining needs no open room, no join in progress and a selected room not "In Game" or
    /// "Launching"; hosting needs only the first two. Room card highlighting matches by id when the
    /// active id is 32 characters and by name otherwise.
    /// </summary>
    private void UpdateRoomActions()
    {
        RoomItem? room = RoomsGrid.SelectedItem as RoomItem;
        bool canJoin = !_roomOpen &&
            !_joiningRoom &&
            room is not null &&
            room.Status is not "In Game" and not "Launching";
        JoinButton.IsEnabled = canJoin;
        JoinMenuItem.IsEnabled = canJoin;
        HostMenuItem.IsEnabled = !_roomOpen && !_joiningRoom;
        InfoMenuItem.IsEnabled = room is not null;
        InfoMenuItem.Header = room is null
            ? "Show Room Info"
            : $"Show Room Info ({room.Name})";
        foreach (RoomCardSlot slot in _state.RoomSlots)
        {
            slot.IsCurrentPlayerInRoom = _roomOpen &&
                (_activeRoomId.Length == 32
                    ? slot.RoomId.Equals(_activeRoomId, StringComparison.OrdinalIgnoreCase)
                    : slot.Name.Equals(_activeRoomName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Repeats the status check from UpdateRoomActions; JoinRoomAsync also refuses while a join is
    /// in progress.
    /// </summary>
    private void RoomsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!_roomOpen &&
            RoomsGrid.SelectedItem is RoomItem { Status: not "In Game" and not "Launching" })
        {
            JoinSelected_Click(sender, e);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await PollAsync(force: true);
    }

    /// <summary>
    /// Prefers the matching room card's popup, filled with fresh player names, and falls back to a
    /// text dialog when no card shows that room.
    /// </summary>
    private void RoomInfo_Click(object sender, RoutedEventArgs e)
    {
        if (RoomsGrid.SelectedItem is not RoomItem room)
        {
            return;
        }
        RoomCardSlot? slot = _state.RoomSlots.FirstOrDefault(s =>
            s.Name.Equals(room.Name, StringComparison.OrdinalIgnoreCase));
        if (slot is not null)
        {
            UpdateSlotPlayers(slot);
            slot.IsInfoPopupOpen = true;
        }
        else
        {
            AppDialog.Show(
                this,
                $"{room.Name}\nHost: {room.Host}\nPlayers: {room.PlayersText}\nStatus: {room.Status}\nPing: {room.PingText}\n\n{room.Description}",
                "Room Information",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void RoomButton_MouseEnter(object sender, MouseEventArgs e)
    {
        if (_settings.EnableSounds)
        {
            SoundService.PlayEffect("hover", _settings.MasterVolume);
        }
    }

    /// <summary>
    /// Closing the room window runs its Closed handler in OpenRoom, which clears the room state.
    /// </summary>
    private void RoomCardLeave_Click(object sender, RoutedEventArgs e)
    {
        if (_settings.EnableSounds)
        {
            SoundService.PlayEffect("click", _settings.MasterVolume);
        }
        if (_roomWindow is { IsVisible: true }) _roomWindow.Close();
    }

    /// <summary>
    /// In-game cards open the same info popup as the info button.
    /// </summary>
    private void RoomCardInGame_Click(object sender, RoutedEventArgs e)
    {
        RoomCardInfo_Click(sender, e);
    }

    private void RoomCardInfo_Click(object sender, RoutedEventArgs e)
    {
        if (_settings.EnableSounds)
        {
            SoundService.PlayEffect("click", _settings.MasterVolume);
        }
        // Empty cards, or senders without a RoomCardSlot tag, only play the click sound.
        if ((sender as FrameworkElement)?.Tag is not RoomCardSlot slot || !slot.IsOccupied) return;
        UpdateSlotPlayers(slot);
        // Toggle popup
        slot.IsInfoPopupOpen = !slot.IsInfoPopupOpen;
    }

    /// <summary>
    /// Lists the online players whose room matches the card name, leaving out the host and names
    /// repeated in any case.
    /// </summary>
    private void UpdateSlotPlayers(RoomCardSlot slot)
    {
        List<string> others = _state.OnlinePlayers
            .Where(p => p.Room.Equals(slot.Name, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.EffectiveName)
            .Where(name => !name.Equals(slot.Host, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        slot.PlayersInRoom.Clear();
        foreach (string name in others) slot.PlayersInRoom.Add(name);
    }
    private void PlayerItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Needs a double click, and never opens a private message to the user's own client id.
        if (e.ClickCount == 2 && (sender as FrameworkElement)?.DataContext is PlayerItem player &&
            player.ClientId != _settings.ClientId)
        {
            PrivateMessageWindows.Open(
                _settings,
                player.ClientId,
                player.EffectiveName,
                player.AvatarUrl,
                activate: true);
        }
    }

    /// <summary>
    /// A sender that is not a MenuItem, or has no Tag, opens the Game tab.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        string tab = (sender as MenuItem)?.Tag?.ToString() ?? "Game";
        OpenSettingsWindow(tab);
    }

    /// <summary>
    /// Actions have the form command or command:payload, split at the first colon, so "link:a:b"
    /// gives command "link" and payload "a:b". The payload is set as the Tag of a new MenuItem
    /// passed as sender, matching what the handlers read from real menu items. Unknown commands do
    /// nothing.
    /// </summary>
    internal void NavigateFromRoom(string action)
    {
        int split = action.IndexOf(':');
        string command = split < 0 ? action : action[..split];
        string payload = split < 0 ? "" : action[(split + 1)..];
        MenuItem item = new() { Tag = payload };
        RoutedEventArgs routed = new(MenuItem.ClickEvent, item);
        switch (command)
        {
            case "profile": EditProfile_Click(item, routed); break;
            case "status": SetStatus_Click(item, routed); break;
            case "away": SetAwayMessage_Click(item, routed); break;
            case "copy-id": CopyPlayerId_Click(item, routed); break;
            case "reset-identity": SignOut_Click(item, routed); break;
            case "exit": Exit_Click(item, routed); break;
            case "friends": Friends_Click(item, routed); break;
            case "add-friend": AddFriend_Click(item, routed); break;
            case "settings": Settings_Click(item, routed); break;
            case "community": CommunityContent_Click(item, routed); break;
            case "link": OpenLink_Click(item, routed); break;
            case "about": About_Click(item, routed); break;
        }
    }

    /// <summary>
    /// Reuses a visible settings window by switching its tab. Each apply is pushed to the main
    /// window, the room window and every room row's ping display options.
    /// </summary>
    private void OpenSettingsWindow(string tab)
    {
        if (_settingsWindow is { IsVisible: true })
        {
            _settingsWindow.SelectTab(tab);
            _settingsWindow.Activate();
            return;
        }
        SettingsWindow settings = new(_settings, tab);
        _settingsWindow = settings;
        settings.SettingsApplied += (_, _) =>
        {
            ApplySettingsToUi();
            _roomWindow?.ApplySettings();
            foreach (RoomItem row in _state.Rooms)
            {
                row.ShowGraphicalPing = _settings.ShowGraphicalPing;
                row.ShowNumericPing = _settings.ShowNumericPing;
            }
        };
        settings.Closed += (_, _) => _settingsWindow = null;
        settings.Show();
    }

    /// <summary>
    /// The address is shown in the status bar, and opening it still needs confirmation.
    /// </summary>
    private void OpenLink_Click(object sender, RoutedEventArgs e)
    {
        if (((MenuItem)sender).Tag is not string url)
        {
            return;
        }
        StatusText.Text = url;
        ExternalLinkService.ConfirmAndOpen(this, url);
    }

    /// <summary>
    /// Only "maps" and "mods" are accepted, with one window per kind; closing removes the entry so
    /// the next request builds a new window.
    /// </summary>
    private void CommunityContent_Click(object sender, RoutedEventArgs e)
    {
        string? kind = (sender as MenuItem)?.Tag?.ToString();
        if (kind is not ("maps" or "mods"))
        {
            return;
        }
        if (_communityWindows.TryGetValue(kind, out CommunityWindow? existing) &&
            existing.IsVisible)
        {
            existing.Activate();
            return;
        }
        try
        {
            // If building the window throws, nothing is stored and the error is shown in a dialog.
            CommunityWindow window = new(_settings, kind);
            _communityWindows[kind] = window;
            window.Closed += (_, _) => _communityWindows.Remove(kind);
            window.Show();
        }
        catch (Exception exception)
        {
            AppDialog.Show(
                this,
                exception.Message,
                "Community content",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Copies the numeric player_id from the user's own profile when it is positive; a zero or
    /// negative id, or any failure of the request, copies the client id instead. The status message
    /// appears in every case.
    /// </summary>
    private async void CopyPlayerId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Dictionary<string, string> request = _api!.PeerAuth();
            request["target_client_id"] = _settings.ClientId;
            using JsonDocument response =
                await _api.GetAsync("social_get_profile", request, _lifetime.Token);
            long playerId = Number64(
                response.RootElement.GetProperty("profile"),
                "player_id");
            Clipboard.SetText(playerId > 0 ? playerId.ToString() : _settings.ClientId);
        }
        catch
        {
            Clipboard.SetText(_settings.ClientId);
        }
        StatusText.Text = "Player ID copied.";
    }

    /// <summary>
    /// Shows the display version and credits in an information dialog.
    /// </summary>
    private void About_Click(object sender, RoutedEventArgs e)
    {
        string aboutText =
            "MechCommander Online " + AppInfo.DisplayVersion + "\n\n" +
            "Created by Sam Placeholder\n" +
            "Owner of lobby-site.example\n\n" +
            "Twemoji graphics © X Corp and contributors, CC-BY 4.0.\n\n" +
            "lobby-site.example";
        AppDialog.Show(this, aboutText, "About MechCommander Online",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Copies the public id of the player the menu was opened on, or nothing when no player is
    /// found.
    /// </summary>
    private void CopyContextPlayerId_Click(object sender, RoutedEventArgs e)
    {
        if (ContextPlayer(sender) is not { } item)
        {
            return;
        }
        Clipboard.SetText(item.PublicId);
        StatusText.Text = "Player ID copied.";
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element to its ListBoxItem and selects that row,
    /// so the menu acts on the row that was right-clicked. Clicks outside any row change nothing.
    /// </summary>
    private void PlayerContextMenu_Opening(
        object sender,
        ContextMenuEventArgs e)
    {
        if (sender is not ListBox list)
        {
            return;
        }
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not ListBoxItem)
        {
            source = VisualTreeHelper.GetParent(source);
        }
        if (source is ListBoxItem item)
        {
            item.IsSelected = true;
        }
    }
}

/*
 * Keeps the lobby's social panel and General Chat in step with server poll responses and sends
 * chat content. ApplySocial reconciles friend rows in place and compares each response with ids
 * and counts remembered from the previous call to decide which alerts to sound. It also opens
 * private message windows for new incoming direct messages and copies the user's own profile into
 * settings. ApplyMessages merges chat rows into the Shoutbox collection while tracking an id set,
 * the oldest and newest loaded ids, and revision and generation counters.
 * LoadNewerGeneralMessagesAsync checks those counters to discard stale pages, and every send path
 * shares the _sending flag and ends with a forced poll.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace FenvaTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// The first call only records a baseline. _friendsInitialized and _directMessagesInitialized
    /// are false until it ends, so the friends and messages already present when the lobby opens
    /// sound no alert and open no window.
    /// </summary>
    private void ApplySocial(JsonElement root)
    {
        var friends = new List<PlayerItem>();
        // Case-insensitive set of the friends reported online in this response, compared below
        // against _onlineFriendIds from the previous call.
        var onlineFriends = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("friends", out var friendValues))
        {
            foreach (var friend in friendValues.EnumerateArray())
            {
                var id = Text(friend, "client_id");
                AvatarProfileState.PublishFromProfile(id, friend);
                if (Bool(friend, "online")) onlineFriends.Add(id);
                // DisplayName comes from the locally stored nickname keyed by client id and is
                // empty when there is none; Room falls back to "Lobby" and Status to "Offline"
                // when the server omits them.
                friends.Add(new PlayerItem
                {
                    ClientId = id,
                    PlayerId = Number64(friend, "player_id"),
                    Role = Text(friend, "role"),
                    Username = Text(friend, "username"),
                    DisplayName = _settings.LocalNicknames.GetValueOrDefault(id, ""),
                    Room = Text(friend, "room", "Lobby"),
                    Online = Bool(friend, "online"),
                    IsFriend = true,
                    Status = Text(friend, "status", "Offline"),
                    AwayMessage = Text(friend, "away_message"),
                    AvatarUrl = Text(friend, "avatar_url"),
                    StreamUrl = Text(friend, "stream_url"),
                    IsCurrentUser = id == _settings.ClientId,
                    PingMs = Number(friend, "ping_ms"),
                    ShowAvatar = _settings.ShowSidebarAvatars,
                    ShowPing = _settings.ShowSidebarPing,
                });
            }
        }

        // Update rows in place instead of replacing the existing items.
        CollectionReconciler.Sync(_state.Friends, friends, player => player.ClientId, (existing, value) => existing.Apply(value));
        // Sounds only when someone online now was not online last time. With previous {a} and now
        // {a, b} it sounds; with now {a} or {} it stays silent.
        if (_friendsInitialized && _settings.SoundFriendOnline && onlineFriends.Any(id => !_onlineFriendIds.Contains(id)))
            PlayNotification();
        // The remembered set is replaced only after the comparison above; swapping the order would
        // make every friend look already online.
        _onlineFriendIds.Clear();
        foreach (var id in onlineFriends) _onlineFriendIds.Add(id);
        _friendsInitialized = true;

        // Both counts are array lengths, and a missing property counts as zero.
        var requestCount = root.TryGetProperty("requests", out var requests) ? requests.GetArrayLength() : 0;
        var noticeCount = root.TryGetProperty("notices", out var notices) ? notices.GetArrayLength() : 0;
        // High-water mark for direct message ids. Outgoing messages raise it too, so the next call
        // treats only higher ids as new.
        var newestDirectMessage = _lastDirectMessageId;
        var hasPrivateMessage = false;
        var hasRoomInvite = false;
        if (root.TryGetProperty("messages", out var directMessages))
        {
            foreach (var message in directMessages.EnumerateArray())
            {
                var id = Number64(message, "id");
                newestDirectMessage = Math.Max(newestDirectMessage, id);
                // A message counts as new only after the first call, above the previous mark and
                // addressed to this client. With a mark of 40, a message 41 sent by this user to a
                // friend raises the mark to 41 but opens no window.
                if (_directMessagesInitialized && id > _lastDirectMessageId && Text(message, "receiver_id") == _settings.ClientId)
                {
                    // The message type separates room invitations from ordinary private messages;
                    // one response can set both flags.
                    var invitation = Text(message, "type") == "room_invite";
                    hasRoomInvite |= invitation;
                    hasPrivateMessage |= !invitation;
                    // Called once for each new incoming message, with the window opened in the
                    // background so polling never steals focus.
                    PrivateMessageWindows.Open(_settings, Text(message, "sender_id"), Text(message, "username", "Player"), Text(message, "avatar_url"), activate: false);
                }
            }
        }
        _lastDirectMessageId = newestDirectMessage;
        _directMessagesInitialized = true;

        // The request/notice sound is skipped when a room invitation arrived in the same response,
        // so one alert is not played twice. It also needs one earlier count above zero and a rise
        // in either count: from 1 request and 0 notices to 2 requests, it sounds.
        if (!hasRoomInvite && (_lastRequestCount > 0 || _lastNoticeCount > 0) && (requestCount > _lastRequestCount || noticeCount > _lastNoticeCount))
            PlayNotification();
        if (hasPrivateMessage && _settings.SoundPrivateMessage)
        {
            PlayNotification();
            StatusText.Text = "New private message.";
        }
        // Checked after the private message branch, so the invitation text wins when both arrive
        // together.
        if (hasRoomInvite && _settings.SoundRoomInvitation)
        {
            PlayNotification();
            StatusText.Text = "New room invitation in Private Messages.";
        }
        // The counts are stored only after every comparison against the previous values has run.
        _lastRequestCount = requestCount;
        _lastNoticeCount = noticeCount;

        if (root.TryGetProperty("profile", out var profile))
        {
            var picture = Text(profile, "avatar_url");
            var banner = Text(profile, "banner_url");
            var birthday = Text(profile, "birthday");
            var country = Text(profile, "country");
            var bio = Text(profile, "bio");
            var bannerX = Fraction(profile, "banner_position_x");
            var bannerY = Fraction(profile, "banner_position_y");
            var bannerZoom = BannerMediaView.ReadZoom(profile);
            // The banner is shown when the property is absent or JSON true; false or any other
            // value hides it.
            var showBanner = !profile.TryGetProperty("sidebar_banner_enabled", out var bannerEnabled) || bannerEnabled.ValueKind == JsonValueKind.True;
            // Saves only on a change, so steady polling does not rewrite settings each time.
            if (_settings.ShowMyBannerInSidebar != showBanner)
            {
                _settings.ShowMyBannerInSidebar = showBanner;
                _settings.Save();
            }
            // Any difference in any field rewrites all of them together and saves once.
            if (picture != _settings.ProfilePictureUrl || banner != _settings.ProfileBannerUrl ||
                birthday != _settings.Birthday || country != _settings.Country || bio != _settings.Bio ||
                bannerX != _settings.ProfileBannerPositionX || bannerY != _settings.ProfileBannerPositionY ||
                bannerZoom != _settings.ProfileBannerZoom)
            {
                // The cached media for the old URL is invalidated before the setting is
                // overwritten, because the old URL is gone after the assignment.
                if (picture != _settings.ProfilePictureUrl)
                    AnimatedMedia.Invalidate(_settings.ProfilePictureUrl);
                if (banner != _settings.ProfileBannerUrl)
                    AnimatedMedia.Invalidate(_settings.ProfileBannerUrl);
                _settings.ProfilePictureUrl = picture;
                _settings.ProfileBannerUrl = banner;
                _settings.ProfileBannerPositionX = bannerX;
                _settings.ProfileBannerPositionY = bannerY;
                _settings.ProfileBannerZoom = bannerZoom;
                _settings.Birthday = birthday;
                _settings.Country = country;
                _settings.Bio = bio;
                _settings.Save();
                // The new picture and banner are warmed in the background with the two sizes
                // given.
                AnimatedMedia.WarmAsync(picture, 160);
                AnimatedMedia.WarmAsync(banner, 512);
            }
        }
        // Runs last, so while requests or notices are pending this text replaces any message or
        // invitation status set above.
        if (requestCount + noticeCount > 0)
            StatusText.Text = $"Social: {requestCount} friend request(s), {noticeCount} invitation(s) waiting.";
        UpdatePlayerSectionState();
    }

    /// <summary>
    /// Refreshes the lobby ping at once and then every 45 seconds until the token is cancelled.
    /// </summary>
    private async Task PingLoopAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(45));
        do
        {
            await MeasureOwnPingAsync();
            // WaitForNextTickAsync returns false once the timer is disposed, and it throws when
            // the token is cancelled. The filter swallows only this token's cancellation.
            try { if (!await timer.WaitForNextTickAsync(token)) return; }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        }
        while (!token.IsCancellationRequested);
    }

    /// <summary>
    /// Both the regular poll and a revision replay pass through here, so every step must tolerate
    /// rows it has already seen.
    /// </summary>
    private void ApplyMessages(JsonElement root)
    {
        // Keep the selected message stationary when newer messages arrive, but never fight
        // an intentional move to the newest message.
        var followBottom = !_hasNewerGeneralHistory && ChatScroll.ShouldFollowNewContent(ShoutboxList);
        // The anchor is captured before any pruning or trimming so the reader's position can be
        // put back afterwards.
        var anchor = followBottom ? null : ChatScroll.CaptureAnchor(ShoutboxList);
        var removedHistory = false;
        // Snapshot taken before a revision reset zeroes _lastMessageId. It decides both "first
        // load" and "newer than before" below.
        var previousLast = _lastMessageId;
        // Retention drops only rows already sent whose Unix-second timestamp is below the cutoff.
        // Local pending rows stay, and ToArray lets the collection be changed while iterating.
        if (root.TryGetProperty("retention_cutoff", out var cutoffValue) &&
            cutoffValue.TryGetInt64(out var cutoff))
        {
            foreach (var old in _state.Shoutbox.Where(row =>
                row.SendState == ChatSendState.Sent && row.Timestamp.ToUnixTimeSeconds() < cutoff).ToArray())
            {
                _messageIds.Remove(old.Id);
                _state.Shoutbox.Remove(old);
                removedHistory = true;
            }
        }

        var revisionReset = false;
        if (root.TryGetProperty("message_revision", out var revisionValue) &&
            revisionValue.TryGetInt64(out var revision))
        {
            // A stored revision of zero means none has been seen yet, so the first value is just
            // recorded.
            if (_generalChatRevision != 0 && revision != _generalChatRevision)
            {
                // A message was unsent or changed. Reset the loaded General Chat window rather
                // than leaving local copies of a deleted server row on the screen.
                revisionReset = true;
                // Bumping the generation makes any forward page already in flight discard its
                // result when it returns.
                _generalChatWindowGeneration++;
                OptimisticChat.ClearSent(_state.Shoutbox);
                _messageIds.Clear();
                _lastMessageId = 0;
                _oldestMessageId = 0;
                _newestLoadedMessageId = 0;
                _hasMoreGeneralHistory = false;
                _hasNewerGeneralHistory = false;
                _unreadShoutMessages = 0;
                NewShoutMessagesButton.Visibility = Visibility.Collapsed;
            }
            _generalChatRevision = revision;
        }
        // The server's oldest_id and has_more are trusted only on a first load or after a reset;
        // later, the loaded rows set the bounds.
        if ((_lastMessageId == 0 || revisionReset) && root.TryGetProperty("oldest_id", out var oldestValue) &&
            oldestValue.TryGetInt64(out var oldestMessageId))
        {
            _oldestMessageId = oldestMessageId;
            _hasMoreGeneralHistory = root.TryGetProperty("has_more", out var hasMore) &&
                                     hasMore.ValueKind == JsonValueKind.True;
        }
        var added = false;
        var unreadFromOthers = 0;
        var importantFromOthers = false;
        if (root.TryGetProperty("messages", out var messages))
            foreach (var message in messages.EnumerateArray())
            {
                var id = Number64(message, "id");
                // Ids already in the window are skipped, so overlapping poll responses never
                // duplicate rows.
                if (_messageIds.Contains(id))
                    continue;
                // A message is treated as own when either the sender client id matches or the
                // username matches ignoring case.
                var own = Text(message, "sender_client_id") == _settings.ClientId ||
                          Text(message, "username").Equals(_settings.Username, StringComparison.OrdinalIgnoreCase);
                // A naturally newer message means another user produced it. Revision replay
                // can also include older rows, so IDs within this response cannot be the sole test.
                if (!own && !revisionReset && previousLast > 0 && id > previousLast)
                {
                    // With previousLast at 100, message 101 from someone else adds one unread and
                    // requests a sound. On a first load previousLast is 0, so nothing counts.
                    importantFromOthers = true;
                    unreadFromOthers++;
                }
                // While a newer historical window is open, leave new rows out of the loaded window.
                if (_hasNewerGeneralHistory)
                    continue;
                // Counting above happens before the skip for an open newer window, so the unread
                // badge still grows for rows that are not shown.
                _messageIds.Add(id);
                OptimisticChat.Merge(_state.Shoutbox, CreateGeneralChatItem(message, own));
                added = true;
            }
        // The value only moves forward. After a reset it restarts from zero and takes the server's
        // value; a non-numeric last_id would throw here.
        if (root.TryGetProperty("last_id", out var lastValue))
            _lastMessageId = Math.Max(_lastMessageId, lastValue.GetInt64());
        // Every trimmed row leaves the id set and marks older history as available, so paging can
        // bring it back.
        foreach (var old in OptimisticChat.TrimSent(_state.Shoutbox, GeneralMessageWindowLimit, fromEnd: false))
        {
            _messageIds.Remove(old.Id);
            removedHistory = true;
            _hasMoreGeneralHistory = true;
        }
        if (_state.Shoutbox.Count > 0)
        {
            // Bounds are recomputed from rows with positive ids. While a newer window is open,
            // local sends are left out so they cannot push the forward cursor past the gap. With
            // rows 200–250 loaded and a send of 401, the next after_id stays 250, not 401.
            var sentRows = _state.Shoutbox
                .Where(row => row.Id > 0 && (!_hasNewerGeneralHistory || !row.IsLocalSend))
                .ToArray();
            if (sentRows.Length > 0)
            {
                _oldestMessageId = sentRows.Min(row => row.Id);
                _newestLoadedMessageId = sentRows.Max(row => row.Id);
            }
        }
        // Pruning or trimming may shift the list. Restore the reader's visible anchor
        // instead of leaving the viewport over empty space.
        if (removedHistory && !revisionReset && !followBottom)
            ChatScroll.RestoreAnchor(ShoutboxList, anchor);
        // A first load or a followed view jumps to the bottom. Otherwise unread rows from others
        // raise the button, so a followed view never shows the badge.
        if (added && (previousLast == 0 || followBottom) && _state.Shoutbox.Count > 0)
            ChatScroll.ScrollToBottom(ShoutboxList);
        else if (unreadFromOthers > 0)
        {
            _unreadShoutMessages += unreadFromOthers;
            // One unread gives "+1 New Message"; three give "+3 New Messages".
            NewShoutMessagesButton.Content = _unreadShoutMessages == 1
                ? "+1 New Message"
                : $"+{_unreadShoutMessages} New Messages";
            NewShoutMessagesButton.Visibility = Visibility.Visible;
        }
        // The sound is independent of the scroll branch, so it plays even when the view follows
        // the new rows.
        if (importantFromOthers)
            PlayNotification();
    }

    // An explicit ownership value wins over comparing the sender id.
    private ChatItem CreateGeneralChatItem(JsonElement message, bool? own = null) =>
        new()
        {
            Id = Number64(message, "id"),
            ClientNonce = Text(message, "request_id"),
            SenderId = Text(message, "sender_client_id"),
            Role = Text(message, "role"),
            Username = Text(message, "username"),
            Message = Text(message, "message"),
            Timestamp = DateTimeOffset.FromUnixTimeSeconds(Number64(message, "timestamp")),
            MediaUrl = Text(message, "type").Equals("audio", StringComparison.OrdinalIgnoreCase) ? null : Text(message, "media_url") is { Length: > 0 } media ? media : null,
            IsGif = Text(message, "type").Equals("gif", StringComparison.OrdinalIgnoreCase) || Text(message, "media_mime").Equals("image/gif", StringComparison.OrdinalIgnoreCase),
            VoiceUrl = Text(message, "voice_url") is { Length: > 0 } voice ? voice : null,
            AvatarUrl = Text(message, "avatar_url"),
            StreamUrl = Text(message, "stream_url"),
            InviteRoom = Text(message, "type").Equals("room_invite", StringComparison.OrdinalIgnoreCase)
                ? Text(message, "invite_room") : "",
            InviterClientId = Text(message, "inviter_client_id"),
            InviteRoomId = Text(message, "invite_room_id"),
            InviteNoticeId = Text(message, "invite_notice_id"),
            InvitePrefix = Text(message, "invite_prefix"),
            InviteSuffix = Text(message, "invite_suffix"),
            UsernameBrush = ChatBrush(message),
            MessageBrush = _settings.NormalBrush,
            TimeFormat = _settings.TimeFormat,
            IsOwnMessage = own ?? Text(message, "sender_client_id") == _settings.ClientId,
        };

    /// <summary>
    /// Pages forward from _newestLoadedMessageId while the reader is viewing an older window.
    /// </summary>
    private async Task LoadNewerGeneralMessagesAsync()
    {
        // Allows one load at a time, and only while a newer window is open, a cursor exists and
        // the window is not shutting down.
        if (_loadingNewerGeneralHistory || !_hasNewerGeneralHistory || _newestLoadedMessageId <= 0 ||
            _api is null || _lifetime.IsCancellationRequested)
            return;
        _loadingNewerGeneralHistory = true;
        GeneralHistorySpinner.Visibility = Visibility.Visible;
        var continueAtBottom = false;
        try
        {
            // Snapshots taken before the await let the code detect a reset by ApplyMessages that
            // happened while the request was pending.
            var requestRevision = _generalChatRevision;
            var requestGeneration = _generalChatWindowGeneration;
            var previousCursor = _newestLoadedMessageId;
            var query = _api.PeerAuth();
            query["after_id"] = _newestLoadedMessageId.ToString();
            query["limit"] = "50";
            using var document = await _api.GetAsync("get_shoutbox", query, _lifetime.Token);
            var root = document.RootElement;
            // The page is dropped if the window was reset, the local revision changed, or the
            // server answered for another revision. This return still runs the finally block.
            if (requestGeneration != _generalChatWindowGeneration ||
                requestRevision != _generalChatRevision ||
                Number64(root, "message_revision") != requestRevision)
                return;
            // The anchor is captured before inserting, so the appended rows do not move what the
            // reader sees.
            var anchor = ChatScroll.CaptureAnchor(ShoutboxList);
            if (root.TryGetProperty("messages", out var messages))
                foreach (var message in messages.EnumerateArray())
                {
                    // HashSet.Add returns false for ids already loaded, so deduplication and
                    // registration happen in one step.
                    if (_messageIds.Add(Number64(message, "id")))
                        OptimisticChat.Merge(_state.Shoutbox, CreateGeneralChatItem(message));
                }
            long forwardCursor = 0;
            // The forward cursor only advances and ignores zero or non-numeric values.
            if (root.TryGetProperty("newest_id", out var newestCursor) && newestCursor.TryGetInt64(out var cursor) && cursor > 0)
            {
                forwardCursor = cursor;
                _newestLoadedMessageId = Math.Max(_newestLoadedMessageId, cursor);
            }
            // Trimming after an append can drop loaded rows, so older history is marked available
            // again.
            foreach (var removed in OptimisticChat.TrimSent(_state.Shoutbox, GeneralMessageWindowLimit, fromEnd: false))
            {
                _messageIds.Remove(removed.Id);
                _hasMoreGeneralHistory = true;
            }
            // DefaultIfEmpty keeps the previous oldest id when no rows with a positive id remain.
            _oldestMessageId = _state.Shoutbox.Where(row => row.Id > 0).Select(row => row.Id).DefaultIfEmpty(_oldestMessageId).Min();
            // Newer rows remain while the server reports more or the loaded window is behind
            // the latest known message.
            _hasNewerGeneralHistory = (root.TryGetProperty("has_more", out var more) && more.ValueKind == JsonValueKind.True) ||
                                      (forwardCursor > 0 && _newestLoadedMessageId < _lastMessageId);
            ChatScroll.RestoreAnchor(ShoutboxList, anchor);
            // Another page is chained only when this one moved the cursor and the reader is still
            // near the bottom; an empty page cannot loop.
            continueAtBottom = _hasNewerGeneralHistory && _newestLoadedMessageId > previousCursor &&
                               ChatScroll.IsNearBottom(ShoutboxList);
            // Reaching the live tail while at the bottom clears the unread badge.
            if (!_hasNewerGeneralHistory && ChatScroll.IsNearBottom(ShoutboxList))
            {
                _unreadShoutMessages = 0;
                NewShoutMessagesButton.Visibility = Visibility.Collapsed;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { DiagnosticLog.Write("chat", "General Chat forward page failed: " + ex.Message); }
        finally
        {
            GeneralHistorySpinner.Visibility = Visibility.Collapsed;
            _loadingNewerGeneralHistory = false;
            // Scheduled at background priority after layout. It re-checks the position because the
            // reader may have scrolled away, and the flag is already cleared so the guard lets it
            // run.
            if (continueAtBottom)
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (ChatScroll.IsNearBottom(ShoutboxList)) _ = LoadNewerGeneralMessagesAsync();
                }));
        }
    }

    /// <summary>
    /// An async void handler. Any exception from the send surfaces on the dispatcher.
    /// </summary>
    private async void SendShout_Click(object sender, RoutedEventArgs e) => await SendShoutAsync();

    private async void ShoutText_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape is consumed only while suggestions are open; otherwise it reaches the box as
        // usual.
        if (e.Key == Key.Escape && ShoutCommandPopup.IsOpen)
        {
            // Escape closes the command suggestions.
            ShoutCommandPopup.IsOpen = false;
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Tab && ShoutCommandPopup.IsOpen)
        {
            // Tab always completes to "/invite", whatever was suggested, and does not send.
            ShoutText.Text = "/invite";
            ShoutText.CaretIndex = ShoutText.Text.Length;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Any Enter sends, with or without modifier keys, so the box never receives a newline.
            e.Handled = true;
            await SendShoutAsync();
        }
    }

    private void ShoutText_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The popup is open exactly when ChatCommands returns at least one suggestion for the
        // current text.
        ShoutCommandPopup.IsOpen = ChatCommands.Suggestions(ShoutText.Text).Count > 0;
        var hasText = !string.IsNullOrWhiteSpace(ShoutText.Text);
        // The send button and its 8-pixel gap appear only for non-whitespace text.
        SendShoutButton.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
        SendAfterGap.Width = hasText ? new GridLength(8) : new GridLength(0);
    }

    private async void InviteSuggestion_Click(object sender, RoutedEventArgs e)
    {
        // Clicking the suggestion fills the box and sends at once; SendShoutAsync then checks that
        // a room is open.
        ShoutText.Text = "/invite";
        ShoutText.CaretIndex = ShoutText.Text.Length;
        await SendShoutAsync();
    }

    private async Task SendShoutAsync()
    {
        // _sending serialises the text, voice and GIF paths, so a second send is ignored until the
        // first finishes.
        if (_sending || _api is null) return;
        var text = ShoutText.Text.Trim();
        var mediaPath = _pendingMediaPath;
        var upload = _pendingUpload;
        if (text.Length == 0 && mediaPath is null) return;
        // Invite mode needs the invite command and no attachment; with an attachment, the text is
        // sent as its caption.
        var invite = ChatCommands.IsInvite(text) && mediaPath is null;
        if (invite && (!_roomOpen || string.IsNullOrWhiteSpace(_activeRoomName)))
        {
            StatusText.Text = "Join or host a room before sending an invitation.";
            return;
        }
        // Input and attachment are cleared before the await, so the user can compose the next
        // message; the values live on in locals.
        _sending = true;
        ShoutText.Clear();
        ShoutCommandPopup.IsOpen = false;
        _pendingUpload = null;
        _pendingMediaPath = null;
        GeneralAttachment.Clear();
        // Images get a local file URI for an immediate preview. Audio gets none but passes an
        // empty string as the last argument where other sends pass null.
        var localImageUri = mediaPath is not null && !ChatAttachment.IsAudio(mediaPath)
            ? new Uri(Path.GetFullPath(mediaPath)).AbsoluteUri : null;
        // An invitation shows a composed sentence in the local row, while the server still
        // receives the raw text.
        var optimistic = OptimisticChat.Add(_state.Shoutbox, _settings,
            invite ? $"{_settings.Username} is inviting you to join {_activeRoomName}." : text, upload?.RequestId,
            localImageUri, mediaPath is not null && Path.GetExtension(mediaPath).Equals(".gif", StringComparison.OrdinalIgnoreCase),
            mediaPath is not null && ChatAttachment.IsAudio(mediaPath) ? "" : null);
        // Discarding the local row cancels the upload and deletes the temporary file.
        optimistic.DiscardSend = () => { upload?.Cancel(); ChatAttachment.DeleteTemporary(mediaPath); };
        ChatScroll.ScrollToBottom(ShoutboxList);
        try
        {
            // A prepared upload is committed with the text as its caption to "global". Otherwise
            // the text is posted with the request id supplied by OptimisticChat.
            await OptimisticChat.SendAsync(_state.Shoutbox, optimistic, async request =>
            {
                if (upload is not null)
                {
                    // If the upload prepared at selection failed, retry it before committing.
                    if (upload.Ready.IsFaulted || upload.Ready.IsCanceled) upload.Retry();
                    return await upload.CommitAsync(text, "global", "", _lifetime.Token);
                }
                var query = _api.PeerAuth();
                query["message"] = text;
                query["request_id"] = request;
                return await _api.PostAsync(invite ? "send_room_invite" : "send_shout", query, _lifetime.Token);
            }, () => { ChatAttachment.DeleteTemporary(mediaPath); PlayNotification(); });
            // A forced poll pulls the server's copy of the row right after the send.
            await PollAsync(force: true);
        }
        finally { _sending = false; }
    }

    private void AttachMedia_Click(object sender, RoutedEventArgs e)
    {
        // The first filter combines the image and audio lists that follow it.
        var dialog = new OpenFileDialog
        {
            Filter = "Images and audio|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.wav;*.mp3;*.m4a;*.aac;*.wma;*.flac;*.ogg;*.oga;*.opus;*.aif;*.aiff" +
                     "|Images|*.png;*.jpg;*.jpeg;*.gif;*.webp" +
                     "|Audio|*.wav;*.mp3;*.m4a;*.aac;*.wma;*.flac;*.ogg;*.oga;*.opus;*.aif;*.aiff",
            Multiselect = false,
            Title = "Choose an image or audio file",
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Validate throws for rejected files. That error and SetPendingMedia's busy error both
            // end in the warning dialog.
            ChatAttachment.Validate(dialog.FileName);
            SetPendingMedia(dialog.FileName);
        }
        catch (Exception ex) { AppDialog.Show(this, ex.Message, "Attach media", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    // Reuse an existing preparation for the same path.
    private void SetPendingMedia(string path)
    {
        // Changing the attachment mid-send is refused, so the send keeps the upload it took.
        if (_sending) throw new ApiException("Wait for the current message to finish sending.");
        // Choosing the same file again keeps the upload already in progress.
        if (_pendingMediaPath == path && _pendingUpload is not null) return;
        // The earlier upload is cancelled and its temporary file deleted before being replaced.
        _pendingUpload?.Cancel();
        ChatAttachment.DeleteTemporary(_pendingMediaPath);
        GeneralAttachment.ShowFile(path);
        _pendingMediaPath = path;
        // Uploading begins on selection, so a send only has to commit. This assumes _api is set.
        var upload = _pendingUpload = new PendingMediaUpload(_api!, path);
        GeneralAttachment.SetUploading(true);
        StatusText.Text = "Uploading " + Path.GetFileName(path) + "…";
        // Fire-and-forget; the observer reports the outcome on its own.
        _ = ObserveUploadAsync(upload);
        ShoutText.Focus();
    }

    private async Task ObserveUploadAsync(PendingMediaUpload upload)
    {
        // Each update first checks that this upload is still the pending one, so a replaced,
        // cleared or already sent upload never overwrites newer status.
        try { await upload.Ready; if (_pendingUpload == upload) StatusText.Text = "Attachment ready to send."; }
        catch (Exception error) { if (_pendingUpload == upload) { StatusText.Text = error.Message; GeneralAttachment.SetFailed(error.Message); } }
        finally { if (_pendingUpload == upload) GeneralAttachment.SetUploading(false); }
    }

    private void ClearPendingMedia()
    {
        // Cancels before deleting, so the upload is not still reading the temporary file.
        _pendingUpload?.Cancel();
        _pendingUpload = null;
        ChatAttachment.DeleteTemporary(_pendingMediaPath);
        _pendingMediaPath = null;
        GeneralAttachment.Clear();
    }

    private void Emoji_Click(object sender, RoutedEventArgs e) =>
        EmojiPicker.Show((FrameworkElement)sender, ShoutText, _settings);

    /// <summary>
    /// Voice recording is refused while another send runs or when it is disabled in settings.
    /// </summary>
    private void Voice_Click(object sender, RoutedEventArgs e)
    {
        if (_sending) return;
        if (!_settings.VoiceMessagesEnabled)
        {
            AppDialog.Show(this, "Enable voice recording in Settings → Voice.", "Voice messages",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The overlay is built once and reused, so its handlers are attached only once.
        if (_voiceOverlay is null)
        {
            _voiceOverlay = new VoiceRecorderOverlay(_settings);
            _voiceOverlay.Closed += (_, _) => GeneralVoiceOverlayHost.Visibility = Visibility.Collapsed;
            // An async event handler. A submission made while another send is running is dropped
            // by the _sending check.
            _voiceOverlay.RecordingSubmitted += async (_, wave) => await SubmitGeneralVoiceAsync(wave);
            GeneralVoiceOverlayHost.Children.Add(_voiceOverlay);
        }
        GeneralVoiceOverlayHost.Visibility = Visibility.Visible;
        _voiceOverlay.Open();
    }

    private async Task SubmitGeneralVoiceAsync(byte[] recording)
    {
        if (_sending || _api is null) return;

        _sending = true;
        // The local row shows placeholder text until the poll brings the server's row.
        var optimistic = OptimisticChat.Add(_state.Shoutbox, _settings, "Voice message", null, null, false, "");
        ChatScroll.ScrollToBottom(ShoutboxList);
        try
        {
            await OptimisticChat.SendAsync(_state.Shoutbox, optimistic,
                request => _api.UploadVoiceAsync(recording, "", _lifetime.Token, "global", request, ""));
            await PollAsync(force: true);
        }
        finally { _sending = false; }
    }

    /// <summary>
    /// Posts an invitation with no message text and a fresh 32-character hex request id, then
    /// disposes the response unread. Assumes _api is set.
    /// </summary>
    private async Task SendRoomInviteAsync()
    {
        var query = _api!.PeerAuth();
        query["request_id"] = Guid.NewGuid().ToString("N");
        using var document = await _api.PostAsync("send_room_invite", query, _lifetime.Token);
        StatusText.Text = $"Invitation to {_activeRoomName} sent to General Chat.";
    }

    private async void PickGif_Click(object sender, RoutedEventArgs e)
    {
        if (_api is null || _sending) return;
        var picker = new GifPickerWindow(_api) { Owner = this };
        // Returns when the picker is cancelled or closes without a selection.
        if (picker.ShowDialog() != true || picker.SelectedGif is not { } gif) return;

        _sending = true;
        // The GIF URL doubles as the preview image of the local row, flagged as a GIF.
        var optimistic = OptimisticChat.Add(_state.Shoutbox, _settings, "", null,
            gif.MediaUrl, true, null);
        ChatScroll.ScrollToBottom(ShoutboxList);
        try
        {
            // global routes the GIF to General Chat, and success plays the notification.
            await OptimisticChat.SendAsync(_state.Shoutbox, optimistic,
                nonce => _api.SendGifAsync(gif, global: true, _lifetime.Token, nonce),
                PlayNotification);
            await PollAsync(force: true);
        }
        finally { _sending = false; }
    }
}

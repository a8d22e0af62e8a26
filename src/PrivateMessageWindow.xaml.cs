/*
 * Runs a WPF window for a direct-message conversation with one player. After it loads, it polls
 * the server once a second for messages newer than the highest id seen, merges them in id order
 * into an observable list bound to the message list, and can page back through older history on
 * request. Text, invite commands, attached images or audio, GIFs and voice recordings are each
 * sent through OptimisticChat, which first adds a placeholder item and then runs the network call.
 * A shared _sending flag stops a new send while one is in flight. Closing the window cancels the
 * lifetime token, which ends polling and pending calls, then disposes the API client.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;

namespace FenvaTra;

public partial class PrivateMessageWindow : Window
{
    private readonly LauncherSettings _settings;
    private readonly ApiClient _api;
    private readonly string _targetId;
    private readonly ObservableCollection<ChatItem> _messages = new();
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// One permit only; LoadAsync takes it with a zero timeout, so a load that overlaps another is
    /// skipped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _pollGate = new(1, 1);
    /// <summary>
    /// Ids already merged into _messages, so messages returned again by overlapping requests are
    /// dropped.
    /// </summary>
    private readonly HashSet<long> _messageIds = new();
    private TextBox Composer => DirectChatComposer.Input;
    private PendingAttachmentView DirectAttachment => DirectChatComposer.Attachment;
    private long _lastId;
    /// <summary>
    /// Starts at long.MaxValue to mean nothing is loaded yet, so no before_id is sent until at
    /// least one message has arrived.
    /// </summary>
    private long _firstId = long.MaxValue;
    private bool _hasMoreHistory;
    private bool _sending;
    private string? _pendingMedia;
    private PendingMediaUpload? _pendingUpload;
    private VoiceRecorderOverlay? _voiceOverlay;
    public double ChatFontSize => _settings.ChatFontSize;
    /// <summary>
    /// Timestamps use 78% of the chat font with a floor of 8, e.g. 14 gives 10.92 while 9 gives
    /// 7.02, which is raised to 8.
    /// </summary>
    public double ChatTimestampFontSize => Math.Max(8, ChatFontSize * .78);
    public PrivateMessageWindow(LauncherSettings settings, string targetId, string username, string avatarUrl)
    {
        // Registering the composer's inner controls puts them in this window's name scope, so they
        // can be found by these names.
        InitializeComponent(); WindowTheme.ApplyDarkCaption(this); RegisterName("Composer", Composer); RegisterName("DirectAttachment", DirectAttachment); ChatAttachment.EnablePaste(Composer, this, SetPendingMedia); _settings = settings; _targetId = targetId; _api = new(settings); WindowSizePersistence.Attach(this, settings, "PrivateMessage"); HeaderName.Text = string.IsNullOrWhiteSpace(username) ? "Player" : username;
        // Uses the live player entry from the main window when it has one, otherwise a placeholder
        // shown as offline.
        HeaderPlayer.DataContext = (App.Current.MainWindow as MainWindow)?.FindPlayer(targetId) ?? new PlayerItem { ClientId = targetId, Username = HeaderName.Text, AvatarUrl = avatarUrl, ShowAvatar = true, Online = false };
        // During a send the pending fields have already been handed to SendAsync, so a removal
        // then is ignored.
        DirectAttachment.Removed += (_, _) => { if (!_sending) ClearPendingMedia(); };
        DirectAttachment.RetryRequested += (_, _) =>
        {
            if (_pendingUpload is null || _sending) return;
            // A finished upload means the send itself failed, so retry resends; otherwise the
            // upload is restarted and watched again.
            if (_pendingUpload.Ready.IsCompletedSuccessfully) _ = SendAsync();
            else
            {
                _pendingUpload.Retry();
                DirectAttachment.SetUploading(true);
                _ = ObserveUploadAsync(_pendingUpload);
            }
        };
        Title = $"{HeaderName.Text} — Private Message"; MessageList.ItemsSource = _messages;
        Loaded += (_, _) => _ = PollLoopAsync(_lifetime.Token);
        // The token is cancelled before the API client is disposed, so polling and sends stop
        // before the client goes away.
        Closed += (_, _) => { _voiceOverlay?.Dispose(); OptimisticChat.DiscardPending(_messages); _pendingUpload?.Cancel(); ChatAttachment.DeleteTemporary(_pendingMedia); _lifetime.Cancel(); _api.Dispose(); };
    }
    private async Task PollLoopAsync(CancellationToken token)
    {
        // The first load sends neither after_id nor before_id, so it fetches the latest page of up
        // to 50.
        await LoadAsync(true, token);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (!token.IsCancellationRequested)
        {
            // WaitForNextTickAsync returns false once the timer is disposed; any other failure is
            // reported and polling continues on the next tick.
            try { if (!await timer.WaitForNextTickAsync(token)) return; await LoadAsync(false, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception error) { CrashReporter.Write("Private message poll", error); StatusText.Text = "Connection interrupted; retrying…"; }
        }
    }
    private async Task LoadAsync(bool initial, CancellationToken token, bool older = false)
    {
        if (!await _pollGate.WaitAsync(0, token)) return;
        try
        {
            // Read before any items are merged, since new items change whether the list sits at
            // the bottom.
            var nearBottom = ChatScroll.IsNearBottom(MessageList);
            var query = _api.PeerAuth(); query["target_client_id"] = _targetId; query["limit"] = "50";
            // Older loads ask for messages before the lowest id; later polls ask for those after
            // the highest id, e.g. with _lastId 120 the query carries after_id=120.
            if (older && _firstId < long.MaxValue) query["before_id"] = _firstId.ToString();
            else if (!initial && _lastId > 0) query["after_id"] = _lastId.ToString();
            using var json = await _api.GetAsync("social_get_dm_history", query, token);
            var received = new List<ChatItem>();
            foreach (var item in json.RootElement.GetProperty("messages").EnumerateArray())
            {
                var id = Long(item, "id"); if (!_messageIds.Add(id)) continue;
                var own = Text(item, "sender_id") == _settings.ClientId;
                // Audio media goes to VoiceUrl and other media to MediaUrl; an empty media_url
                // becomes null for both.
                var voice = Text(item, "media_type", "").Equals("audio", StringComparison.OrdinalIgnoreCase);
                var media = Text(item, "media_url"); var mediaUrl = media.Length > 0 ? media : null;
                received.Add(new ChatItem { Id = id, ClientNonce = Text(item, "request_id"), SenderId = Text(item, "sender_id"), Role = Text(item, "role"), Username = Text(item, "username", own ? _settings.Username : HeaderName.Text), Message = Text(item, "message"), MediaUrl = voice ? null : mediaUrl, VoiceUrl = voice ? mediaUrl : null, AvatarUrl = Text(item, "avatar_url"),
                    StreamUrl = Text(item, "stream_url"), InviteRoom = Text(item, "type") == "room_invite" ? Text(item, "invite_room") : "", InviteRoomId = Text(item, "invite_room_id"), InviteNoticeId = Text(item, "invite_notice_id"), InviterClientId = Text(item, "inviter_client_id"), InvitePrefix = Text(item, "invite_prefix"), InviteSuffix = Text(item, "invite_suffix"), Timestamp = DateTimeOffset.FromUnixTimeSeconds(Long(item, "timestamp")), IsOwnMessage = own,
                    UsernameBrush = Text(item, "role").Equals("Moderator", StringComparison.OrdinalIgnoreCase) ? PilotPortraits.ModeratorBrush : PilotPortraits.PrimaryTextBrush, MessageBrush = _settings.NormalBrush, TimeFormat = _settings.TimeFormat });
            }
            // Items are merged in ascending id. Each is appended when it is newer than the last
            // item; otherwise the scan finds the first item with a larger id. With ids 10, 11, 12
            // and an older page of 3 and 4, 3 goes to index 0 and 4 to index 1.
            foreach (var chatItem in received.OrderBy(message => message.Id))
            {
                var at = _messages.Count;
                if (at > 0 && _messages[^1].Id > chatItem.Id) { at = 0; while (at < _messages.Count && _messages[at].Id < chatItem.Id) at++; }
                OptimisticChat.Merge(_messages, chatItem, at);
                _firstId = Math.Min(_firstId, chatItem.Id); _lastId = Math.Max(_lastId, chatItem.Id);
            }
            if (initial || older)
            {
                // Only initial and older loads update has_more, since incremental polls say
                // nothing about earlier history.
                _hasMoreHistory = json.RootElement.TryGetProperty("has_more", out var more) && more.ValueKind == JsonValueKind.True;
                LoadOlderButton.Visibility = _hasMoreHistory ? Visibility.Visible : Visibility.Collapsed;
            }
            // Scrolls only if the user was already near the bottom; Background priority lets the
            // list lay out the new items first.
            if (!older && received.Count > 0 && nearBottom) await Dispatcher.InvokeAsync(() => MessageList.ScrollIntoView(_messages[^1]), System.Windows.Threading.DispatcherPriority.Background);
            MessageLoadingSpinner.Visibility = Visibility.Collapsed;
            StatusText.Text = _pendingMedia is null ? "" : $"Attached: {Path.GetFileName(_pendingMedia)}";
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { StatusText.Text = error.Message; }
        finally { _pollGate.Release(); }
    }
    private async void LoadOlder_Click(object sender, RoutedEventArgs e) => await LoadAsync(false, _lifetime.Token, true);
    private async void Send_Click(object sender, RoutedEventArgs e) => await SendAsync();
    private async void Composer_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) DirectCommandPopup.IsOpen = false;
        // Tab accepts the invite suggestion while the command popup is open.
        if (e.Key == Key.Tab && DirectCommandPopup.IsOpen) { Composer.Text = "/invite"; Composer.CaretIndex = Composer.Text.Length; e.Handled = true; return; }
        // Only a bare Enter sends; Enter with modifiers is left to the text box.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None) { e.Handled = true; await SendAsync(); }
    }
    private void Composer_TextChanged(object sender, TextChangedEventArgs e) => DirectCommandPopup.IsOpen = Composer.IsKeyboardFocusWithin && ChatCommands.Suggestions(Composer.Text).Count != 0;
    private async void InviteSuggestion_Click(object sender, RoutedEventArgs e)
    {
        Composer.Text = "/invite";
        await SendAsync();
    }
    private void ChatInvite_Click(object sender, RoomInviteRequestedEventArgs e) { if (App.Current.MainWindow is MainWindow main) main.HandleChatInvite(e); }
    /// <summary>
    /// Sends whatever is in the composer and pending attachment as one message.
    /// </summary>
    private async Task SendAsync()
    {
        // The composer and attachment state are captured and cleared before any await, so the user
        // can type or attach again while this message is sent.
        if (_sending) return;
        var text = Composer.Text.Trim();
        var path = _pendingMedia;
        var upload = _pendingUpload;
        if (text.Length == 0 && path is null) return;
        _sending = true;
        Composer.Clear();
        DirectCommandPopup.IsOpen = false;
        _pendingUpload = null;
        _pendingMedia = null;
        DirectAttachment.Clear();
        var voice = path is not null && ChatAttachment.IsAudio(path);
        var gif = path is not null && Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase);
        // Images get a local file URI for an immediate preview; voice files get none and pass an
        // empty string as the voice marker.
        var localMedia = !voice && path is not null ? new Uri(Path.GetFullPath(path)).AbsoluteUri : null;
        var pending = OptimisticChat.Add(_messages, _settings, text, upload?.RequestId, localMedia, gif, voice ? "" : null);
        // Runs when the pending message is discarded: cancels the upload and deletes any temporary
        // file.
        pending.DiscardSend = () => { upload?.Cancel(); ChatAttachment.DeleteTemporary(path); };
        ChatScroll.ScrollToBottom(MessageList);
        try
        {
            // The nonce is sent as request_id, the same field the load reads back into
            // ClientNonce.
            await OptimisticChat.SendAsync(_messages, pending, async nonce =>
            {
                if (upload is not null)
                {
                    // A failed or cancelled upload is restarted before the commit awaits it.
                    if (upload.Ready.IsFaulted || upload.Ready.IsCanceled) upload.Retry();
                    return await upload.CommitAsync(text, "direct", _targetId, _lifetime.Token);
                }
                if (ChatCommands.IsInvite(text))
                {
                    var values = _api.PeerAuth();
                    values["target_client_id"] = _targetId;
                    values["request_id"] = nonce;
                    return await _api.PostAsync("send_room_invite", values, _lifetime.Token);
                }
                return await _api.SendDirectMessageAsync(_targetId, text, null, null, _lifetime.Token, nonce);
            }, () => ChatAttachment.DeleteTemporary(path));
            // Reloads after sending to fetch the server's copy of the message.
            await LoadAsync(false, _lifetime.Token);
        }
        finally { _sending = false; }
    }
    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Images and audio|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.wav;*.mp3;*.m4a;*.aac;*.wma;*.flac;*.ogg;*.oga;*.opus;*.aif;*.aiff|Images|*.png;*.jpg;*.jpeg;*.gif;*.webp|Audio|*.wav;*.mp3;*.m4a;*.aac;*.wma;*.flac;*.ogg;*.oga;*.opus;*.aif;*.aiff", Multiselect = false, Title = "Choose an image or audio file" };
        if (dialog.ShowDialog(this) != true) return;
        try { ChatAttachment.Validate(dialog.FileName); SetPendingMedia(dialog.FileName); }
        catch (Exception error) { AppDialog.Show(this, error.Message, "Attach media", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Throws while a send is in progress; Attach_Click shows that message. Choosing the same file
    /// while its upload exists does nothing, and a different file cancels the old upload and
    /// deletes its temporary file first.
    /// </summary>
    private void SetPendingMedia(string path)
    {
        if (_sending) throw new ApiException("Wait for the current message to finish sending.");
        if (_pendingMedia == path && _pendingUpload is not null) return;
        _pendingUpload?.Cancel();
        ChatAttachment.DeleteTemporary(_pendingMedia);
        DirectAttachment.ShowFile(path);
        _pendingMedia = path;
        // Upload starts at once so the file is usually ready by the time the user sends.
        var upload = _pendingUpload = new PendingMediaUpload(_api, path);
        DirectAttachment.SetUploading(true);
        StatusText.Text = "Uploading " + Path.GetFileName(path) + "…";
        _ = ObserveUploadAsync(upload);
        Composer.Focus();
    }
    /// <summary>
    /// The ReferenceEquals checks stop an upload that has since been replaced or sent from changing
    /// the attachment view or status.
    /// </summary>
    private async Task ObserveUploadAsync(PendingMediaUpload upload)
    {
        try { await upload.Ready; if (ReferenceEquals(_pendingUpload, upload)) StatusText.Text = "Attachment ready to send."; }
        catch (Exception error) { if (ReferenceEquals(_pendingUpload, upload)) { StatusText.Text = error.Message; DirectAttachment.SetFailed(error.Message); } }
        finally { if (ReferenceEquals(_pendingUpload, upload)) DirectAttachment.SetUploading(false); }
    }
    private void ClearPendingMedia()
    {
        _pendingUpload?.Cancel(); _pendingUpload = null;
        ChatAttachment.DeleteTemporary(_pendingMedia); _pendingMedia = null;
        DirectAttachment.Clear();
    }
    private void Emoji_Click(object sender, RoutedEventArgs e) => EmojiPicker.Show((FrameworkElement)sender, Composer, _settings);
    /// <summary>
    /// GIFs are sent by the picker's media URL, so no upload or attachment is involved.
    /// </summary>
    private async void Gif_Click(object sender, RoutedEventArgs e)
    {
        if (_sending) return;
        var picker = new GifPickerWindow(_api) { Owner = this };
        if (picker.ShowDialog() != true || picker.SelectedGif is not { } gif) return;
        _sending = true;
        var pending = OptimisticChat.Add(_messages, _settings, "", null, gif.MediaUrl, true);
        ChatScroll.ScrollToBottom(MessageList);
        try
        {
            await OptimisticChat.SendAsync(_messages, pending,
                nonce => _api.SendDirectGifAsync(_targetId, gif, _lifetime.Token, nonce));
            await LoadAsync(false, _lifetime.Token);
        }
        finally { _sending = false; }
    }
    /// <summary>
    /// Only string values count; a missing, null or non-string property gives the fallback.
    /// </summary>
    private static string Text(JsonElement value, string name, string fallback = "") => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() ?? fallback : fallback;
    private void Voice_Click(object sender, RoutedEventArgs e)
    {
        if (_sending) return;
        if (!_settings.VoiceMessagesEnabled) { AppDialog.Show(this, "Enable voice recording in Settings → Voice.", "Voice messages", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // The overlay is created once and reused on later clicks.
        if (_voiceOverlay is null)
        {
            _voiceOverlay = new(_settings); _voiceOverlay.Closed += (_, _) => DirectVoiceOverlayHost.Visibility = Visibility.Collapsed;
            _voiceOverlay.RecordingSubmitted += async (_, wave) => await SubmitVoiceAsync(wave);
            DirectVoiceOverlayHost.Children.Add(_voiceOverlay);
        }
        DirectVoiceOverlayHost.Visibility = Visibility.Visible;
        _voiceOverlay.Open();
    }
    /// <summary>
    /// Sends a recorded voice clip, with a text placeholder shown until the upload finishes.
    /// </summary>
    private async Task SubmitVoiceAsync(byte[] recording)
    {
        if (_sending) return;
        _sending = true;
        var pending = OptimisticChat.Add(_messages, _settings, "Voice message", null, null, false, "");
        ChatScroll.ScrollToBottom(MessageList);
        try
        {
            await OptimisticChat.SendAsync(_messages, pending,
                nonce => _api.UploadVoiceAsync(recording, "", _lifetime.Token, "direct", nonce, _targetId));
            await LoadAsync(false, _lifetime.Token);
        }
        finally { _sending = false; }
    }
    /// <summary>
    /// Returns 0 when the property is missing or is not a 64-bit integer.
    /// </summary>
    private static long Long(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.TryGetInt64(out var result) ? result : 0;
}

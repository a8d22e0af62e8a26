/*
 * Manages optimistic chat sends. A message appears in the list at once with a temporary negative
 * id and a client nonce, is sent, and is later reconciled with the server's copy. Add creates the
 * pending row. SendAsync sends through a caller-supplied delegate and records success or failure
 * along with a retry callback. Merge folds a server-delivered message into the matching row by
 * nonce or id so it is not listed twice. ClearSent, TrimSent and DiscardPending prune or release
 * rows by send state. The id counter is static, so it is shared by every list.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

namespace FenvaTra;

internal static class OptimisticChat
{
    /// <summary>
    /// Decremented atomically, giving -1, -2 and so on, so local ids stay below the positive ids
    /// that Merge and SendAsync accept from the server.
    /// </summary>
    private static long _localId;
    public static ChatItem Add(ObservableCollection<ChatItem> messages, LauncherSettings settings, string text, string? nonce = null,
        string? mediaUrl = null, bool gif = false, string? voiceUrl = null)
    {
        // When no nonce is passed, a GUID in "N" format (32 hex digits, no hyphens) is used. The
        // server echoes this nonce, which is how Merge pairs the canonical message with this row.
        var item = new ChatItem { Id = Interlocked.Decrement(ref _localId), ClientNonce = nonce ?? Guid.NewGuid().ToString("N"), SenderId = settings.ClientId, Username = settings.Username, AvatarUrl = settings.ProfilePictureUrl, Message = text, MediaUrl = mediaUrl, VoiceUrl = voiceUrl, IsGif = gif, Timestamp = DateTimeOffset.UtcNow, IsOwnMessage = true, IsLocalSend = true, SendState = ChatSendState.Pending, UsernameBrush = PilotPortraits.PrimaryTextBrush, MessageBrush = PilotPortraits.PrimaryTextBrush, TimeFormat = settings.TimeFormat };
        messages.Add(item); return item;
    }

    public static ChatItem Merge(ObservableCollection<ChatItem> messages, ChatItem canonical, int? insertAt = null)
    {
        // Nonce matching only considers own messages from the same sender id. An empty canonical
        // nonce skips this search entirely.
        var optimistic = canonical.ClientNonce.Length > 0 ? messages.FirstOrDefault(item => item.IsOwnMessage && item.SenderId.Equals(canonical.SenderId, StringComparison.OrdinalIgnoreCase) && item.ClientNonce.Equals(canonical.ClientNonce, StringComparison.OrdinalIgnoreCase)) : null;
        // Only a positive canonical id can match, so local rows with negative ids are never found
        // by this search.
        var existing = messages.FirstOrDefault(item => item.Id == canonical.Id && canonical.Id > 0);
        var target = optimistic ?? existing;
        if (target is not null)
        {
            // When the nonce match and the id match are different rows, the id duplicate is
            // removed and the optimistic row is updated, leaving a single copy.
            if (existing is not null && !ReferenceEquals(target, existing)) messages.Remove(existing);
            target.Accept(canonical);
            return target;
        }
        // With no match the canonical item itself is stored, at insertAt when given (for example 0
        // to put older history above), otherwise at the end.
        if (insertAt is { } position) messages.Insert(position, canonical); else messages.Add(canonical);
        return canonical;
    }

    public static async Task<bool> SendAsync(ObservableCollection<ChatItem> messages, ChatItem item, Func<string, Task<JsonDocument>> send, Action? accepted = null)
    {
        // Local sends created more than 23 hours ago by the Environment.TickCount64 clock are
        // failed without contacting the server, and no retry callback is installed.
        if (item.IsLocalSend && Environment.TickCount64 - item.SendCreatedTick > TimeSpan.FromHours(23).TotalMilliseconds)
        {
            item.FailureReason = "Automatic retry expired to avoid duplicates. Check history before sending again.";
            item.SendState = ChatSendState.Failed;
            return false;
        }
        // ??= keeps the first callback across retries, so a retry passing null does not erase it.
        item.SendAccepted ??= accepted;
        // Retrying reuses the same item and therefore the same ClientNonce. The closure does
        // nothing unless the row is currently Failed.
        item.RetrySend = async () => { if (item.SendState == ChatSendState.Failed) await SendAsync(messages, item, send, accepted); };
        item.SendState = ChatSendState.Pending;
        try
        {
            using var response = await send(item.ClientNonce);
            var root = response.RootElement;
            // A missing, non-numeric or non-positive message_id becomes 0 and is thrown into the
            // catch below, so the row ends Failed with a retry available.
            var id = root.TryGetProperty("message_id", out var idValue) && idValue.TryGetInt64(out var parsed) ? parsed : 0L;
            if (id <= 0) throw new ApiException("The server did not acknowledge this message. Retry is safe.");
            // If a row with the acknowledged id already reached the list through another path, its
            // data is copied into this row and that duplicate is removed.
            var canonical = messages.FirstOrDefault(row => row.Id == id && !ReferenceEquals(row, item));
            if (canonical is not null)
            {
                item.Accept(canonical); messages.Remove(canonical);
            }
            else
            {
                item.Id = id;
                if (root.TryGetProperty("timestamp", out var ts) && ts.TryGetInt64(out var value)) item.Timestamp = DateTimeOffset.FromUnixTimeSeconds(value);
                if (root.TryGetProperty("media_url", out var media) && media.ValueKind == JsonValueKind.String)
                {
                    // The returned URL replaces the voice URL when the message has one, otherwise
                    // the media URL.
                    if (item.VoiceUrl is not null) item.VoiceUrl = media.GetString(); else item.MediaUrl = media.GetString();
                }
                item.SendState = ChatSendState.Sent;
            }
            item.CompleteSend(); return true;
        }
        catch (Exception ex) { if (item.SendState == ChatSendState.Sent) { item.CompleteSend(); return true; } item.FailureReason = ex is OperationCanceledException ? "Sending was interrupted. Retry when connected." : ex.Message; item.SendState = ChatSendState.Failed; return false; }
    }

    public static void ClearSent(ObservableCollection<ChatItem> messages)
    {
        foreach (var message in messages.Where(row => row.SendState == ChatSendState.Sent).ToArray()) messages.Remove(message);
    }

    public static IReadOnlyList<ChatItem> TrimSent(ObservableCollection<ChatItem> messages, int limit, bool fromEnd = false)
    {
        // For example, 12 sent rows with a limit of 10 gives 2 removable. Rows that are not sent
        // never count and are never removed.
        var removable = Math.Max(0, messages.Count(row => row.SendState == ChatSendState.Sent) - limit);
        // Without fromEnd the earliest rows in list order go first; with fromEnd the last ones go
        // first. The removed rows are returned to the caller.
        var removed = (fromEnd ? messages.Reverse() : messages.AsEnumerable()).Where(row => row.SendState == ChatSendState.Sent).Take(removable).ToArray();
        foreach (var message in removed) messages.Remove(message);
        return removed;
    }

    public static void DiscardPending(ObservableCollection<ChatItem> messages)
    {
        // Pending and failed rows stay in the list, but their discard callback runs and every
        // callback is cleared, so a later retry click does nothing.
        foreach (var item in messages.Where(row => row.SendState != ChatSendState.Sent))
        {
            item.DiscardSend?.Invoke(); item.RetrySend = null; item.DiscardSend = null; item.SendAccepted = null;
        }
    }
}

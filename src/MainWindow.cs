/*
 * Adds two features to the main window: paging older General Chat messages into the shoutbox, and
 * handling player context-menu actions. The history loader snapshots the chat revision and window
 * generation before each await and drops the result if either has changed. It merges only unseen
 * ids, trims the shoutbox window and then restores the scroll position. The menu handler reads the
 * clicked item's Tag as the action name. Most actions become one social POST, some after a
 * confirmation or text prompt.
 */
using NAudio.Wave;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Text.Json;

namespace FenvaTra;

public partial class MainWindow
{
    async Task LoadOlderGeneralHistoryAsync() {
        // The flag stops overlapping loads. A non-positive oldest id means there is no page to
        // load before, and a cancelled lifetime stops any new requests.
        if(_loadingGeneralHistory || !_hasMoreGeneralHistory || _oldestMessageId<=0 || _api==null || _lifetime.IsCancellationRequested)return;
        _loadingGeneralHistory=true; GeneralHistorySpinner.Visibility=Visibility.Visible;
        try {
            // These values are snapshotted so a response that arrives after the chat was reset or
            // revised can be thrown away.
            long revision=_generalChatRevision; long generation=_generalChatWindowGeneration;
            var query=_api.PeerAuth(); query["before_id"]=_oldestMessageId.ToString(); query["limit"]="50";
            using JsonDocument doc=await _api.GetAsync("get_shoutbox", query, _lifetime.Token);
            JsonElement root=doc.RootElement;
            // The server's own message_revision must also match. A missing value reads as 0.
            if(generation!=_generalChatWindowGeneration || revision!=_generalChatRevision || Number64(root,"message_revision",0)!=revision)return;
            ScrollViewer? scroller=ChatScroll.Find<ScrollViewer>(ShoutboxList);
            await ChatScroll.WaitForInputIdleAsync(scroller, TimeSpan.FromMilliseconds(180), _lifetime.Token);
            // After waiting up to 180 ms for input to go idle, the load is dropped if the user has
            // scrolled more than 200 px away from the top.
            if(generation!=_generalChatWindowGeneration || revision!=_generalChatRevision || scroller?.VerticalOffset>200)return;
            // Extent, offset and anchor are captured before the list changes, so the position can
            // be restored after the prepend.
            double extentBefore=scroller?.ExtentHeight ?? 0; double offsetBefore=scroller?.VerticalOffset ?? 0;
            var anchor=ChatScroll.CaptureAnchor(ShoutboxList); var stopwatch=Stopwatch.StartNew();
            var page=new List<ChatItem>();
            if(root.TryGetProperty("messages", out JsonElement messages))
                foreach(JsonElement message in messages.EnumerateArray())
                    if(_messageIds.Add(Number64(message,"id",0)))page.Add(CreateGeneralChatItem(message, null));
            // Each message goes in at position 0, walking the page from last to first.
            for(int i=page.Count-1;i>=0;i--)OptimisticChat.Merge(_state.Shoutbox, page[i], 0);
            // An empty page ends pagination, so scrolling at the top cannot request the same page
            // forever.
            if(page.Count==0) { _hasMoreGeneralHistory=false; DiagnosticLog.Write("chat","History page returned no unseen messages; stopping pagination to avoid a repeated top-load loop."); return; }
            // Trimmed rows leave the id set so they can be loaded again, and trimming means newer
            // messages are no longer shown.
            foreach(ChatItem trimmed in OptimisticChat.TrimSent(_state.Shoutbox, GeneralMessageWindowLimit, true)) { _messageIds.Remove(trimmed.Id); _hasNewerGeneralHistory=true; }
            // With 3 unread messages the button reads "+3 New Messages".
            if(_hasNewerGeneralHistory) { NewShoutMessagesButton.Content=_unreadShoutMessages>0 ? $"+{_unreadShoutMessages} New Messages" : "Back to latest"; NewShoutMessagesButton.Visibility=Visibility.Visible; }
            // Only server-confirmed rows count (positive id, not a local send). If there are none,
            // the previous value is kept.
            _newestLoadedMessageId=_state.Shoutbox.Where(row=>row.Id>0 && !row.IsLocalSend).Select(row=>row.Id).DefaultIfEmpty(_newestLoadedMessageId).Max();
            if(root.TryGetProperty("oldest_id", out JsonElement oldest) && oldest.TryGetInt64(out long oldestId))_oldestMessageId=oldestId;
            // Only a JSON literal true keeps paging on. A missing or other value stops it.
            _hasMoreGeneralHistory=root.TryGetProperty("has_more", out JsonElement more) && more.ValueKind==JsonValueKind.True;
            double delta=ChatScroll.RestoreAfterPrepend(ShoutboxList, scroller, extentBefore, offsetBefore, anchor);
            DiagnosticLog.Debug("chat", $"History prepend: {page.Count} messages, extent delta={delta:F1}, UI insert/layout/anchor={stopwatch.ElapsedMilliseconds} ms.");
        }
        catch(OperationCanceledException) { }
        catch(Exception ex) { DiagnosticLog.Write("chat", "General Chat history page failed: "+ex.Message); }
        finally { GeneralHistorySpinner.Visibility=Visibility.Collapsed; _loadingGeneralHistory=false; }
    }

    /// <summary>
    /// As an async void handler it must catch its own errors; only the profile branch does.
    /// </summary>
    async void PlayerMenuItem_Click(object sender, RoutedEventArgs e) {
        PlayerItem? player=ContextPlayer(sender); if(player==null)return;
        string? action=(sender as MenuItem)?.Tag?.ToString();
        if(action=="profile") {
            try {
                var query=_api.PeerAuth(); query["target_client_id"]=player.ClientId;
                using JsonDocument doc=await _api.GetAsync("social_get_profile", query, _lifetime.Token);
                // A missing "profile" property throws and is shown by SetError.
                new UserProfileWindow(_settings, player, doc.RootElement.GetProperty("profile")) { Owner = this }.Show();
            }
            catch(Exception ex) { SetError(ex.Message); }
            return;
        }
        // Every action except profile is ignored for the user's own entry.
        if(player.ClientId==_settings.ClientId)return;
        if(action=="message") PrivateMessageWindows.Open(_settings, player.ClientId, player.EffectiveName, player.AvatarUrl, true);
        else if(action=="friend") await SocialPostAsync("social_send_friend_request", new Dictionary<string,string>{["target"]=player.ClientId}, "Friend request sent.");
        else if(action=="remove_friend") {
            if(AppDialog.Show(this, "Remove "+player.EffectiveName+" from your friends?", "Friends", MessageBoxButton.YesNo, MessageBoxImage.Question)==MessageBoxResult.Yes)
                await SocialPostAsync("social_remove_friend", new Dictionary<string,string>{["target_client_id"]=player.ClientId}, "Friend removed.");
        }
        else if(action=="invite") {
            // Invites need an open room that this client hosts.
            if(!_roomOpen || !_roomHost) { StatusText.Text="Host a room before inviting a player."; return; }
            await SocialPostAsync("social_send_invite", new Dictionary<string,string>{["target_client_id"]=player.ClientId}, "Invitation to "+_activeRoomName+" sent.");
        }
        else if(action=="join") {
            // "Lobby" marks a player who is not in any room.
            if(player.Room=="Lobby") { StatusText.Text="That player is not in a room."; return; }
            await JoinRoomAsync(player.Room, false, "");
        }
        else if(action=="nickname") {
            var dialog=new TextPromptDialog("Local Nickname", "Nickname for "+player.Username+" (clear to reset):", player.DisplayName, false) { Owner=this };
            if(dialog.ShowDialog()!=true)return;
            // An empty value removes the nickname, and any other value replaces it.
            if(dialog.Value.Length==0)_settings.LocalNicknames.Remove(player.ClientId); else _settings.LocalNicknames[player.ClientId]=dialog.Value;
            // Settings are saved first, then a forced poll.
            _settings.Save(); await PollAsync(true);
        }
        else if(action=="block") {
            if(AppDialog.Show(this, "Block "+player.EffectiveName+"? Messages and social requests will be hidden both ways.", "Block Player", MessageBoxButton.YesNo, MessageBoxImage.Warning)==MessageBoxResult.Yes)
                await SocialPostAsync("social_block", new Dictionary<string,string>{["target_client_id"]=player.ClientId}, "Player blocked.");
        }
        else if(action=="report") {
            var dialog=new TextPromptDialog("Report Player", "Describe the problem. This report is sent to the service administrator:", "", true) { Owner=this };
            // Cancelling the dialog sends nothing.
            if(dialog.ShowDialog()!=true)return;
            await SocialPostAsync("social_report", new Dictionary<string,string>{["target_client_id"]=player.ClientId, ["reason"]=dialog.Value}, "Report sent.");
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FormsOpenFileDialog = System.Windows.Forms.OpenFileDialog;
using FormsDialogResult = System.Windows.Forms.DialogResult;

namespace FenvaTra;

internal sealed class OnboardingWindow : Window
{
    private readonly LauncherSettings _settings;
    private readonly TextBox _username;
    private readonly TextBox _gamePath;
    public OnboardingWindow(LauncherSettings settings)
    {
        _settings = settings;
        Title = "Welcome to MechCommander Online"; Width = 560; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Application.Current.TryFindResource("WindowBrush") as Brush ?? Brushes.Black;
        Foreground = Application.Current.TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.White;
        FontFamily = Application.Current.TryFindResource("ComposerFont") as FontFamily ?? new FontFamily("Segoe UI");
        WindowTheme.ApplyDarkCaption(this);
        var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 22) };
        panel.Children.Add(new TextBlock { Text = "Set up your launcher", FontSize = 23, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Choose the name other players will see and locate MechCommander Gold. You can change both later in Settings.", Margin = new Thickness(0, 8, 0, 20), Foreground = Application.Current.TryFindResource("MutedBrush") as Brush, TextWrapping = TextWrapping.Wrap, LineHeight = 20 });
        panel.Children.Add(Label("Player name"));
        _username = new TextBox { Text = settings.Username == "Player" ? "" : settings.Username, MaxLength = 30, MinHeight = 38, VerticalContentAlignment = VerticalAlignment.Center }; PlaceholderService.SetText(_username, "Your player name"); panel.Children.Add(_username);
        panel.Children.Add(Label("MechCommander executable"));
        var row = new Grid { Margin = new Thickness(0, 0, 0, 22) }; row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _gamePath = new TextBox { Text = settings.GamePath, MinHeight = 38, VerticalContentAlignment = VerticalAlignment.Center }; PlaceholderService.SetText(_gamePath, "Browse to your CALTATRA.EXE or MC.EXE"); row.Children.Add(_gamePath);
        var browse = new Button { Content = "Browse…", Width = 92, Margin = new Thickness(8, 0, 0, 0) }; Grid.SetColumn(browse, 1); browse.Click += Browse_Click; row.Children.Add(browse); panel.Children.Add(row);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var skip = new Button { Content = "Do this later", Width = 110, IsCancel = true };
        var save = new Button { Content = "Save and continue", Width = 132, Margin = new Thickness(8, 0, 0, 0), IsDefault = true }; save.Click += Save_Click;
        buttons.Children.Add(skip); buttons.Children.Add(save); panel.Children.Add(buttons); Content = panel;
        Closed += (_, _) => { if (!_settings.OnboardingCompleted) { _settings.OnboardingCompleted = true; _settings.Save(); } };
    }
    private static TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 7) };
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "MechCommander|CALTATRA.EXE;MC.EXE|Applications|*.exe", Title = "Choose MechCommander Gold" };
        if (dialog.ShowDialog(this) == true) _gamePath.Text = dialog.FileName;
    }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var username = _username.Text.Trim();
        if (username.Length is < 1 or > 30 || username.Any(char.IsControl)) { AppDialog.Show(this, "Enter a player name between 1 and 30 characters.", Title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        var path = _gamePath.Text.Trim();
        if (path.Length > 0 && (!File.Exists(path) || !(Path.GetFileName(path).Equals("CALTATRA.EXE", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(path).Equals("MC.EXE", StringComparison.OrdinalIgnoreCase)))) { AppDialog.Show(this, "Choose CALTATRA.EXE or MC.EXE, or leave the path empty and set it later.", Title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        _settings.Username = username; _settings.GamePath = path; _settings.OnboardingCompleted = true; _settings.Save(); DialogResult = true;
    }
}

internal static class OptimisticChat
{
    private static long _localId;
    public static ChatItem Add(ObservableCollection<ChatItem> messages, LauncherSettings settings, string text, string? nonce = null,
        string? mediaUrl = null, bool gif = false, string? voiceUrl = null)
    {
        var item = new ChatItem { Id = Interlocked.Decrement(ref _localId), ClientNonce = nonce ?? Guid.NewGuid().ToString("N"), SenderId = settings.ClientId, Username = settings.Username, AvatarUrl = settings.ProfilePictureUrl, Message = text, MediaUrl = mediaUrl, VoiceUrl = voiceUrl, IsGif = gif, Timestamp = DateTimeOffset.UtcNow, IsOwnMessage = true, IsLocalSend = true, SendState = ChatSendState.Pending, UsernameBrush = PilotPortraits.PrimaryTextBrush, MessageBrush = PilotPortraits.PrimaryTextBrush, TimeFormat = settings.TimeFormat };
        messages.Add(item); return item;
    }

    public static ChatItem Merge(ObservableCollection<ChatItem> messages, ChatItem canonical, int? insertAt = null)
    {
        var optimistic = canonical.ClientNonce.Length > 0 ? messages.FirstOrDefault(item => item.IsOwnMessage && item.SenderId.Equals(canonical.SenderId, StringComparison.OrdinalIgnoreCase) && item.ClientNonce.Equals(canonical.ClientNonce, StringComparison.OrdinalIgnoreCase)) : null;
        var existing = messages.FirstOrDefault(item => item.Id == canonical.Id && canonical.Id > 0);
        var target = optimistic ?? existing;
        if (target is not null)
        {
            if (existing is not null && !ReferenceEquals(target, existing)) messages.Remove(existing);
            target.Accept(canonical);
            return target;
        }
        if (insertAt is { } position) messages.Insert(position, canonical); else messages.Add(canonical);
        return canonical;
    }

    public static async Task<bool> SendAsync(ObservableCollection<ChatItem> messages, ChatItem item, Func<string, Task<JsonDocument>> send, Action? accepted = null)
    {
        if (item.IsLocalSend && Environment.TickCount64 - item.SendCreatedTick > TimeSpan.FromHours(23).TotalMilliseconds)
        {
            item.FailureReason = "Automatic retry expired to avoid duplicates. Check history before sending again.";
            item.SendState = ChatSendState.Failed;
            return false;
        }
        item.SendAccepted ??= accepted;
        item.RetrySend = async () => { if (item.SendState == ChatSendState.Failed) await SendAsync(messages, item, send, accepted); };
        item.SendState = ChatSendState.Pending;
        try
        {
            using var response = await send(item.ClientNonce);
            var root = response.RootElement;
            var id = root.TryGetProperty("message_id", out var idValue) && idValue.TryGetInt64(out var parsed) ? parsed : 0L;
            if (id <= 0) throw new ApiException("The server did not acknowledge this message. Retry is safe.");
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
        var removable = Math.Max(0, messages.Count(row => row.SendState == ChatSendState.Sent) - limit);
        var removed = (fromEnd ? messages.Reverse() : messages.AsEnumerable()).Where(row => row.SendState == ChatSendState.Sent).Take(removable).ToArray();
        foreach (var message in removed) messages.Remove(message);
        return removed;
    }

    public static void DiscardPending(ObservableCollection<ChatItem> messages)
    {
        foreach (var item in messages.Where(row => row.SendState != ChatSendState.Sent))
        {
            item.DiscardSend?.Invoke(); item.RetrySend = null; item.DiscardSend = null; item.SendAccepted = null;
        }
    }
}

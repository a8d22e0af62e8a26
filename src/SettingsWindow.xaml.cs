/*
 * Lets the user view and edit a shared LauncherSettings object. The constructor fills the controls
 * from the settings, and the settings are only written back when OK or Apply is pressed. OK and
 * Apply run ApplyValues, which copies every control into the settings, saves them and updates the
 * Windows startup entry. They then call SyncProfileAsync, which posts the privacy policies to the
 * server only when they differ from the last synced signature, and finally raise SettingsApplied.
 * The relay list loads from the API when the window is shown, and the API client is disposed when
 * the window closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace FenvaTra
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The same instance the caller passed in; ApplyValues mutates it in place, so the caller
        /// sees the new values even before SettingsApplied fires.
        /// </summary>
        private readonly LauncherSettings _settings;
        private readonly ApiClient _api;
        public event EventHandler? SettingsApplied;
        /// <summary>
        /// Bound through DataContext = this; LoadRelaysAsync clears and refills it in place, and
        /// TestRelays_Click updates its items' results.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<RelayCandidate> Relays { get; } = new();
        /// <summary>
        /// Policy signature last known to match the server; it starts as the values at window open
        /// and is refreshed only after a successful profile post.
        /// </summary>
        private string _syncedPolicies = "";

        public SettingsWindow(LauncherSettings settings, string selectedTab)
        {
            InitializeComponent();
            WindowTheme.ApplyDarkCaption(this);
            _settings = settings;
            WindowSizePersistence.Attach(this, settings, "Settings");
            _api = new ApiClient(settings);
            // Captured before LoadValues or any edit, so the first SyncProfileAsync detects any
            // policy the user changed in this window.
            _syncedPolicies = PolicySignature();
            DataContext = this;
            LoadValues();
            // Picks the tab whose Tag equals selectedTab; an unknown or null tab name falls back
            // to the first tab.
            Tabs.SelectedItem = Tabs.Items.Cast<System.Windows.Controls.TabItem>().FirstOrDefault(t => Equals(t.Tag, selectedTab)) ?? Tabs.Items[0];
            // Relays are fetched after the window is shown so the network call does not delay
            // construction; LoadRelaysAsync handles its own failures.
            Loaded += async (_, _) => await LoadRelaysAsync();
            Closed += (_, _) => _api.Dispose();
        }

        /// <summary>
        /// Rebuilds the microphone list while trying to keep the current choice; when nothing is
        /// selected yet (first call from LoadValues), the saved VoiceInputDevice is used instead.
        /// </summary>
        private void RefreshVoiceDevices_Click(object sender, RoutedEventArgs e)
        {
            var previous = VoiceInputBox.SelectedItem?.ToString() ?? _settings.VoiceInputDevice;
            try
            {
                VoiceInputBox.ItemsSource = VoiceAudio.InputDevices();
                VoiceInputBox.SelectedItem = previous;
                // A previous device that is no longer in the list leaves SelectedIndex at -1, so
                // the first entry is chosen instead.
                if (VoiceInputBox.SelectedIndex < 0) VoiceInputBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // If device enumeration throws, a single default entry is offered and the error
                // text is kept in the tooltip rather than shown as a dialog.
                VoiceInputBox.ItemsSource = new[] { "Windows default microphone" };
                VoiceInputBox.SelectedIndex = 0;
                VoiceInputBox.ToolTip = ex.Message;
            }
        }

        private void LoadValues()
        {
            VoiceEnabledBox.IsChecked = _settings.VoiceMessagesEnabled;
            VoiceVolumeSlider.Value = _settings.VoicePlaybackVolume;
            // Called directly, not through a click, so the device list exists before the saved
            // device can be selected.
            RefreshVoiceDevices_Click(this, new RoutedEventArgs());
            GamePathBox.Text = _settings.GamePath;
            ShowPresenceBox.IsChecked = _settings.ShowPresence;
            ShowJoinLeaveBox.IsChecked = _settings.ShowJoinLeave;
            ShowLifecycleBox.IsChecked = _settings.ShowGameLifecycle;
            ShowNicknameBox.IsChecked = _settings.ShowNicknameChanges;
            AutoplayBox.IsChecked = _settings.AutoplayMedia;
            ConfirmLinksBox.IsChecked = _settings.ConfirmExternalLinks;
            // PolicyIndex maps stored text to a combo position; only the friend-requests box
            // accepts "Friends of friends" as index 1.
            DirectMessagesBox.SelectedIndex = PolicyIndex(_settings.DirectMessagesPolicy, false);
            RoomInvitesBox.SelectedIndex = PolicyIndex(_settings.RoomInvitesPolicy, false);
            FriendRequestsBox.SelectedIndex = PolicyIndex(_settings.FriendRequestsPolicy, true);
            RoomVisibilityBox.SelectedIndex = PolicyIndex(_settings.RoomVisibility, false);
            TypingBox.IsChecked = _settings.ShowTypingIndicators;
            ReadReceiptsBox.IsChecked = _settings.SendReadReceipts;
            EnableSoundsBox.IsChecked = _settings.EnableSounds;
            MasterVolumeSlider.Value = _settings.MasterVolume;
            SoundFriendBox.IsChecked = _settings.SoundFriendOnline;
            SoundMessageBox.IsChecked = _settings.SoundPrivateMessage;
            SoundMentionBox.IsChecked = _settings.SoundMention;
            SoundInviteBox.IsChecked = _settings.SoundRoomInvitation;
            SoundJoinBox.IsChecked = _settings.SoundJoinLeave;
            SoundReadyBox.IsChecked = _settings.SoundGameReady;
            SoundErrorBox.IsChecked = _settings.SoundError;
            SuppressDndBox.IsChecked = _settings.SuppressSoundsDnd;
            AutomaticRelayBox.IsChecked = _settings.AutomaticRelaySelection;
            StartWindowsBox.IsChecked = _settings.StartWithWindows;
            MinimizeTrayBox.IsChecked = _settings.MinimizeToTray;
            CloseTrayBox.IsChecked = _settings.CloseToTray;
            AutoUpdatesBox.IsChecked = _settings.AutomaticallyCheckForUpdates;
            // Any value other than "12-hour", including empty, shows the 24-hour option.
            TimeFormatBox.SelectedIndex = _settings.TimeFormat == "12-hour" ? 1 : 0;
            // Index 0 means the profile layout; ApplyValues reads any index other than 1 back as
            // true, so the pair round-trips.
            GeneralChatLayoutBox.SelectedIndex = _settings.UseProfileGeneralChatLayout ? 0 : 1;
            RoomChatLayoutBox.SelectedIndex = _settings.UseProfileRoomChatLayout ? 0 : 1;
            ValidateGame();
        }

        /// <summary>
        /// Copies every control into _settings, saves, then applies the startup registry entry; it
        /// returns true on every path shown.
        /// </summary>
        private bool ApplyValues()
        {
            _settings.GamePath = GamePathBox.Text.Trim();
            _settings.ShowPresence = ShowPresenceBox.IsChecked == true;
            _settings.ShowJoinLeave = ShowJoinLeaveBox.IsChecked == true;
            _settings.ShowGameLifecycle = ShowLifecycleBox.IsChecked == true;
            _settings.ShowNicknameChanges = ShowNicknameBox.IsChecked == true;
            _settings.AutoplayMedia = AutoplayBox.IsChecked == true;
            _settings.ConfirmExternalLinks = ConfirmLinksBox.IsChecked == true;
            _settings.DirectMessagesPolicy = PolicyText(DirectMessagesBox);
            _settings.RoomInvitesPolicy = PolicyText(RoomInvitesBox);
            _settings.FriendRequestsPolicy = PolicyText(FriendRequestsBox);
            _settings.RoomVisibility = PolicyText(RoomVisibilityBox);
            _settings.ShowTypingIndicators = TypingBox.IsChecked == true;
            _settings.SendReadReceipts = ReadReceiptsBox.IsChecked == true;
            _settings.EnableSounds = EnableSoundsBox.IsChecked == true;
            _settings.MasterVolume = MasterVolumeSlider.Value;
            _settings.SoundFriendOnline = SoundFriendBox.IsChecked == true;
            _settings.SoundPrivateMessage = SoundMessageBox.IsChecked == true;
            _settings.SoundMention = SoundMentionBox.IsChecked == true;
            _settings.SoundRoomInvitation = SoundInviteBox.IsChecked == true;
            _settings.SoundJoinLeave = SoundJoinBox.IsChecked == true;
            _settings.SoundGameReady = SoundReadyBox.IsChecked == true;
            _settings.SoundError = SoundErrorBox.IsChecked == true;
            _settings.SuppressSoundsDnd = SuppressDndBox.IsChecked == true;
            _settings.AutomaticRelaySelection = AutomaticRelayBox.IsChecked == true;
            _settings.StartWithWindows = StartWindowsBox.IsChecked == true;
            _settings.MinimizeToTray = MinimizeTrayBox.IsChecked == true;
            // Automatic mode clears the override; in manual mode an empty string is stored when no
            // relay is selected.
            _settings.RelayOverride = AutomaticRelayBox.IsChecked == true ? "" : ManualRelayBox.SelectedValue?.ToString() ?? "";
            _settings.CloseToTray = CloseTrayBox.IsChecked == true;
            _settings.AutomaticallyCheckForUpdates = AutoUpdatesBox.IsChecked == true;
            // The channel is forced to "Stable" on every apply, whatever was loaded.
            _settings.UpdateChannel = "Stable";
            _settings.TimeFormat = TimeFormatBox.SelectedIndex == 1 ? "12-hour" : "24-hour";
            _settings.UseProfileGeneralChatLayout = GeneralChatLayoutBox.SelectedIndex != 1;
            _settings.UseProfileRoomChatLayout = RoomChatLayoutBox.SelectedIndex != 1;
            // The older combined flag mirrors the general-chat choice so readers of either
            // property agree.
            _settings.UseProfileChatLayout = _settings.UseProfileGeneralChatLayout;
            _settings.VoiceMessagesEnabled = VoiceEnabledBox.IsChecked == true;
            _settings.VoiceInputDevice = VoiceInputBox.SelectedItem?.ToString() ?? "Windows default microphone";
            _settings.VoicePlaybackVolume = VoiceVolumeSlider.Value;
            // The slider is on a percentage scale, so 75 becomes a playback volume of 0.75; this
            // takes effect at once, not only after a restart.
            VoiceAudio.Volume = _settings.VoicePlaybackVolume / 100.0;
            // Saved before the registry update, so the settings are already persisted even if
            // ApplyStartupRegistration throws.
            _settings.Save();
            ApplyStartupRegistration();
            return true;
        }
        public void SelectTab(string tab)
        {
            Tabs.SelectedItem = Tabs.Items.Cast<System.Windows.Controls.TabItem>().FirstOrDefault(t => Equals(t.Tag, tab)) ?? Tabs.Items[0];
        }

        /// <summary>
        /// Profile sync is awaited before SettingsApplied is raised and the window closes, so sync
        /// warnings appear while the window is still open.
        /// </summary>
        private async void Ok_Click(object sender, RoutedEventArgs e) { if (ApplyValues()) { await SyncProfileAsync(); SettingsApplied?.Invoke(this, EventArgs.Empty); Close(); } }
        /// <summary>
        /// Same as OK but keeps the window open; a second Apply with unchanged policies skips the
        /// network call.
        /// </summary>
        private async void Apply_Click(object sender, RoutedEventArgs e) { if (ApplyValues()) { await SyncProfileAsync(); SettingsApplied?.Invoke(this, EventArgs.Empty); } }
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void BrowseGame_Click(object sender, RoutedEventArgs e)
        {
            // The first filter shows only the two accepted executable names; the second allows any
            // .exe, which ValidateGame then rejects by name.
            var dialog = new OpenFileDialog { Filter = "MechCommander executable|CALTATRA.EXE;MC.EXE|Applications|*.exe" };
            if (dialog.ShowDialog(this) == true)
            {
                GamePathBox.Text = dialog.FileName;
                ValidateGame();
            }
        }

        private void AutoDetect_Click(object sender, RoutedEventArgs e)
        {
            // Candidates are checked in order, the launcher's own folder first; if none exists,
            // the current text is kept.
            var candidates = new[] { Path.Combine(AppContext.BaseDirectory, "CALTATRA.EXE"), @"C:\Games\MechCommander\CALTATRA.EXE", @"C:\Program Files (x86)\Microsoft Games\MechCommander\CALTATRA.EXE" };
            GamePathBox.Text = candidates.FirstOrDefault(File.Exists) ?? GamePathBox.Text;
            ValidateGame();
        }

        private void ValidateGame_Click(object sender, RoutedEventArgs e) => ValidateGame();
        /// <summary>
        /// Only reports status in the two text blocks; it does not block saving an invalid path.
        /// </summary>
        private void ValidateGame()
        {
            var fileName = Path.GetFileName(GamePathBox.Text);
            // The file must exist and be named CALTATRA.EXE or MC.EXE, compared
            // case-insensitively, so "mc.exe" passes but a renamed copy does not.
            var gameOk = File.Exists(GamePathBox.Text) && (fileName.Equals("CALTATRA.EXE", StringComparison.OrdinalIgnoreCase) || fileName.Equals("MC.EXE", StringComparison.OrdinalIgnoreCase));
            // Both provider files must sit in the Tools folder under the launcher directory for
            // the provider to count as included.
            var providerOk = File.Exists(Path.Combine(AppContext.BaseDirectory, "Tools", "dprun.exe"))
                && File.Exists(Path.Combine(AppContext.BaseDirectory, "Tools", "dprun.dll"));
            // Looks only in the SysWOW64 folder under the Windows directory.
            var dplayOk = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysWOW64", "dplayx.dll"));
            GameValidationText.Text = gameOk
                ? "✓ Game executable found. DirectPlay registration will be checked at launch."
                : "Game path is missing or does not point to CALTATRA.EXE / MC.EXE.";
            GameValidationText.Foreground = gameOk
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(90,175,106))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248,81,73));
            DirectPlayStatusText.Text = $"Legacy DirectPlay: {(dplayOk ? "available" : "not detected")} · CALTATRA x86 provider: {(providerOk ? "included" : "missing")}. Registration is checked and repaired when the game starts.";
            // The status uses the success brush only when both DirectPlay and the provider are
            // found; either one missing gives the warning brush.
            DirectPlayStatusText.Foreground = dplayOk && providerOk
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(90,175,106))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232,197,60));
        }

        /// <summary>
        /// Replaces Relays with the server list; on any failure it adds a single fallback entry,
        /// but only when the list is empty.
        /// </summary>
        private async Task LoadRelaysAsync()
        {
            try
            {
                using var doc = await _api.GetAsync("get_relays");
                Relays.Clear();
                foreach (var r in doc.RootElement.GetProperty("relays").EnumerateArray())
                    Relays.Add(new RelayCandidate { Id = Text(r, "id"), Region = Text(r, "region"), Host = Text(r, "host"), Port = Number(r, "port", 47800) });
            }
            catch
            {
                // An exception partway through the loop keeps the relays already added; the
                // fallback is used only when none were added.
                if (Relays.Count == 0)
                    Relays.Add(new RelayCandidate { Id = "fallback", Region = "London, UK", Host = "203.0.113.10", Port = 47800 });
            }
            ManualRelayBox.ItemsSource = Relays;
            // Tries to reselect the saved override; an empty or unknown override leaves
            // SelectedIndex at -1, so the first relay is chosen.
            ManualRelayBox.SelectedValue = _settings.RelayOverride;
            if (ManualRelayBox.SelectedIndex < 0) ManualRelayBox.SelectedIndex = 0;
            // Called directly so the manual box's enabled state matches the automatic checkbox
            // once the list is filled.
            RelayMode_Changed(this, new RoutedEventArgs());
        }

        private async void TestRelays_Click(object sender, RoutedEventArgs e)
        {
            // Hosts marked "not-deployed" are skipped; the others are probed one after another,
            // not in parallel.
            foreach (var relay in Relays.Where(r => r.Host != "not-deployed"))
            {
                // A failed probe is recorded as full loss (LossRatio 1) with the current time, so
                // the row shows a result instead of staying untested.
                try { await RelayProbeService.ProbeAsync(relay, 8); } catch { relay.LossRatio = 1; relay.LastTest = DateTimeOffset.Now; }
                // Redraws the grid after each relay so results appear as they arrive.
                RelayGrid.Items.Refresh();
            }
        }

        private void ExportDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            // The default file name has a minute-level timestamp, such as one ending
            // -20240101-0930.txt, so repeated exports in different minutes do not overwrite each
            // other.
            var dialog = new SaveFileDialog { Filter = "Text document|*.txt", FileName = $"CALTATRA-Diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.txt" };
            if (dialog.ShowDialog(this) != true) return;
            var sb = new StringBuilder()
                .AppendLine($"MechCommander Online {AppInfo.DisplayVersion} diagnostics")
                .AppendLine($"Generated: {DateTimeOffset.Now:O}")
                .AppendLine($"Windows: {Environment.OSVersion}")
                .AppendLine($"Process: {(Environment.Is64BitProcess ? "x64" : "x86")}")
                .AppendLine($"Game path valid: {_settings.IsGamePathValid()}")
                .AppendLine($"API: {_settings.ApiUrl}")
                .AppendLine($"Automatic relay: {_settings.AutomaticRelaySelection}");
            // Each relay's line uses ResultText, which reflects the last TestRelays run or shows
            // untested values if none ran.
            foreach (var relay in Relays) sb.AppendLine($"Relay {relay.Id}: {relay.Host}:{relay.Port} — {relay.ResultText}");
            sb.AppendLine("Authentication tokens and message contents are intentionally omitted.");
            File.WriteAllText(dialog.FileName, sb.ToString());
            AppDialog.Show(this, "Diagnostics exported without authentication tokens.", "Diagnostics", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OpenLogs_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created first so the shell always has a folder to open, even before
            // any log has been written.
            Directory.CreateDirectory(Path.Combine(LauncherSettings.DataDirectory, "logs"));
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(LauncherSettings.DataDirectory, "logs")) { UseShellExecute = true });
        }
        private void OpenDiscord_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://discord.com/invite/EXAMPLE") { UseShellExecute = true });
        }

        /// <summary>
        /// Plays at the slider's current, possibly unsaved, volume so the user can hear a change
        /// before applying it; nothing plays when sounds are unchecked.
        /// </summary>
        private void TestSound_Click(object sender, RoutedEventArgs e) { if (EnableSoundsBox.IsChecked == true) SoundService.Play(MasterVolumeSlider.Value, "Notification.Default"); }
        /// <summary>
        /// The null check covers calls that arrive before ManualRelayBox is assigned; a checked
        /// automatic box disables manual selection.
        /// </summary>
        private void RelayMode_Changed(object sender, RoutedEventArgs e) { if (ManualRelayBox != null) ManualRelayBox.IsEnabled = AutomaticRelayBox.IsChecked != true; }
        /// <summary>
        /// Opens a separate, non-modal SocialWindow on its "Blocked" tab, sharing the same settings
        /// object.
        /// </summary>
        private void BlockedUsers_Click(object sender, RoutedEventArgs e) => new SocialWindow(_settings, "Blocked").Show();
        private void ClearCache_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ClearMedia returns the number of files removed, which the message reports; any
                // exception is shown as an error dialog.
                var removed = CacheMaintenance.ClearMedia();
                AppDialog.Show(this, $"Media cache cleared ({removed} local files removed). Open pictures and audio will stay visible and reload only when needed. Your messages and uploads are unchanged.", "Media Cache", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { AppDialog.Show(this, ex.Message, "Media Cache", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var update = await UpdateService.CheckAsync(_settings);
                // A null result means no newer release; otherwise the update window opens as a
                // modal child of this window.
                if (update == null)
                {
                    AppDialog.Show(this, "You have the latest release (" + AppInfo.DisplayVersion + ").", "Updates", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                new UpdateWindow(update) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                AppDialog.Show(this, "Update information is unavailable right now.\n\n" + ex.Message, "Updates", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Sends the four privacy policies, plus the current profile fields, only when a
        /// 64-character peer token exists and the policies differ from the last synced signature.
        /// </summary>
        private async Task SyncProfileAsync()
        {
            if (_settings.PeerToken.Length != 64 || _syncedPolicies == PolicySignature())
                return;
            try
            {
                // PeerAuth supplies the authenticated form; the profile fields are resent
                // unchanged because the same endpoint also updates them.
                var form = _api.PeerAuth();
                form["username"] = _settings.Username;
                form["status"] = _settings.PresenceStatus;
                form["stream_url"] = _settings.StreamUrl;
                form["away_message"] = _settings.AwayMessage;
                form["birthday"] = _settings.Birthday;
                form["direct_messages"] = Policy(_settings.DirectMessagesPolicy);
                form["room_invites"] = Policy(_settings.RoomInvitesPolicy);
                form["friend_requests"] = Policy(_settings.FriendRequestsPolicy);
                form["room_visibility"] = Policy(_settings.RoomVisibility);
                using var _ = await _api.PostAsync("social_update_profile", form);
                // The signature advances only after a successful post, so a failed sync is retried
                // on the next OK or Apply.
                _syncedPolicies = PolicySignature();
            }
            catch (ApiException ex) when (ex.Message.Contains("Unknown action", StringComparison.OrdinalIgnoreCase))
            { }
            catch (Exception ex)
            {
                AppDialog.Show(this, "Settings were saved locally, but privacy could not be synced yet.\n\n" + ex.Message, "Options", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Joins the four policies with '|', for example "Everyone|Friends only|Nobody|Everyone",
        /// so any single change alters the string.
        /// </summary>
        private string PolicySignature() => string.Join('|', _settings.DirectMessagesPolicy, _settings.RoomInvitesPolicy,
            _settings.FriendRequestsPolicy, _settings.RoomVisibility);

        /// <summary>
        /// Writes or removes the per-user Run entry so the launcher starts with Windows only when
        /// StartWithWindows is set.
        /// </summary>
        private void ApplyStartupRegistration()
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            // The path is quoted so paths with spaces stay one command; when the process path is
            // unknown, the entry is removed even if startup is on.
            if (_settings.StartWithWindows && Environment.ProcessPath is { Length: > 0 } exe)
                key.SetValue("MechCommander Online", $"\"{exe}\"");
            else key.DeleteValue("MechCommander Online", false);
        }

        /// <summary>
        /// Maps stored policy text to a combo index: "Friends only" gives 1, "Friends of friends"
        /// gives 1 only for friend requests, "Nobody" gives 2, and anything else gives 0.
        /// </summary>
        private static int PolicyIndex(string value, bool friendRequest) => value switch
        {
            "Friends only" => 1,
            "Friends of friends" when friendRequest => 1,
            "Nobody" => 2,
            _ => 0
        };

        /// <summary>
        /// Reads the selected item's displayed text; with no ComboBoxItem selected, the policy is
        /// stored as "Everyone".
        /// </summary>
        private static string PolicyText(System.Windows.Controls.ComboBox box)
            => (box.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Everyone";

        /// <summary>
        /// Turns display text into the server form: "Friends only" becomes "friends", "Friends of
        /// friends" becomes "friends_of_friends", and "Nobody" becomes "nobody".
        /// </summary>
        private static string Policy(string value) => value.ToLowerInvariant()
            .Replace(" only", "").Replace(" of ", "_of_").Replace(' ', '_');

        /// <summary>
        /// Returns the fallback unless the property exists and is a JSON string.
        /// </summary>
        private static string Text(JsonElement value, string name, string fallback = "")
            => value.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;
        /// <summary>
        /// Returns the fallback when the property is absent or its number does not fit in an Int32.
        /// </summary>
        private static int Number(JsonElement value, string name, int fallback = 0)
            => value.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : fallback;
    }
}

/*
 * Builds a first-run window in code that asks for a player name and the game executable path, then
 * writes both into the shared LauncherSettings. The constructor lays out the controls.
 * Browse_Click fills the path box from a file picker. Save_Click validates both fields, saves, and
 * closes with a true dialog result. The Closed handler marks onboarding as completed however the
 * window is closed, so skipping also counts as finishing it.
 */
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
    /// <summary>
    /// The caller's settings instance is changed in place and saved directly, so the caller sees
    /// the new values without reading them back from this window.
    /// </summary>
    private readonly LauncherSettings _settings;
    private readonly TextBox _username;
    private readonly TextBox _gamePath;
    public OnboardingWindow(LauncherSettings settings)
    {
        _settings = settings;
        Title = "Welcome to MechCommander Online"; Width = 560; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // TryFindResource returns null for a missing key, so each theme lookup falls back to a
        // fixed brush or font and the window still renders.
        Background = Application.Current.TryFindResource("WindowBrush") as Brush ?? Brushes.Black;
        Foreground = Application.Current.TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.White;
        FontFamily = Application.Current.TryFindResource("ComposerFont") as FontFamily ?? new FontFamily("Segoe UI");
        WindowTheme.ApplyDarkCaption(this);
        var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 22) };
        panel.Children.Add(new TextBlock { Text = "Set up your launcher", FontSize = 23, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Choose the name other players will see and locate MechCommander Gold. You can change both later in Settings.", Margin = new Thickness(0, 8, 0, 20), Foreground = Application.Current.TryFindResource("MutedBrush") as Brush, TextWrapping = TextWrapping.Wrap, LineHeight = 20 });
        panel.Children.Add(Label("Player name"));
        // A stored name of exactly "Player" is shown as empty so the placeholder appears instead.
        // MaxLength 30 matches the upper bound checked in Save_Click.
        _username = new TextBox { Text = settings.Username == "Player" ? "" : settings.Username, MaxLength = 30, MinHeight = 38, VerticalContentAlignment = VerticalAlignment.Center }; PlaceholderService.SetText(_username, "Your player name"); panel.Children.Add(_username);
        panel.Children.Add(Label("MechCommander executable"));
        var row = new Grid { Margin = new Thickness(0, 0, 0, 22) }; row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _gamePath = new TextBox { Text = settings.GamePath, MinHeight = 38, VerticalContentAlignment = VerticalAlignment.Center }; PlaceholderService.SetText(_gamePath, "Browse to your CALTATRA.EXE or MC.EXE"); row.Children.Add(_gamePath);
        var browse = new Button { Content = "Browse…", Width = 92, Margin = new Thickness(8, 0, 0, 0) }; Grid.SetColumn(browse, 1); browse.Click += Browse_Click; row.Children.Add(browse); panel.Children.Add(row);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // IsCancel lets Escape close the window without saving the fields, but the Closed handler
        // still records onboarding as completed.
        var skip = new Button { Content = "Do this later", Width = 110, IsCancel = true };
        var save = new Button { Content = "Save and continue", Width = 132, Margin = new Thickness(8, 0, 0, 0), IsDefault = true }; save.Click += Save_Click;
        buttons.Children.Add(skip); buttons.Children.Add(save); panel.Children.Add(buttons); Content = panel;
        // Runs after Save, Skip or the caption close button. When Save_Click has already set the
        // flag and saved, the check skips a second write.
        Closed += (_, _) => { if (!_settings.OnboardingCompleted) { _settings.OnboardingCompleted = true; _settings.Save(); } };
    }
    private static TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 7) };
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The first filter entry lists only files named CALTATRA.EXE or MC.EXE. The second allows
        // any .exe, which Save_Click later rejects unless the file name is one of those two.
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "MechCommander|CALTATRA.EXE;MC.EXE|Applications|*.exe", Title = "Choose MechCommander Gold" };
        if (dialog.ShowDialog(this) == true) _gamePath.Text = dialog.FileName;
    }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var username = _username.Text.Trim();
        // The name is trimmed first, so a name of only spaces becomes empty and fails. Control
        // characters such as a tab are rejected even within the length limit.
        if (username.Length is < 1 or > 30 || username.Any(char.IsControl)) { AppDialog.Show(this, "Enter a player name between 1 and 30 characters.", Title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        var path = _gamePath.Text.Trim();
        // An empty path is accepted so the executable can be set later. A non-empty path must
        // exist and its file name must match one of the two executables case-insensitively, so a
        // path ending in "mc.exe" passes.
        if (path.Length > 0 && (!File.Exists(path) || !(Path.GetFileName(path).Equals("CALTATRA.EXE", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(path).Equals("MC.EXE", StringComparison.OrdinalIgnoreCase)))) { AppDialog.Show(this, "Choose CALTATRA.EXE or MC.EXE, or leave the path empty and set it later.", Title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Setting DialogResult closes a window shown with ShowDialog and returns true to the
        // caller. The Closed handler then sees the flag already set and does not save again.
        _settings.Username = username; _settings.GamePath = path; _settings.OnboardingCompleted = true; _settings.Save(); DialogResult = true;
    }
}

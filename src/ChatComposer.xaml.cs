/*
 * Wraps the chat input box and its tool buttons, re-raising each click, key press and text change
 * as an event so the host window does the actual chat work. It also shows or hides the send and
 * voice buttons together with the spacing columns beside them.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenvaTra;

/// <summary>Reusable Four X chat composer. The host window keeps the chat callback logic while this owns its tools and input.</summary>
public partial class ChatComposer : UserControl
{
    public ChatComposer()
    {
        InitializeComponent();
    }

    public event RoutedEventHandler AttachRequested, SendRequested, EmojiRequested, GifRequested, VoiceRequested;
    public event TextChangedEventHandler TextEdited;
    public event System.Windows.Input.KeyEventHandler InputKeyDown;

    /// <summary>
    /// Stored on the Input box through PlaceholderService rather than in a field of this control.
    /// </summary>
    public string Placeholder { get => PlaceholderService.GetText(Input); set => PlaceholderService.SetText(Input, value); }
    public bool VoiceSupported
    {
        get => VoiceButton.Visibility == Visibility.Visible;
        set
        {
            VoiceButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // The 8-pixel gap collapses to 0 with the button so no empty space remains.
            VoiceGap.Width = new GridLength(value ? 8 : 0);
        }
    }

    void Input_Changed(object sender, TextChangedEventArgs e)
    {
        // Whitespace-only text counts as empty, so "   " keeps the send button hidden.
        var hasText = !string.IsNullOrWhiteSpace(Input.Text);
        SendButton.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
        SendGap.Width = new GridLength(hasText ? 8 : 0);
        TextEdited?.Invoke(sender, e);
    }
    void Input_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) => InputKeyDown?.Invoke(sender, e);
    void Attach_Click(object sender, RoutedEventArgs e) => AttachRequested?.Invoke(sender, e);
    void Send_Click(object sender, RoutedEventArgs e) => SendRequested?.Invoke(sender, e);
    void Emoji_Click(object sender, RoutedEventArgs e) => EmojiRequested?.Invoke(sender, e);
    void Gif_Click(object sender, RoutedEventArgs e) => GifRequested?.Invoke(sender, e);
    void Voice_Click(object sender, RoutedEventArgs e) => VoiceRequested?.Invoke(sender, e);
}

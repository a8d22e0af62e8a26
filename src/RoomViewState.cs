/*
 * Bindable state for a room view: chat and player collections plus chat font settings, with change
 * notification through the base class's Set.
 */
using System.Collections.ObjectModel;
using FontFamily = System.Windows.Media.FontFamily;

namespace FenvaTra;

public sealed class RoomViewState : ObservableModel
{
    public ObservableCollection<ChatItem> Chat { get; } = [];
    public ObservableCollection<PlayerItem> RoomPlayers { get; } = [];
    public ObservableCollection<PlayerItem> OnlinePlayers { get; } = [];
    public ObservableCollection<PlayerItem> Friends { get; } = [];

    private FontFamily _chatFontFamily = FontService.Resolve("PP Neue Montreal");
    public FontFamily ChatFontFamily { get => _chatFontFamily; set => Set(ref _chatFontFamily, value); }

    private double _chatFontSize = 16;
    public double ChatFontSize
    {
        get => _chatFontSize;
        // Also raises ChatTimestampFontSize, since that value is derived from this one.
        set => Set(ref _chatFontSize, value, nameof(ChatFontSize), nameof(ChatTimestampFontSize));
    }
    /// <summary>
    /// 78% of the chat size, never below 8: 16 gives 12.48 and 10 gives 8.
    /// </summary>
    public double ChatTimestampFontSize => Math.Max(8, ChatFontSize * 0.78);

    private bool _useProfileChatLayout = true;
    public bool UseProfileChatLayout { get => _useProfileChatLayout; set => Set(ref _useProfileChatLayout, value); }
}

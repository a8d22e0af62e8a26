using System.Windows;

namespace FenvaTra;

/// <summary>
/// Routed event data for a room invitation: the room name, the inviting client, and the
/// room and notice identifiers of the invitation.
/// </summary>
public sealed class RoomInviteRequestedEventArgs : RoutedEventArgs
{
    public string RoomName { get; }
    public string InviterClientId { get; }
    public string RoomId { get; }
    public string NoticeId { get; }

    public RoomInviteRequestedEventArgs(
        RoutedEvent routedEvent,
        object source,
        string roomName,
        string inviterClientId,
        string roomId = "",
        string noticeId = "")
        : base(routedEvent, source)
    {
        RoomName = roomName;
        InviterClientId = inviterClientId;
        RoomId = roomId;
        NoticeId = noticeId;
    }
}

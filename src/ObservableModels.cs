/*
 * Bindable models for the room list. ObservableModel supplies change notification, RoomItem holds
 * one room as received, and RoomCardSlot is a fixed numbered card filled from a RoomItem by
 * Populate and emptied by Reset. Every setter goes through Set, which raises the property's own
 * change and then each computed property listed with it. This is how derived text, brushes and
 * button flags refresh in bindings without fields of their own.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace FenvaTra;

public abstract class ObservableModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the value is equal under the default comparer;
    /// otherwise stores it, raises the named property, then each dependent in order. Because
    /// dependents follow the optional name, setters that list dependents must pass their own name
    /// explicitly, as all setters below do.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null,
        params string[] dependentProperties)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        foreach (var dependent in dependentProperties)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(dependent));
        return true;
    }

    /// <summary>
    /// Raises a change for a property that has no backing field of its own.
    /// </summary>
    protected void OnChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class RoomItem : ObservableModel
{
    private string _roomId = "";
    public string RoomId { get => _roomId; set => Set(ref _roomId, value); }
    /// <summary>
    /// Case-insensitive key: id "AB12" gives "id:ab12", while a blank id with name "Room 2" gives
    /// "name:ROOM 2"; the prefixes keep an id from colliding with a name.
    /// </summary>
    public string IdentityKey =>
        string.IsNullOrWhiteSpace(RoomId)
            ? "name:" + Name.ToUpperInvariant()
            : "id:" + RoomId.ToLowerInvariant();

    private string _name = "";
    public string Name { get => _name; set => Set(ref _name, value); }
    private string _host = "";
    public string Host { get => _host; set => Set(ref _host, value); }
    private string _description = "";
    public string Description { get => _description; set => Set(ref _description, value); }
    private int _playerCount;
    public int PlayerCount { get => _playerCount; set => Set(ref _playerCount, value, nameof(PlayerCount), nameof(PlayersText)); }
    private int _maxPlayers = 6;
    public int MaxPlayers { get => _maxPlayers; set => Set(ref _maxPlayers, value, nameof(MaxPlayers), nameof(PlayersText)); }
    private string _status = "Waiting";
    public string Status { get => _status; set => Set(ref _status, value, nameof(Status), nameof(IsInGame)); }
    private bool _locked;
    public bool Locked { get => _locked; set => Set(ref _locked, value, nameof(Locked), nameof(LockedText)); }
    private int _predictedPing;
    public int PredictedPing { get => _predictedPing; set => Set(ref _predictedPing, value, nameof(PredictedPing), nameof(PingText)); }

    private bool _showGraphicalPing = true;

    public bool ShowGraphicalPing
    {
        get => _showGraphicalPing;
        set => Set(ref _showGraphicalPing, value, nameof(ShowGraphicalPing), nameof(PingText));
    }

    private bool _showNumericPing;

    public bool ShowNumericPing
    {
        get => _showNumericPing;
        set => Set(ref _showNumericPing, value, nameof(ShowNumericPing), nameof(PingText));
    }

    /// <summary>
    /// Both status spellings count as in game, compared without case.
    /// </summary>
    public bool IsInGame => Status.Equals("In Game", StringComparison.OrdinalIgnoreCase)
                            || Status.Equals("In Progress", StringComparison.OrdinalIgnoreCase);
    public string PlayersText => $"{PlayerCount}/{MaxPlayers}";
    public string PingText
    {
        get
        {
            // Zero or below means no measurement yet; the ping test stores 0 before a result and
            // after a failure.
            if (PredictedPing <= 0)
                return "Testing…";

            // Bounds are inclusive: 70 ms gives four bars, 71 ms three, 221 ms one.
            var indicator = PredictedPing switch
            {
                <= 70 => "▮▮▮▮",
                <= 130 => "▮▮▮▯",
                <= 220 => "▮▮▯▯",
                _ => "▮▯▯▯"
            };

            // With the defaults (graphical on, numeric off) only the bars show; with both on, 95
            // ms reads "▮▮▮▯  95 ms"; with both off the text is "Hidden".
            if (ShowGraphicalPing && ShowNumericPing)
                return $"{indicator}  {PredictedPing} ms";
            if (ShowGraphicalPing)
                return indicator;
            if (ShowNumericPing)
                return $"{PredictedPing} ms";
            return "Hidden";
        }
    }
    public string LockedText => Locked ? "🔒" : "";

    /// <summary>
    /// Copies every field through the setters onto this existing instance, so bindings stay
    /// attached and only changed properties raise events.
    /// </summary>
    public void Apply(RoomItem value)
    {
        RoomId = value.RoomId;
        Name = value.Name;
        Host = value.Host;
        Description = value.Description;
        PlayerCount = value.PlayerCount;
        MaxPlayers = value.MaxPlayers;
        Status = value.Status;
        Locked = value.Locked;
        PredictedPing = value.PredictedPing;
        ShowGraphicalPing = value.ShowGraphicalPing;
        ShowNumericPing = value.ShowNumericPing;
    }
}

public sealed class RoomCardSlot : ObservableModel
{
    /// <summary>
    /// Header and status colours for the three card states: empty, in game, and occupied but
    /// waiting.
    /// </summary>
    private static readonly Brush HeaderDefaultBrush = PilotPortraits.FrozenBrush(0x99, 0x02, 0x6A, 0x8D);
    private static readonly Brush HeaderInGameBrush = PilotPortraits.FrozenBrush(0xB2, 0x78, 0x1E, 0x1E);
    private static readonly Brush HeaderActiveBrush = PilotPortraits.FrozenBrush(0xB2, 0x00, 0x82, 0xAF);
    private static readonly Brush StatusWaitingBrush = PilotPortraits.FrozenBrush(0x00, 0xFF, 0x88);
    private static readonly Brush StatusInGameBrush = PilotPortraits.FrozenBrush(0xF8, 0x51, 0x49);
    private static readonly Brush StatusAvailableBrush = PilotPortraits.FrozenBrush(0xB4, 0xBE, 0xC8);

    /// <summary>
    /// Fields are written directly before Reset, which reads RoomNumber to rebuild the default
    /// name.
    /// </summary>
    public RoomCardSlot(int roomNumber)
    {
        _roomNumber = roomNumber;
        _name = $"Room {roomNumber}";
        Reset();
    }

    private int _roomNumber;
    public int RoomNumber { get => _roomNumber; set => Set(ref _roomNumber, value); }
    private string _name = "";
    public string Name { get => _name; set => Set(ref _name, value); }
    private string _host = "";
    public string Host { get => _host; set => Set(ref _host, value, nameof(Host), nameof(HostDisplayText), nameof(HostNameText)); }
    private string _description = "";
    public string Description
    {
        get => _description;
        set => Set(ref _description, value, nameof(Description), nameof(HostDisplayText), nameof(DescriptionText));
    }
    private int _playerCount;
    public int PlayerCount { get => _playerCount; set => Set(ref _playerCount, value, nameof(PlayerCount), nameof(PlayersText)); }
    private int _maxPlayers = 6;
    public int MaxPlayers { get => _maxPlayers; set => Set(ref _maxPlayers, value, nameof(MaxPlayers), nameof(PlayersText)); }
    private string _status = "Available";
    public string Status
    {
        get => _status;
        set => Set(ref _status, value, nameof(Status), nameof(StatusBrush), nameof(HeaderBrush));
    }
    private bool _isOccupied;
    public bool IsOccupied
    {
        get => _isOccupied;
        set => Set(ref _isOccupied, value, nameof(IsOccupied), nameof(HostDisplayText), nameof(PlayersText), nameof(HeaderBrush), nameof(StatusBrush), nameof(ShowHostButton), nameof(ShowJoinButton), nameof(ShowLeaveButton), nameof(ShowInGameButton));
    }
    private bool _isInGame;
    public bool IsInGame
    {
        get => _isInGame;
        set => Set(ref _isInGame, value, nameof(IsInGame), nameof(StatusBrush), nameof(HeaderBrush), nameof(ShowJoinButton), nameof(ShowInGameButton));
    }
    private bool _isCurrentPlayerInRoom;
    public bool IsCurrentPlayerInRoom
    {
        get => _isCurrentPlayerInRoom;
        set => Set(ref _isCurrentPlayerInRoom, value, nameof(IsCurrentPlayerInRoom), nameof(ShowHostButton), nameof(ShowJoinButton), nameof(ShowLeaveButton), nameof(ShowInGameButton));
    }
    /// <summary>
    /// Set only by Populate and Reset, without a change notification.
    /// </summary>
    public string RoomId { get; private set; } = "";
    public ObservableCollection<string> PlayersInRoom { get; } = [];
    private bool _isInfoPopupOpen;
    public bool IsInfoPopupOpen { get => _isInfoPopupOpen; set => Set(ref _isInfoPopupOpen, value); }
    private bool _locked;
    public bool Locked { get => _locked; set => Set(ref _locked, value); }
    private int _predictedPing;
    public int PredictedPing { get => _predictedPing; set => Set(ref _predictedPing, value); }

    public string PlayersText => $"{PlayerCount}/{MaxPlayers}";
    /// <summary>
    /// An empty card shows "Empty"; an occupied one prefers the description, then "Host: name",
    /// then "Active" when both are blank.
    /// </summary>
    public string HostDisplayText =>
        !IsOccupied ? "Empty"
        : string.IsNullOrWhiteSpace(Description)
            ? string.IsNullOrWhiteSpace(Host) ? "Active" : "Host: " + Host
            : Description;
    public string DescriptionText =>
        string.IsNullOrWhiteSpace(Description) ? "No description provided." : Description;
    public string HostNameText =>
        string.IsNullOrWhiteSpace(Host) ? "(No Host)" : Host;
    public bool HasOtherPlayers => PlayersInRoom.Count > 0;
    /// <summary>
    /// Exactly one of the four button flags is true: the current player's room shows Leave,
    /// otherwise an empty card shows Host, and an occupied one shows In Game or Join depending on
    /// IsInGame.
    /// </summary>
    public bool ShowHostButton => !IsOccupied && !IsCurrentPlayerInRoom;
    public bool ShowJoinButton => IsOccupied && !IsInGame && !IsCurrentPlayerInRoom;
    public bool ShowLeaveButton => IsCurrentPlayerInRoom;
    public bool ShowInGameButton => IsOccupied && IsInGame && !IsCurrentPlayerInRoom;

    public Brush HeaderBrush =>
        !IsOccupied ? HeaderDefaultBrush
        : IsInGame ? HeaderInGameBrush
        : HeaderActiveBrush;

    public Brush StatusBrush =>
        !IsOccupied ? StatusAvailableBrush
        : IsInGame ? StatusInGameBrush
        : StatusWaitingBrush;

    /// <summary>
    /// Restores the field-initializer defaults, clears the roster and closes the info popup;
    /// PredictedPing keeps its last value.
    /// </summary>
    public void Reset()
    {
        RoomId = "";
        Name = $"Room {RoomNumber}";
        Host = "";
        Description = "";
        PlayerCount = 0;
        MaxPlayers = 6;
        Status = "Available";
        IsOccupied = false;
        IsInGame = false;
        IsCurrentPlayerInRoom = false;
        IsInfoPopupOpen = false;
        Locked = false;
        PlayersInRoom.Clear();
    }

    /// <summary>
    /// Marks the card occupied and fills gaps: a blank name becomes "Room N", at least one player
    /// is counted, and a non-positive MaxPlayers becomes 6.
    /// </summary>
    public void Populate(RoomItem room)
    {
        RoomId = room.RoomId;
        Name = string.IsNullOrWhiteSpace(room.Name) ? $"Room {RoomNumber}" : room.Name;
        Host = room.Host;
        Description = room.Description;
        PlayerCount = Math.Max(1, room.PlayerCount);
        MaxPlayers = room.MaxPlayers > 0 ? room.MaxPlayers : 6;
        // IsInGame is set before Status because a blank status is derived from it, so an in-game
        // room with no status reads "In Progress".
        IsInGame = room.IsInGame;
        Status = string.IsNullOrWhiteSpace(room.Status)
            ? IsInGame ? "In Progress" : "Waiting"
            : room.Status;
        Locked = room.Locked;
        PredictedPing = room.PredictedPing;
        // Set last; Populate leaves the roster, popup and current-player flag untouched.
        IsOccupied = true;
    }
}

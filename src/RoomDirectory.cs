/*
 * Reconciles the room list with a fresh listing and lays the rooms out on numbered card slots,
 * keeping each room on the slot it showed before where possible.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace FenvaTra;

internal static class RoomDirectory
{
    public static void Merge(ObservableCollection<RoomItem> rooms, ObservableCollection<RoomCardSlot> slots, IReadOnlyList<RoomItem> incoming)
    {
        CollectionReconciler.Sync(rooms, incoming, r => r.IdentityKey, (old, value) => old.Apply(value));
        while (slots.Count < Math.Max(24, rooms.Count)) slots.Add(new RoomCardSlot(slots.Count + 1));
        // Captured before the reset below clears the slots; if several slots show one RoomId,
        // compared case-insensitively, the first wins.
        var visible = slots.Where(s => s.IsOccupied && s.RoomId.Length > 0)
            .GroupBy(s => s.RoomId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var slot in slots) slot.Reset();
        var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var room in rooms)
        {
            if (room.RoomId.Length > 0 && visible.TryGetValue(room.RoomId, out var slot) && !slot.IsOccupied)
            {
                slot.Populate(room);
                assigned.Add(room.IdentityKey);
            }
        }

        // Unplaced rooms prefer a free slot whose number matches a name such as "Room 7" or
        // "Room7", otherwise the first free slot.
        foreach (var room in rooms.Where(room => !assigned.Contains(room.IdentityKey)))
        {
            var target = slots.FirstOrDefault(s => !s.IsOccupied &&
                (room.Name.Equals($"Room {s.RoomNumber}", StringComparison.OrdinalIgnoreCase) ||
                 room.Name.Equals($"Room{s.RoomNumber}", StringComparison.OrdinalIgnoreCase)))
                         ?? slots.First(s => !s.IsOccupied);
            target.Populate(room);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FenvaTra;

/// <summary>
/// Id-driven, order-preserving reconciliation for observable collections. Each element
/// is stably keyed; an incoming element updates its existing bound object in place
/// rather than being replaced, so rows and their containers are not recreated.
/// Use only for lists whose elements are stably keyed.
/// </summary>
internal static class CollectionReconciler
{
    public static void Sync<T>(
        ObservableCollection<T> target, IReadOnlyList<T> incoming, Func<T, string> key, Action<T, T> update)
    {
        var existing = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in target) existing.TryAdd(key(item), item);

        for (var i = 0; i < incoming.Count; i++)
        {
            var item = incoming[i];
            var id = key(item);
            if (i < target.Count
                && string.Equals(key(target[i]), id, StringComparison.OrdinalIgnoreCase))
            {
                update(target[i], item);
                continue;
            }

            var oldIndex = existing.TryGetValue(id, out var found) ? target.IndexOf(found) : -1;
            if (oldIndex < 0)
            {
                target.Insert(i, item);
                existing[id] = item;
                continue;
            }

            update(found, item);
            if (oldIndex != i) target.Move(oldIndex, i);
        }

        while (target.Count > incoming.Count)
            target.RemoveAt(target.Count - 1);
    }
}

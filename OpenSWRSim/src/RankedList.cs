namespace OpenSWR.Sim;

/// <summary>Ranking directions by name.</summary>
public static class Strategy
{
    /// <summary>Direction 1: the highest value first.</summary>
    public const int Balanced = 1;
}

/// <summary>
/// Items ranked by a value: direction 1 puts the highest value first, 2 the lowest. Among equal
/// values the pick is drawn from <c>rand</c>.
/// </summary>
public sealed class RankedList
{
    private readonly Func<int, int> _rand;

    public RankedList(IEnumerable<(object Item, int Value)> items, int dir, Func<int, int> rand)
    {
        Entries = dir == 2 ? items.OrderBy(e => e.Value).ToList() : items.OrderByDescending(e => e.Value).ToList();
        _rand = rand;
    }

    /// <summary>The items still to be picked, in ranked order.</summary>
    public List<(object Item, int Value)> Entries { get; }

    public int Count => Entries.Count;

    /// <summary>Removes and returns the first-ranked item, or null when none is left.</summary>
    internal object Take()
    {
        if (Entries.Count == 0) return null;
        int ties = Entries.Count(e => e.Value == Entries[0].Value);
        int i = ties > 1 ? _rand(ties) : 0;
        var item = Entries[i].Item;
        Entries.RemoveAt(i);
        return item;
    }
}

/// <summary>
/// Ranked lists tried in the order they were pushed: a pick comes from the first list that still
/// holds an item.
/// </summary>
public sealed class ListStack
{
    private readonly List<RankedList> _lists = [];

    public void Push(RankedList list) => _lists.Add(list);

    /// <summary>Removes and returns the next item, or null when every list is empty.</summary>
    public object Pick() => _lists.Select(l => l.Take()).FirstOrDefault(o => o != null);
}

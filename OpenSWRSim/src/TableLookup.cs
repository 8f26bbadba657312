using OpenSWR.Data.Dat;
namespace OpenSWR.Sim;

/// <summary>
/// Lookups over tables whose keys are expected to be sorted ascending. An unsorted table stops at
/// the first larger key and can return the wrong entry.
/// </summary>
public static class TableLookup
{
    /// <summary>First-gt walk: returns entries[max(0, i-1)] at first i with entries[i] &gt; x, else last; null when empty.</summary>
    public static T? Threshold<T>(System.Collections.Generic.IReadOnlyList<T> entries, System.Func<T, int> key, int x) where T : class
    {
        if (entries.Count == 0) return null;
        // With keys 0,10,20 and x=15, key 20 is the first above x, so entries[1] is returned. If x
        // is below every key, the clamp returns entries[0].
        for (int i = 0; i < entries.Count; i++) if (key(entries[i]) > x) return entries[System.Math.Max(0, i - 1)];
        // If no key exceeds x, the last entry applies.
        return entries[^1];
    }
    public static TableEntry? Threshold(System.Collections.Generic.IReadOnlyList<TableEntry> entries, int x)
    {
        if (entries.Count == 0) return null;
        for (int i = 0; i < entries.Count; i++) if (entries[i].Key > x) return entries[System.Math.Max(0, i - 1)];
        return entries[^1];
    }
}

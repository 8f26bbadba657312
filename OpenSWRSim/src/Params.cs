using System.Collections.Immutable;
using OpenSWR.Data.Dat;
namespace OpenSWR.Sim;

/// <summary>General params and side params, read for one column.</summary>
public sealed class Params(OpenSWR.Data.Dat.GameDefinitions defs, int column)
{
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private int _column = column;

    /// <summary>
    /// When several entries share a ParamId, only the first one in definition order is kept, so
    /// later duplicates are ignored.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<uint, ParamTableEntry> _general =
        defs.GeneralParams.GroupBy(p => p.ParamId).ToDictionary(g => g.Key, g => g.First());

    private readonly System.Collections.Generic.Dictionary<uint, ParamTableEntry> _side =
        defs.SideParams.GroupBy(p => p.ParamId).ToDictionary(g => g.Key, g => g.First());

    /// <summary>The column the values are read from.</summary>
    public int Column => _column;

    /// <summary>General value of the column; columns outside 0..7 and unknown ids read 0.</summary>
    public int General(uint id)
    {
        int c = _column;
        // Columns outside 0..7 read 0 rather than indexing Values, so an out-of-range column
        // cannot throw here. Unknown ids also read 0.
        return c < 0 || c > 7 ? 0
            : _general.TryGetValue(id, out var p) ? p.Values[_column] : 0;
    }

    /// <summary>Side value at side[2*column+j]; non-Empire/Alliance owners read 0.</summary>
    public int Side(uint id, Owner side) =>
        side is Owner.Empire or Owner.Alliance && _side.TryGetValue(id, out var p)
            ? p.Values[2 * _column + (int)side - 1] : 0;
}

namespace OpenSWR.Sim;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The object commands offered for a selection of objects: which catalogue
/// ids an object supports and which remain across a mixed selection, where an
/// entry needs an operand object as its target, and how a chosen entry plus
/// the selection and the main selection's side becomes a <see
/// cref="Command"/>.
/// </summary>
/// <remarks>
/// An entry is enabled when Orders.Validate accepts Build(entry, side,
/// selection); a few entries stay enabled on specific refusals.
/// </remarks>
public static class ObjectCommands
{
    /// <summary>
    /// InfoEncyclopedia's id: any single selection.
    /// </summary>
    public const int Encyclopedia = 256;

    /// <summary>
    /// InfoStatus's id: a single selected object that is neither a fleet nor
    /// a system.
    /// </summary>
    public const int Status = 259;

    /// <summary>
    /// The entries that take an operand object.
    /// </summary>
    public static bool NeedsTarget(int id) =>
        id is 513 or 514 or 532 or 576;

    /// <summary>
    /// The ids an object supports.
    /// </summary>
    /// <remarks>
    /// mode selects a system's set; other objects ignore it.
    /// </remarks>
    public static int[] For(GameObject o, int mode = 0) =>
        o switch
        {
            Fleet => [513, 514, 516, 544, 545, 546, 547, 564, 512],
            Mission => [592],
            ManufacturingManager m => m.Kind switch
            {
                ManufacturingKind.Construction => [531, 532, 534, 528],
                ManufacturingKind.Ship => [531, 532, 534, 533, 529],
                _ => [531, 532, 534, 530],
            },
            StarSystem => GroupMode.Group(mode) switch
            {
                4 => [512, 532, 534],
                8 => [513, 514, 512],
                16 => [513, 514, 512, 544, 545, 546, 547, 564],
                64 => [592],
                _ => [],
            },
            _ when Family.Of(o.Type) is >= 20 and < 28 =>
                [513, 514, 516, 512, 515, 624],
            _ when Family.Of(o.Type) is >= 28 and < 32 =>
                [513, 514, 516, 512],
            _ when Family.Of(o.Type) is >= 16 and < 20 =>
                [513, 514, 516, 512],
            _ when Family.Of(o.Type) is >= 48 and < 60 =>
                [513, 514, 578, 576, 516, 577, 608, 609, 610, 611, 616],
            _ when Family.Of(o.Type) is >= 60 and < 64 =>
                [513, 514, 578, 576, 516, 577],
            _ when Family.Of(o.Type) is 32 =>
                [513, 514, 516],
            _ when Family.Of(o.Type) is > 32 and < 48 =>
                [512],
            _ => [],
        };

    /// <summary>
    /// The intersection of every selected object's set, in the first object's
    /// order.
    /// </summary>
    public static List<int> Intersect(IReadOnlyList<(GameObject, int)> selection)
    {
        // An empty selection offers no entries, which also keeps selection[0] from being read.
        if (selection.Count == 0)
            return [];

        // The first object's list fixes the order of the result, so selecting the same objects in
        // another order can reorder the rows.
        var ids = For(selection[0].Item1, selection[0].Item2).ToList();

        // For is called again for each id tested, which keeps this simple at the cost of
        // rebuilding each set; an id missing from any later object is dropped.
        foreach (var (o, mode) in selection.Skip(1))
            ids.RemoveAll(id => !For(o, mode).Contains(id));

        return ids;
    }

    /// <summary>
    /// A selected system, else the system containing the selected object.
    /// </summary>
    public static StarSystem? SystemOf(GameObject o) =>
        o as StarSystem ?? o.System;

    /// <summary>
    /// The command the client sends for entry id chosen with selection on
    /// side. The protocol's parameter form fixes by entry.
    /// </summary>
    public static Command Build(int id, Owner side,
        IReadOnlyList<(GameObject, int)> selection,
        GameObject? target = null, string? text = null) => new(id, side)
        {
            Targets = selection.Select(s => (s.Item1, s.Item2)).ToList(),
            ArgRef = id is (>= 544 and <= 547) or 564 or 624 && target is null
                ? SystemOf(selection[0].Item1) : target,
            Fields = id switch {
            // Entries with two argument fields.
            528 or 529 or 530 => new uint[2],
            // Entries with three argument fields.
            576 or 577 => new uint[3],
            _ => [],
        },
            Text = text,
        };

    /// <summary>The entries for an object panel with their marks.</summary>
    public static List<CommandRow> Rows(GameState game, Owner side,
        IReadOnlyList<(GameObject, int)> selection)
    {
        // Each row runs a full Orders.Validate, so a panel costs one validation per shared entry.
        var rows = Intersect(selection)
            .Select(id => new CommandRow(id, Enabled(game, side, id, selection),
                Checked(id, selection)))
            .ToList();

        // These two rows are appended after the shared entries whatever the intersection holds, so
        // they appear even when no other entry survives.
        rows.Add(new(Encyclopedia, selection.Count == 1, false));
        // Status is refused for systems and fleets even when exactly one object is selected.
        rows.Add(new(Status, selection.Count == 1 &&
            selection[0].Item1 is not (StarSystem or Fleet), false));

        return rows;
    }

    /// <summary>
    /// A check mark names the state the command moves its objects into, so a
    /// selection yields one only when all are in it.
    /// </summary>
    static bool Checked(int id, IReadOnlyList<(GameObject, int)> selection) =>
        id is >= 608 and <= 611 &&
        selection.All(s => s.Item1 is Character c && c.CommandKind == id - 608);

    /// <summary>
    /// Whether entry id would validate for side over this selection; its first
    /// object is the main object.
    /// </summary>
    public static bool Enabled(GameState game, Owner side, int id, IReadOnlyList<(GameObject, int)> selection)
    {
        // Build reads selection[0] for system-bound entries, so an empty selection must return
        // here first.
        if (selection.Count == 0)
            return false;

        // Each entry is tested by building its order with no operand, so entries that need a
        // target are refused for that reason and are let through by the switch below.
        var result = Orders.Validate(game, Build(id, side, selection));

        // A passing order enables the entry before the refusal exceptions are considered.
        if (result.Success)
            return true;

        // These refusals still leave the entry enabled.
        return id switch
        {
            513 or 514 =>
                result == new OrderResult(1, 34) || result == new OrderResult(64, 32),
            532 =>
                result == new OrderResult(1, 34),
            576 =>
                result == new OrderResult(64, 146) &&
                    MissionEligibility.TypesForTeam(game, side, Agents(selection, side), []).Count > 0,
            _ => false,
        };
    }

    /// <summary>
    /// A selected system contributes its own existing agents of the 48 to 59 family owned by side;
    /// a selected agent counts whatever its owner; anything else contributes none.
    /// </summary>
    static List<Agent> Agents(IReadOnlyList<(GameObject, int)> selection, Owner side) =>
        selection
            .SelectMany(s => s.Item1 is StarSystem t
                ? t.Contents.OfType<Agent>().Where(a =>
                    a.Owner == side && a.Existing &&
                    Family.Of(a.Type) is >= 48 and < 60)
                : s.Item1 is Agent agent ? new[] { agent } : [])
            .ToList();

    /// <summary>
    /// Whether command c must pass the confirmation dialog before it is sent:
    /// a valid order of a confirming entry, and for entry 513 only when the
    /// main object sits in a system seen blockaded by its own owner.
    /// </summary>
    public static bool NeedsConfirm(GameState game, Owner side, Command c,
        IReadOnlyList<(GameObject, int)> selection) =>
        c.Type is 512 or 513 or 514 or 531 or 578 or 592 &&
            Orders.Validate(game, c).Success &&
            (c.Type != 513 || selection.Count > 0 &&
            selection[0].Item1.Container is StarSystem d &&
            Knowledge.See(game, d, side) is { Blockade: true } s &&
            s.Owner == selection[0].Item1.Owner);
}

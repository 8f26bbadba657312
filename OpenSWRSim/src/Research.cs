using OpenSWR.Data;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>§2.14 — research.</summary>
public static class Research
{
    /// <summary>
    /// Any k other than 0 or 1 maps to 0x29; LineOf is the inverse and throws for other families.
    /// </summary>
    public static uint FacilityFamily(int k) => k switch { 0 => 0x28, 1 => 0x2a, _ => 0x29 };

    /// <summary>
    /// The enum value is used directly as an index into the three-element per-line arrays.
    /// </summary>
    public static int Line(ManufacturingKind kind) => (int)kind;

    public static IEnumerable<SdRecord> Candidates(GameState game, Owner side, uint f) =>
        game.Definitions.SdFiles.SelectMany(x => x.Records)
            .Where(r => r.Common.ProducerFamilyMin <= f && f < r.Common.ProducerFamilyMax
                      && r.Has(SdField.ResearchCost) && r.Common.Unk04 != 0
                      && r.Get(side == Owner.Alliance ? SdField.AvailableAlliance : SdField.AvailableEmpire) != 0);

    public static List<SdRecord> Buildable(GameState game, Owner side, uint f)
    {
        var order = game.Sides[side].ResearchOrder[LineOf(f)];
        // Includes every candidate at or below the current order for that line.
        return Candidates(game, side, f).Where(r => r.Get(SdField.ResearchRequiredLevel) <= order).ToList();
    }

    private static int LineOf(uint f) => f switch
    {
        0x28 => 0,
        0x2a => 1,
        0x29 => 2,
        _ => throw new ArgumentOutOfRangeException(nameof(f)),
    };

    // per owned system, count of facilities that are not suspended, by manager line; null if a manager is missing
    public static int[] AccrualSums(GameState game, Owner owner)
    {
        var sums = new int[3];
        foreach (var s in game.Systems.Where(s => s.Owner == owner))
        {
            // A single missing manager in any owned system cancels the whole accrual.
            if (s.Managers.Any(m => m == null)) return null;
            foreach (var m in s.Managers)
                sums[Line(m.Kind)] += Economy.Members(m).Count(f => !f.Suspended);
        }
        return sums;
    }

    public static void Accrue(GameState game, SideState side)
    {
        var sums = AccrualSums(game, side.Owner); if (sums == null) return;
        // Lines are updated in the order 0, 2, 1.
        foreach (var k in new[] { 0, 2, 1 }) SetPoints(game, side, k, side.ResearchPoints[k] + sums[k]);
    }

    public static void SetPoints(GameState game, SideState side, int k, int value)
    {
        if (side.ResearchPoints[k] == value) return;
        side.ResearchPoints[k] = value;
        Advance(game, side, k);
    }

    public static SdRecord? Next(GameState game, SideState side, int k)
    {
        var c = Candidates(game, side.Owner, FacilityFamily(k)).ToList();
        var max = c.Count == 0 ? 0 : c.Max(r => r.Get(SdField.ResearchRequiredLevel));
        SdRecord? n = null;
        // Levels are scanned upward from the current order; empty levels are skipped and the first
        // record found at the lowest level is taken.
        for (int o = side.ResearchOrder[k] + 1; o <= max && n == null; o++)
            n = c.FirstOrDefault(r => r.Get(SdField.ResearchRequiredLevel) == o);
        return n;
    }

    /// <summary>
    /// Example: cost 200 with a scale of 150 gives 300.
    /// </summary>
    public static int Cost(SideState side, SdRecord item) => item.Get(SdField.ResearchCost) * side.CostScale / 100;

    private static void Advance(GameState game, SideState side, int k)
    {
        var item = Next(game, side, k);
        // A next item with a family out of range or an unresolvable Ref stops the line without
        // marking it exhausted.
        if (item is { } && (Family.Of(item.Common.Ref) is not (>= 0x10 and < 0x40) || game.Definitions.Resolve(item.Common.Ref) == null))
            return;
        if (item == null) { side.ResearchExhausted[k] = true; return; }
        var cost = Cost(side, item);
        if (side.ResearchPoints[k] < cost) return;
        side.ResearchOrder[k] = item.Get(SdField.ResearchRequiredLevel);
        // Example: 500 points with costs of 300 then 250 buys the first level, leaves 200, and
        // stops.
        SetPoints(game, side, k, side.ResearchPoints[k] - cost);
    }
}

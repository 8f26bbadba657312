using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>
/// The computer side in single-player play. <c>Original</c> is the original behaviour, run by
/// <see cref="Ai.ComputerController"/>; <c>OpenSWR</c> is this port's own opponent,
/// <see cref="Ai.OpenSWRController"/>.
/// </summary>
public enum ComputerOpponent
{
    /// <summary>The original computer opponent.</summary>
    Original = 0,
    /// <summary>
    /// The values are stored settings, so their numbers should stay fixed.
    /// </summary>
    OpenSWR = 1,
}

/// <summary>
/// One recorded change: on <c>Day</c>, the value of kind <c>Kind</c> of object <c>Object</c> went from <c>Old</c> to <c>New</c>.
/// </summary>
public readonly record struct Fact(int Day, int Kind, uint Object, long Old, long New);

/// <summary>
/// The settings a game is started with.
/// </summary>
public sealed record GameSettings(
    Owner PlayerSide, int GalaxySize, int Difficulty, int VictoryFlag, int Seed,
    bool HeadToHead = false, ComputerOpponent Opponent = ComputerOpponent.Original)
{
    /// <summary>The settings column for this game: 7 in head-to-head play, otherwise chosen by the player's side and the difficulty.</summary>
    public int Column => HeadToHead ? 7 : 1 + 3 * ((int)PlayerSide - 1) + Difficulty;
}

/// <summary>
/// A flag for each of the two sides, <see cref="Alliance"/> and <see cref="Empire"/>.
/// Indexing by <see cref="Owner.None"/> gives false.
/// </summary>
public readonly record struct SideSet(bool Alliance, bool Empire)
{
    /// <summary>No side.</summary>
    public static readonly SideSet None = default;
    /// <summary>Both sides.</summary>
    public static readonly SideSet Both = new(true, true);

    /// <summary>
    /// None, and any other value, falls through to false without touching either flag.
    /// </summary>
    public bool this[Owner side] => side == Owner.Alliance ? Alliance : side == Owner.Empire && Empire;
    /// <summary>
    /// Owner.None leaves the set unchanged, which is why Only(None) is None.
    /// </summary>
    public SideSet With(Owner side, bool value) => side switch
    {
        Owner.Alliance => this with { Alliance = value },
        Owner.Empire => this with { Empire = value },
        _ => this,
    };

    /// <summary>The given side only. For <see cref="Owner.None"/> this is no side.</summary>
    public static SideSet Only(Owner side) => None.With(side, true);
}

/// <summary>
/// How many critical hits each of the six queues has accrued.
/// </summary>
public readonly record struct CriticalHitCounts(
    int ShieldRecharge, int WeaponRecharge, int TractorBeam, int Speed, int PrimaryHyperdrive, int BackupHyperdrive)
{
    /// <summary>The count for queue <paramref name="k"/> (0..5, in field order).</summary>
    public int this[int k] => k switch
    {
        0 => ShieldRecharge,
        1 => WeaponRecharge,
        2 => TractorBeam,
        3 => Speed,
        4 => PrimaryHyperdrive,
        5 => BackupHyperdrive,
        _ => throw new ArgumentOutOfRangeException(nameof(k)),
    };

    /// <summary>These counts with the count of queue <paramref name="k"/> replaced.</summary>
    public CriticalHitCounts With(int k, int value) => k switch
    {
        0 => this with { ShieldRecharge = value },
        1 => this with { WeaponRecharge = value },
        2 => this with { TractorBeam = value },
        3 => this with { Speed = value },
        4 => this with { PrimaryHyperdrive = value },
        5 => this with { BackupHyperdrive = value },
        _ => throw new ArgumentOutOfRangeException(nameof(k)),
    };
}

/// <summary>
/// Control of a system: its owner, and the sides that hold its support and its military.
/// </summary>
public readonly record struct SystemControl(Owner Owner, Owner Support, Owner Military);

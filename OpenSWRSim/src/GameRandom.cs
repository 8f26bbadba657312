namespace OpenSWR.Sim;

/// <summary>
/// The game's own PRNG, used for every gameplay random value. It is a Park-Miller style generator:
///     seed = 41358 × seed mod 2147483647
/// The seed is kept in [1, 0x7FFFFFFE].
///
/// <para>Every roll draws from this one shared generator, in a single sequence.
/// <see cref="Rand"/> is the basic draw. <see cref="Roll(int,string)"/> ("between 0 and k, can be negative"),
/// <see cref="Between(int,int,string)"/>, <see cref="Percent"/> and <see cref="Chance"/> build on it.
/// <see cref="State"/> is the seed. <see cref="Draws"/> counts how many times the generator has been stepped.</para>
/// </summary>
public sealed class GameRandom
{
    /// <summary>The current seed of the shared generator (the game's only PRNG state).</summary>
    public int State { get; private set; }

    /// <summary>How many times the generator has been stepped, in total.</summary>
    public long Draws { get; private set; }

    /// <summary>
    /// Opt-in call log: every <see cref="Rand"/> draw appends (site, n, result). It is null by
    /// default, so the per-draw hot path is unaffected. Turn it on to compare two runs trace by trace.
    /// </summary>
    public List<(string Site, int N, int Result)>? Trace { get; set; }

    /// <summary>
    /// Changing either constant changes every roll and breaks replay against recorded traces.
    /// </summary>
    private const long Modulus = 2147483647L;
    private const long Multiplier = 41358L;

    /// <summary>A generator whose state is given explicitly, e.g. taken from a trace, to replay any
    /// slice of a game exactly.</summary>
    public GameRandom(int seed)
    {
        // The upper bound is Modulus − 1, so a seed of 0 or 2147483647 is rejected; either would
        // make every later step return 0.
        if (seed is < 1 or > (int)(Modulus - 1)) throw new ArgumentOutOfRangeException(nameof(seed), "Seed must be in [1, 0x7FFFFFFE].");
        State = seed;
    }

    /// <summary>Restore a saved snapshot of the shared generator.</summary>
    internal void Restore(int state, long draws) { State = state; Draws = draws; }

    /// <summary>Step the shared generator: seed = 41358 × seed mod 2147483647, and return the seed.</summary>
    private int Step()
    {
        // The product is done in long because 41358 × 0x7FFFFFFE far exceeds int range; the
        // remainder is below the modulus and so fits back into int, and a nonzero seed stays
        // nonzero.
        State = (int)((Multiplier * State) % Modulus);
        Draws++;
        return State;
    }

    /// <summary>The basic draw: the next seed divided by (0x7FFFFFFE / <paramref name="n"/>).
    /// If <paramref name="n"/> ≤ 1, it returns 0 without stepping the generator.</summary>
    public int Rand(int n, string site = "")
    {
        // The divisor is 0x7FFFFFFE / n in integer division, so with n = 3 it is 715827882 and a
        // seed of 2000000000 gives 2. Skipping Step for n ≤ 1 keeps the sequence unchanged, so
        // callers must keep that case to stay in step with recorded games.
        int r = n <= 1 ? 0 : Step() / ((int)(Modulus - 1) / n);
        // Draws with n ≤ 1 are still logged although they do not move the generator.
        Trace?.Add((site, n, r));
        return r;
    }

    /// <summary>A random number between 0 and <paramref name="k"/>, which may be negative.</summary>
    public int Roll(int k, string site = "") =>
        k >= 0 ? Rand(k + 1, site) : -Rand(1 - k, site);

    /// <summary>A random number between <paramref name="lo"/> and <paramref name="hi"/>,
    /// assuming hi ≥ lo.</summary>
    public int Between(int lo, int hi, string site = "") => lo + Roll(hi - lo, site);

    /// <summary>A percentile roll: <see cref="Roll(int,string)"/> with k = 99.</summary>
    public int Percent(string site = "") => Roll(99, site);

    /// <summary>True when a percentile roll is below <paramref name="percent"/>.</summary>
    public bool Chance(int percent, string site = "") => Percent(site) < percent;
}

namespace OpenSWR.Sim;

/// <summary>Presentation randomness: same generator and draw function as the game's, but seeded from the clock rather than the game's fixed seed.</summary>
public sealed class UiRandom(Func<int>? seed = null)
{
    public static UiRandom Shared { get; } = new();
    private readonly Func<int> _seed = seed ?? CrtSeed;
    private GameRandom? _generator;
    public int State => _generator?.State ?? -1;
    /// <summary>Takes up a saved <see cref="State"/>; -1 (never seeded) leaves it to seed itself.</summary>
    internal void Restore(int state) { if (state < 0) _generator = null; else (_generator ??= new(1)).Restore(state, 0L); }
    public List<(string Site, int Range, int Value)>? Trace { get; set; }

    public int Rand(int n, string site = "")
    {
        // The generator is built lazily on the first draw that needs it, so draws with n of 1 or
        // less never seed it and State stays -1.
        if (n > 1 && _generator is null)
        {
            _generator = new(1);
            _generator.Restore(_seed(), 0L);
        }
        // Ranges of 1 or less always yield 0 and use no draw, yet are still traced.
        var value = n <= 1 ? 0 : _generator!.Rand(n);
        Trace?.Add((site, n, value));
        return value;
    }

    private static int CrtSeed()
    {
        // MSVC CRT-style rand() seeded from the current time; each draw yields 15 bits.
        uint state = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        int next() { state = unchecked(state * 214013u + 2531011u); return (int)(state >> 16) & 0x7FFF; }
        int seed;
        // Two products of 15-bit draws sum to at most 2 × 32767², which still fits in int; the
        // loop rejects int.MaxValue and draws again.
        do { seed = next() * next() + next() * next(); } while (seed == int.MaxValue);
        return seed;
    }
}

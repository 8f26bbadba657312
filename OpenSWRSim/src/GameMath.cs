namespace OpenSWR.Sim;

/// <summary>Shared integer helpers.</summary>
public static class GameMath
{
    /// <summary>Integer percentage, truncated toward zero.</summary>
    public static int Pct(int n, int p) => n * p / 100;
    /// <summary>
    /// Takes hi when lo exceeds hi.
    /// </summary>
    public static int Clamp(int v, int lo, int hi) => Math.Min(hi, Math.Max(lo, v));
    /// <summary>Ceiling division for positive operands.</summary>
    public static int CeilDiv(int a, int b) => (a + b - 1) / b;
}

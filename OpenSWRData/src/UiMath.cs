namespace OpenSWR.Data;

/// <summary>Proportional scrollbar thumb math.</summary>
public static class UiMath
{
    /// <summary>Compute thumb top and height for a scroll strip [top, bottom)
    /// with at least <paramref name="minLength"/> height.</summary>
    public static (float Top, float Length) Thumb(float top, float bottom,
        float minLength, int first, int visible, int total)
    {
        // The thumb takes travel * visible / total of the strip, but never less than minLength;
        // with travel 100, visible 10 and total 40 that is 25.
        float travel = bottom - top;
        float length = Math.Max(minLength, travel * visible / total);
        // The thumb top moves over travel - length; total == visible divides by zero here, so
        // callers need total > visible.
        return (top + (travel - length) * first / (total - visible), length);
    }

    /// <summary>Map a pointer y within the strip back to the first visible
    /// index.</summary>
    public static int FirstAt(float top, float bottom, float minLength,
        float y, int visible, int total)
    {
        float range = bottom - top - Thumb(top, bottom, minLength, 0, visible, total).Length;
        // range is the distance the top of the thumb can travel; when it is zero or negative the
        // list cannot scroll, so the first index is 0.
        return range <= 0 ? 0 : (int)Math.Round((y - top) / range * (total - visible));
    }
}

namespace OpenSWR.Data;

public static class DropDownLayout
{
    /// One combo-box drop-down: popup box + list viewport + per-row cell size.
    public readonly record struct Popup(
        float X, float Y, float Width, float Height,
        float ListX, float ListY, float ListWidth, float ListHeight,
        float CellWidth, float CellHeight);

    /// topBound/bottomBound are where the card sits on screen, in the same
    /// coordinates boxY is given in: the card's top inset, and its bottom edge
    /// less its bottom inset. A popup that would land below the bottom bound
    /// is placed above the box instead, and its list shrunk if it would then
    /// cross the top bound.
    public static Popup Of(
        float boxX,
        float boxY,
        float boxWidth,
        float boxHeight,
        int rowHeight,
        int rows,
        float topBound,
        float bottomBound)
    {
        // The extra 4 leaves a 2-pixel border on each side; 5 rows of 16 give 84.
        float height = rowHeight * rows + 4;
        var desired = boxY + boxHeight;

        // Flipping above only happens on overflow below, so a popup that fits always opens under
        // the box.
        if (desired + height > bottomBound)
        {
            desired = boxY - height;
            // Clipping trims the list from the top so the popup ends exactly at boxY; the height
            // can reach zero or below if the box itself sits above topBound.
            if (desired < topBound) { height -= topBound - desired; desired = topBound; }
        }

        // List and cell coordinates are relative to the popup, inset by the 2-pixel border.
        return new(
            boxX, desired, boxWidth, height,
            2, 2, boxWidth - 4, height - 4,
            boxWidth - 4, rowHeight);
    }
}

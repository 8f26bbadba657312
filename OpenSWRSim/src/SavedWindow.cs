namespace OpenSWR.Sim;

/// <summary>
/// One saved info-window record: the slot's kind, the window's object (by
/// holder index; −1 for the display options window) and its position. The
/// persisted kinds: 4 system, 5 sector (placements resolved by name at
/// reopen), 8 combat unit, 15 characters menu, 21 account, 22 display
/// options. Legacy save files used the original's raw kinds 0 and 1 for
/// those last two, so ApplyInterfaceState still accepts the pair.
/// </summary>
public sealed record SavedWindow(int Kind, int Index, int X, int Y, int Slot);

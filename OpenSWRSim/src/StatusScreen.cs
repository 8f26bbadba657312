namespace OpenSWR.Sim;

/// <summary>One left-column status row.</summary>
public readonly record struct StatusRow(
    int Label,
    string Value = "",
    int Text = 0,
    bool Colon = false);

/// <summary>One right-column status cell.</summary>
public readonly record struct StatusItem(
    int Id,
    int Picture,
    bool Gokres,
    int Text,
    string Value = "");

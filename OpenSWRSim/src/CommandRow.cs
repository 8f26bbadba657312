namespace OpenSWR.Sim;

/// <summary>An object panel entry with its enabled and check marks.</summary>
public readonly record struct CommandRow(int Id, bool Enabled, bool Checked);

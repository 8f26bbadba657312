namespace OpenSWR.Data.Mods;

/// <summary>A mod's mod.json: its id (the folder name), display name, version, the mods it needs before it and
/// those it cannot run with, its folder, and the galaxy picture it brings, if any.</summary>
public sealed record ModManifest(string Id, string Name, string Version, string[] Requires, string[] Conflicts,
    string Dir, string? GalaxyPicture = null);

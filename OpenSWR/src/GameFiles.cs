using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Data.Mods;
using Environment = System.Environment;

/// <summary>
/// Where the game is installed. The game's own folder holds STRATEGY.DLL and the GData files the
/// loader reads. A remembered folder skips the dialog on later runs, and the dialog itself is a plain
/// directory picker; the test harness can set the same value through OPENSWR_GAME_DIR.
///
/// Settings live where Godot's user:// points.
/// </summary>
public static class GameFiles
{
    public const string AppName = "Open-SWR";
    const string SettingsPath = "user://settings.cfg";

    public static bool IsGameDir(string dir) =>
        dir != "" && File.Exists(Path.Combine(dir, "STRATEGY.DLL"));

    /// <summary>An explicit folder, the environment override or a remembered folder, whichever is a
    /// game folder first; else ask.</summary>
    public static void Locate(Node owner, string explicitDir, Action<string> found, Action<string> status)
    {
        var settings = new ConfigFile();
        // A missing or unreadable file leaves the config empty, so the lookup falls back to "".
        settings.Load(SettingsPath);
        string remembered = (string)settings.GetValue("game", "dir", "");
        string env = Environment.GetEnvironmentVariable("OPENSWR_GAME_DIR") ?? "";

        // First match wins, else null.
        string chosen = new[] { explicitDir, env, remembered }.FirstOrDefault(IsGameDir);
        if (chosen != null) { found(chosen); return; }

        status("Select the folder of the original game (contains STRATEGY.DLL and GData).");
        var dialog = new FileDialog
        {
            FileMode = FileDialog.FileModeEnum.OpenDir,
            Access = FileDialog.AccessEnum.Filesystem,
            Title = "Original game folder",
        };
        // A folder without STRATEGY.DLL reopens the dialog, so nothing is remembered or reported
        // until a valid one is picked.
        dialog.DirSelected += selected =>
        {
            if (!IsGameDir(selected))
            {
                status($"STRATEGY.DLL not found in '{selected}'. Try again.");
                dialog.PopupCentered(new Vector2I(600, 400));
                return;
            }
            RememberGameDir(selected);
            found(selected);
        };
        // Cancelling reopens the dialog too; the only way out is choosing a game folder.
        dialog.Canceled += () => dialog.PopupCentered(new Vector2I(600, 400));
        owner.AddChild(dialog);
        dialog.PopupCentered(new Vector2I(600, 400));
    }

    public static string RememberedGameDir()
    {
        string env = Environment.GetEnvironmentVariable("OPENSWR_GAME_DIR");
        // An empty variable counts as unset and falls through to the saved folder.
        return env is { Length: > 0 } ? env : (string)Settings().GetValue("game", "dir", "");
    }

    public static void RememberGameDir(string dir)
    {
        var cfg = SettingsToWrite();
        if (cfg == null) return;                        // corrupt file — leave it alone for inspection
        // Stored with forward slashes whatever separator the dialog returned.
        cfg.SetValue("game", "dir", dir.Replace("\\", "/"));
        cfg.Save(SettingsPath);
    }

    static ConfigFile Settings()
    {
        var cfg = new ConfigFile();
        cfg.Load(SettingsPath);
        return cfg;
    }

    /// <summary>The saved settings for writing, or null if the file exists but cannot be parsed.</summary>
    /// <remarks>
    /// Failing to load must not read as an empty file, or a save after a failed load silently
    /// replaces the whole file with one key. A missing file is the normal first-run case.
    /// </remarks>
    public static ConfigFile SettingsToWrite()
    {
        var cfg = new ConfigFile();
        var error = cfg.Load(SettingsPath);
        // Any other load error returns null, and callers then skip the save entirely.
        return error == Error.Ok || error == Error.FileNotFound ? cfg : null;
    }

    // Mods live apart from the game folder: under user:// unless the environment or the settings
    // name another folder.
    public static string ModsDir()
    {
        string env = Environment.GetEnvironmentVariable("OPENSWR_MODS_DIR");
        if (env is { Length: > 0 }) return env;
        string dir = (string)Settings().GetValue("mods", "dir", "");
        return dir is { Length: > 0 } ? dir : ProjectSettings.GlobalizePath("user://mods");
    }

    /// <summary>Whether the environment picks the mods. The environment override takes precedence so
    /// the tests can run the game with a known set regardless of what the editor was left configured to.</summary>
    public static bool ModsFromEnvironment =>
        Environment.GetEnvironmentVariable("OPENSWR_MODS") != null;

    public static List<string> EnabledMods()
    {
        string env = Environment.GetEnvironmentVariable("OPENSWR_MODS");
        // Unlike the mods folder, an empty variable here still wins and parses as the list it
        // holds.
        if (env != null) return ModLoader.ParseList(env);
        return ModLoader.ParseList((string)Settings().GetValue("mods", "enabled", ""));
    }

    public static void SaveEnabledMods(IEnumerable<string> ids)
    {
        var cfg = SettingsToWrite();
        if (cfg == null) return;
        cfg.SetValue("mods", "enabled", string.Join(",", ids));
        cfg.Save(SettingsPath);
    }

    // The loaded definitions, keyed by the inputs that built them. The key covers the game folder,
    // the mod folder and the enabled list: changing any of them must rebuild.
    static (string key, GameDefinitions defs)? _definitions;

    public static void ForgetDefinitions()
    {
        _definitions = null;
        // Mod art is dropped together with the definitions so neither outlives the other.
        ModArt.Forget();
    }

    public static GameDefinitions Definitions(string gameDir)
    {
        var mods = EnabledMods();
        string modsDir = ModsDir();
        // Mod order is part of the key, so reordering the same mods also forces a reload.
        string key = gameDir + "|" + modsDir + "|" + string.Join(",", mods);
        if (_definitions is { } held && held.key == key) return held.defs;
        var defs = ModLoader.Load(gameDir, modsDir, mods);
        _definitions = (key, defs);
        return defs;
    }

    public static Image LoadBitmap(string gameDir, string module, ushort id)
    {
        // Only the current game folder reuses the modules Assets already holds; any other folder
        // reads its file afresh.
        bool game = gameDir == Assets.GameDir;
        var res = (game ? Assets.Module(module) : PeResources.Load(Path.Combine(gameDir, module)))
                  .Find(ResId.Bitmap, (ResId)id) ?? throw new FileNotFoundException($"Bitmap {id} not in {module}.");
        var image = new Image();
        // The resource holds a bare DIB, which needs a BMP header before Godot can decode it.
        image.LoadBmpFromBuffer(Dib.ToBmp(res.Data.Span));
        return image;
    }
}

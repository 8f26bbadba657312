/*
 * Holds the fixed layout tables for the main screen, together with its startup and toolbar
 * helpers. li sets up a game directory: it loads the definitions, then the map built from them,
 * and then either restores a save or starts a new game on a chosen side, running a demo afterwards
 * if one is requested. ToolbarButton and ManufactureOrder read state held elsewhere on the screen:
 * the advisor, the game definitions and the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Data.Mods;
using OpenSWR.Sim;
using Environment = System.Environment;

public partial class MainScreen : Node2D
{
    static readonly Vector2 LogicalSize = new Vector2(640, 480);

    /// <summary>Side backdrops: (key, image id, position, clip).</summary>
    static readonly (string key, ushort id, Vector2 at, Rect2 clip)[] Frames =
    {
        ("Alliance", 900,
            new Vector2(21, 25), new Rect2(55, 40, 485, 350)),
        ("Empire", 901,
            new Vector2(84, 27), new Rect2(120, 40, 480, 355)),
    };

    /// <summary>Top-display buttons: (button id, its .spt, frame, pressed, focused, position, lamp, glow).</summary>
    static readonly (int id, int spt, Rect2I frame, ushort pressed, ushort focused, Rect2I at, ushort lamp, ushort glow)[] Buttons =
    {
        (0x12D, 5377, new Rect2I(106, 408, 27, 16), 10002, 10001, new Rect2I(143, 434, 37, 24), 10016, 10015),
        (0x12E, 5378, new Rect2I(157, 407, 27, 15), 10004, 10003, new Rect2I(199, 434, 37, 24), 10018, 10017),
        (0x130, 5380, new Rect2I(209, 405, 27, 16), 10008, 10007, new Rect2I(253, 433, 34, 22), 10022, 10021),
        (0x12F, 5379, new Rect2I(258, 405, 27, 16), 10006, 10005, new Rect2I(412, 433, 34, 22), 10020, 10019),
        (0x131, 5381, new Rect2I(394, 405, 27, 16), 10010, 10009, new Rect2I(465, 434, 35, 24), 10024, 10023),
        (0x132, 5382, new Rect2I(446, 406, 27, 16), 10012, 10011, new Rect2I(519, 434, 37, 25), 10026, 10025),
        (0x133, 5376, new Rect2I(3, 355, 27, 41), 10014, 10013, new Rect2I(79, 192, 35, 57), 10028, 10027),
    };

    /// <summary>Message-window buttons and their sprites.</summary>
    static readonly (int id, int frame, int fx, int fy, ushort act, ushort lamp, int at, (ushort pressed, ushort lit) applySpt)[] MessageButtons =
    {
        (0x136, 32785, 1, 109, 10060, 10050, 110, (10040, 10030)),
        (0x137, 32791, 128, 134, 10061, 10051, 135, (10041, 10031)),
        (0x138, 32788, 16, 159, 10062, 10052, 160, (10042, 10032)),
        (0x139, 32786, 4, 184, 10063, 10053, 185, (10043, 10033)),
        (0x13A, 32787, 8, 209, 10064, 10054, 210, (10044, 10034)),
        (0x13B, 32790, 64, 234, 10065, 10055, 235, (10045, 10035)),
        (0x13C, 32792, 256, 259, 10066, 10056, 260, (10046, 10036)),
        (0x13D, 32818, 512, 284, 10067, 10057, 285, (10047, 10037)),
        (0x13E, 32789, 32, 309, 10068, 10058, 310, (10048, 10038)),
    };

    /// <summary>Message-group id to the alert-button row.</summary>
    static readonly Dictionary<int, int> AlertRows = new()
    {
        [369] = 1, [370] = 128,
        [371] = 16, [372] = 4,
        [373] = 8, [374] = 64,
        [375] = 256, [376] = 512,
        [377] = 32,
    };

    void li(string dir)
    {
        // An existing non-empty GameDir is kept, so the first directory passed in wins.
        if (Assets.GameDir == "")
            Assets.GameDir = dir;
        GameCursors.Install(this);
        // Definitions must load before anything else. On a mod load failure the error is shown and
        // the method returns, leaving _gameDir and the map unloaded and starting no game.
        try
        {
            _definitions = GameFiles.Definitions(dir);
        }
        catch (ModLoadException e)
        {
            _info.Text = "Mods not loaded: " + Environment.NewLine + e.Message;
            return;
        }
        _gameDir = dir;
        _map.Load(dir, _definitions);

        // A save path takes precedence over Settings, and side 0 is shown before the save is read.
        if (LoadPath != null)
        {
            ShowSide(0, false);
            LoadFrom(LoadPath);
        }
        else
        {
            // Side 1 is chosen when Settings names the Empire or OPENSWR_DEMO_SIDE is "E".
            // Otherwise side 0 is used, including when Settings is null: with Settings null and
            // the variable "E", the result is 1.
            ShowSide(Settings?.PlayerSide == OpenSWR.Sim.Owner.Empire
                     || Environment.GetEnvironmentVariable("OPENSWR_DEMO_SIDE") == "E"
                ? 1 : 0, false);
            StartGame(Settings);
        }
        // The demo runs after either path, but only when DemoDays is positive.
        if (DemoDays > 0)
            Demo();
    }

    /// <summary>The Top-display buttons, with the advisor's glow applied.</summary>
    (int id, bool visible, bool glow) ToolbarButton(int id)
    {
        (bool Play, bool Alert)? row = _advisor?.Row(id);
        // When the advisor supplies a row, its Play flag sets visibility and its Alert flag sets
        // the glow.
        if (row is { } r)
            return (id, r.Play, r.Alert);

        // Without an advisor or a row, only ids 0x113 and 0x114 are visible, and no button glows.
        return (id, id is 0x113 or 0x114, false);
    }

    /// <summary>A manufacturing manager's current job.</summary>
    string ManufactureOrder(ManufacturingManager m)
    {
        // Only the first queued order is reported.
        var queued = m.Orders.FirstOrDefault();

        // An empty queue, or a type that does not resolve to a family, yields an empty string.
        if (queued == null || _game.Definitions.Resolve(queued.Type) is not {} family)
            return "";

        return _map.DisplayName(family.Common);
    }
}

/*
 * Builds a mod settings screen entirely in code, listing the mod packs found on disk as rows the
 * player can switch on and off and reorder. `_rows` holds the screen's state: `Rebuild` redraws
 * the list from it after each move, while checkbox toggles write into it without a redraw. `Save`
 * writes the enabled ids in row order and then calls `Check`, which reloads definitions from the
 * saved file and reports success or the errors in colour. Both the Back button and Escape call the
 * `Back` callback.
 */
using OpenSWR.Data.Mods;

using Godot;

using System;
using System.Collections.Generic;
using System.Linq;

// Settings screen for mods: which mod packs are on, and their load order.
public partial class ModsScreen : Control
{
    /// <summary>
    /// when empty, `Check` skips loading definitions and reports the enabled list without trying it
    /// </summary>
    public string GameDir { get; set; } = "";
    /// <summary>
    /// called by the Back button and by Escape; when null, both do nothing
    /// </summary>
    public Action Back { get; set; }

    // the packs on disk in load order (enabled packs first), each with
    // whether it is enabled. The row index doubles as the order index
    private readonly List<(ModManifest M, bool On)> _rows = new();
    private VBoxContainer _list;
    private Label _result;

    public override void _Ready()
    {
        Size = new Vector2(640, 480);
        AddChild(new ColorRect { Color = new Color(0.06f, 0.07f, 0.1f, 1), Size = Size });
        AddChild(new Label { Text = "Mods", Position = new Vector2(24, 14), Size = new Vector2(592, 30), HorizontalAlignment = HorizontalAlignment.Center,
            LabelSettings = new LabelSettings { FontSize = 22 } });
        string note = $"Mods folder: {GameFiles.ModsDir()}. Changes apply to the next new game; saves need the mods they were played with.";
        if (GameFiles.ModsFromEnvironment) note += " OPENSWR_MODS is set and overrides this list.";
        AddChild(new Label { Text = note, Position = new Vector2(24, 46), Size = new Vector2(592, 36), AutowrapMode = TextServer.AutowrapMode.WordSmart,
            LabelSettings = new LabelSettings { FontSize = 11, FontColor = new Color(0.7f, 0.7f, 0.7f) } });
        var scroll = new ScrollContainer { Position = new Vector2(24, 102), Size = new Vector2(592, 184) };
        AddChild(scroll);
        _list = new VBoxContainer { CustomMinimumSize = new Vector2(580, 0) };
        scroll.AddChild(_list);
        var result = new ScrollContainer { Position = new Vector2(24, 296), Size = new Vector2(592, 136) };
        AddChild(result);
        _result = new Label { CustomMinimumSize = new Vector2(580, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart,
            LabelSettings = new LabelSettings { FontSize = 11 } };
        result.AddChild(_result);
        AddChild(Button("Save", new Vector2(404, 440), Save));
        AddChild(Button("Back", new Vector2(516, 440), () => Back?.Invoke()));

        // rows for the packs on disk. Enabled packs lead the list, in the
        // file's order; disabled packs follow
        var ids = ModLoader.Available(GameFiles.ModsDir());
        var enabled = GameFiles.EnabledMods();
        foreach (string id in enabled)
            _rows.Add((ids.FirstOrDefault(m => m.Id == id)
                       ?? new ModManifest(id, id + " (not found)", "", Array.Empty<string>(), Array.Empty<string>(), ""), true));
        foreach (var m in ids.Where(m => !enabled.Contains(m.Id)))
            _rows.Add((m, false));
        Rebuild();
        Check();
    }

    private static Button Button(string text, Vector2 at, Action pressed)
    {
        var b = new Button { Text = text, Position = at, Size = new Vector2(100, 28) };
        b.Pressed += pressed;
        return b;
    }

    private void Rebuild()
    {
        // `QueueFree` frees the old rows at the end of the frame, so they share `_list` with the
        // new rows until then
        foreach (Node child in _list.GetChildren())
            child.QueueFree();
        if (_rows.Count == 0)
            _list.AddChild(new Label { Text = "No mods found. Put each mod in its own folder (with a mod.json) in the mods folder." });
        for (int i = 0; i < _rows.Count; i++)
        {
            // each closure gets its own copy of the index; it refers to a position in `_rows`, so
            // every move must rebuild to rebind the buttons
            int at = i;
            (ModManifest m, bool on) = _rows[i];
            var row = new HBoxContainer();
            var check = new CheckBox { ButtonPressed = on, Text = $"{m.Name}  ({m.Id} {m.Version})", CustomMinimumSize = new Vector2(500, 0) };
            // updates the tuple in place without a rebuild, since the checkbox already shows its
            // own state
            check.Toggled += v => _rows[at] = (_rows[at].M, v);
            row.AddChild(check);
            // Up is disabled on the first row and Down on the last, so `Move` never indexes past
            // either end
            var up = new Button { Text = "Up", Disabled = i == 0 };
            up.Pressed += () => Move(at, -1);
            var down = new Button { Text = "Down", Disabled = i == _rows.Count - 1 };
            down.Pressed += () => Move(at, +1);
            row.AddChild(up);
            row.AddChild(down);
            _list.AddChild(row);
        }
    }

    private void Move(int i, int dir)
    {
        (_rows[i], _rows[i + dir]) = (_rows[i + dir], _rows[i]);
        Rebuild();
    }

    private void Save()
    {
        // only enabled ids are written, in row order; disabled packs are not recorded and reappear
        // after the enabled ones next time
        GameFiles.SaveEnabledMods(_rows.Where(r => r.On).Select(r => r.M.Id));
        Check();
    }

    // check the saved set of mods as a new game would load them, and report
    // the result. Drops the cached definitions first
    private void Check()
    {
        // read back from the file, so the report describes the saved set rather than unsaved
        // checkbox changes
        var enabled = GameFiles.EnabledMods();
        // drops the cache so that `Definitions` loads the mods again instead of returning an
        // earlier result
        GameFiles.ForgetDefinitions();
        try
        {
            if (GameDir != "") GameFiles.Definitions(GameDir);
            _result.Text = enabled.Count == 0
                ? "No mods enabled: the original game data."
                : "Active mods load cleanly: " + string.Join(", ", enabled) + ".";
            _result.LabelSettings.FontColor = new Color(0.6f, 1f, 0.6f);
        }
        catch (ModLoadException e)
        {
            _result.Text = "Active mods (" + string.Join(", ", enabled)
                + ") have errors; no new game starts until they are fixed or disabled:\n" + string.Join("\n", e.Errors);
            _result.LabelSettings.FontColor = new Color(1f, 0.5f, 0.5f);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _result.Text = "Active mods (" + string.Join(", ", enabled) + ") cannot be loaded: " + e.Message;
            _result.LabelSettings.FontColor = new Color(1f, 0.5f, 0.5f);
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is InputEventKey { Pressed: true, Keycode: Key.Escape })
        {
            // marks Escape as handled so no other node also acts on it
            GetViewport().SetInputAsHandled();
            Back?.Invoke();
        }
    }
}

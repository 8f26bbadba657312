using System;
using System.IO;
using System.Linq;
using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;
using Environment = System.Environment;

/// <summary>
/// Asks for the game the first time and remembers where it is. The game's files belong to
/// whoever bought it, so they are read from their install rather than included with the game.
///
/// It hands the folder it accepted back through <see cref="Started"/>; whatever starts the game
/// from there is up to the caller.
/// </summary>
public partial class Launcher : Control
{
    LineEdit _path;
    Label _status;
    Button _start;
    FileDialog _dialog;
    public Action<string> Started { get; set; }
    /// <summary>The folder to open on; blank opens on OPENSWR_GAME_DIR or the remembered one.</summary>
    public string GameDir { get; set; } = "";

    public override void _Ready()
    {
        Size = new Vector2(640, 480);

        // A rectangle over the whole screen paints the backdrop behind everything else.
        AddChild(new ColorRect
        {
            Color = new Color(0.08f, 0.09f, 0.12f),
            AnchorRight = 1, AnchorBottom = 1,
        });

        var box = new VBoxContainer { Position = new Vector2(40, 40), Size = new Vector2(560, 400) };
        box.AddThemeConstantOverride("separation", 12);
        AddChild(box);

        box.AddChild(Text("Open-SWR", 28));
        box.AddChild(Text("Open-SWR needs the files of your own copy of the original 1998 game. " +
                          "Pick the game's folder: the one that holds STRATEGY.DLL and the GData " +
                          "folder with the .DAT files.", 12));

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        box.AddChild(row);
        row.AddChild(_path = new LineEdit { SizeFlagsHorizontal = SizeFlags.ExpandFill,
                                            PlaceholderText = "Game folder" });
        _path.AddThemeFontSizeOverride("font_size", 12);
        _path.TextChanged += _ => Check();
        var browse = new Button { Text = "Browse..." };
        browse.AddThemeFontSizeOverride("font_size", 12);
        // The dialog is created later in _Ready, but it exists by the time this button can be
        // pressed.
        browse.Pressed += () => _dialog.PopupCentered(new Vector2I(560, 380));
        row.AddChild(browse);

        box.AddChild(_status = Text("", 12));

        box.AddChild(DisplayRow());
        box.AddChild(OpponentRow());
        box.AddChild(ChatRow());

        box.AddChild(_start = new Button { Text = "Start", CustomMinimumSize = new Vector2(120, 32),
                                           SizeFlagsHorizontal = SizeFlags.ShrinkBegin });
        _start.AddThemeFontSizeOverride("font_size", 14);
        _start.Pressed += Start;

        _dialog = new FileDialog { FileMode = FileDialog.FileModeEnum.OpenDir,
                                   Access = FileDialog.AccessEnum.Filesystem,
                                   Title = "Original game folder" };
        // The chosen folder replaces the text; setting Text from code does not raise TextChanged,
        // so Check is called here.
        _dialog.DirSelected += dir => { _path.Text = dir; Check(); };
        AddChild(_dialog);

        _path.Text = GameDir != "" ? GameDir : GameFiles.RememberedGameDir();
        // Only with the folder accepted, a set OPENSWR_FRONT_DEMO variable or a --list-ids user
        // argument starts the game without waiting for a click.
        if (Check() && (Environment.GetEnvironmentVariable("OPENSWR_FRONT_DEMO") is { Length: > 0 } ||
                        Array.IndexOf(OS.GetCmdlineUserArgs(), "--list-ids") >= 0))
            Callable.From(Start).CallDeferred();
    }

    private static HBoxContainer DisplayRow()
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        var caption = new Label { Text = "Display:" };
        caption.AddThemeFontSizeOverride("font_size", 12);
        row.AddChild(caption);
        var pick = new OptionButton();
        pick.AddThemeFontSizeOverride("font_size", 12);
        foreach (var size in FrontSettings.Resolutions)
            pick.AddItem($"{size.X} × {size.Y} window");
        pick.AddItem("Fullscreen");
        var at = Array.IndexOf(FrontSettings.Resolutions, FrontSettings.Resolution);
        // With no saved fullscreen and a saved resolution that is not in the list, index 3 is
        // picked, so the list is taken to hold at least four sizes.
        pick.Selected = FrontSettings.Fullscreen ? FrontSettings.Resolutions.Length : at >= 0 ? at : 3;
        pick.ItemSelected += i =>
        {
            // The Fullscreen item is added after every resolution, so its index equals the length
            // of the list.
            FrontSettings.Fullscreen = i == FrontSettings.Resolutions.Length;
            // A fullscreen choice keeps the last window resolution, so switching back to a window
            // can still use it.
            if (!FrontSettings.Fullscreen)
                FrontSettings.Resolution = FrontSettings.Resolutions[i];
            FrontSettings.ApplyWindow(pick.GetWindow());
            FrontSettings.Save();
        };
        row.AddChild(pick);
        return row;
    }

    private static HBoxContainer OpponentRow()
    {
        return Choice("Computer opponent:", new[] { "Original", "OpenSWR" },
            FrontSettings.Opponent == ComputerOpponent.OpenSWR ? 1 : 0,
            i => FrontSettings.Opponent = i == 1 ? ComputerOpponent.OpenSWR : ComputerOpponent.Original);
    }

    private static HBoxContainer ChatRow()
    {
        return Choice("Computer chat:", new[] { "On", "Off" },
            FrontSettings.ComputerChat ? 0 : 1, i => FrontSettings.ComputerChat = i == 0);
    }

    /// <summary>A label, then a drop-down over <paramref name="items"/>; <paramref name="pick"/>
    /// reports the chosen index and the setting is written straight away.</summary>
    private static HBoxContainer Choice(string text, string[] items, int selected, Action<int> pick)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        var caption = new Label { Text = text };
        caption.AddThemeFontSizeOverride("font_size", 12);
        row.AddChild(caption);
        var choice = new OptionButton();
        choice.AddThemeFontSizeOverride("font_size", 12);
        foreach (var item in items)
            choice.AddItem(item);
        choice.Selected = selected;
        // The choice is saved as soon as it changes, with no separate confirm step.
        choice.ItemSelected += i => { pick((int)i); FrontSettings.Save(); };
        row.AddChild(choice);
        return row;
    }

    private static Label Text(string text, int size)
    {
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.Word,
                                CustomMinimumSize = new Vector2(560, 0) };
        label.AddThemeFontSizeOverride("font_size", size);
        return label;
    }

    /// <summary>What stops <paramref name="dir"/> being the folder Open-SWR runs on: the missing
    /// file a player can put right, or <c>null</c> to accept it.</summary>
    static string MissingFile(string dir)
    {
        var needed = new[] { "COMMON.DLL", "GOKRES.DLL", "REBDLOG.DLL", "TEXTCOMM.DLL", "TEXTSTRA.DLL",
                             Path.Combine("GData", "C3POACT.SPT"), Path.Combine("GData", "IMP22ACT.SPT") };
        // Returns the first missing name in the listed order, as a path relative to the folder;
        // null when every file is present.
        return Array.Find(needed, f => !File.Exists(Path.Combine(dir, f)));
    }

    /// <summary>What the launcher shows against <paramref name="dir"/>, or <c>null</c> when it
    /// passes every check.</summary>
    public static string Problem(string dir)
    {
        // Checked in this order so the player sees the first thing to put right; a blank or
        // whitespace-only path never reaches the file system.
        string problem = dir == "" ? "No folder chosen."
                       : !Directory.Exists(dir) ? "This folder does not exist."
                       : !GameFiles.IsGameDir(dir) ? "STRATEGY.DLL is not in this folder."
                       : !Directory.Exists(Path.Combine(dir, "GData")) ? "The GData folder is missing."
                       : MissingFile(dir) is { } missing ? missing + " is missing from this folder." : null;

        if (problem is null)
        {
            // Opening the data is what the game then does, so read everything now: a copy with some
            // of it missing or damaged stops here, rather than halfway through a later game.
            try { GameDefinitions.Load(dir); }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
            { problem = "The game data cannot be read: " + e.Message; }
        }
        return problem;
    }

    /// <summary>
    /// Runs on every keystroke in the path field, so each edit reloads the game data once the files
    /// are all present.
    /// </summary>
    bool Check()
    {
        string problem = Problem(_path.Text.Trim());
        _status.Text = problem ?? "Game files found.";
        _status.AddThemeColorOverride("font_color",
            problem is null ? new Color(0.5f, 1f, 0.5f) : new Color(1f, 0.5f, 0.45f));
        // Start stays disabled until a folder passes every check, and Start checks again because
        // the files may change in between.
        _start.Disabled = problem is not null;
        return problem is null;
    }

    void Start()
    {
        // Start can also be reached from _Ready without a click, so the folder is checked again
        // here.
        if (!Check()) return;
        var dir = _path.Text.Trim();
        // The folder is remembered only after it passes the checks, and before Started runs.
        GameFiles.RememberGameDir(dir);
        Started?.Invoke(dir);
    }
}

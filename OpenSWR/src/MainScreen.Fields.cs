using System.Collections.Generic;
using Godot;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

/// <summary>The running game: the star map with assets over it (the strip's frame art as the
/// overlay), centring, side cycling, and the time display.</summary>
public partial class MainScreen : Node2D
{
    /// <summary>Set before switching to this scene: the folder of game files ("" = none).</summary>
    [Export] public string GameDir { get; set; } = "";

    /// <summary>
    /// Keyed by frame number; several keys can share one texture, so each entry carries its own
    /// region within the sheet.
    /// </summary>
    private readonly Dictionary<ushort, (Texture2D Texture, Rect2I Region)> _frames = new();   // av_init's .frm sheets, cut per icon
    private Dictionary<uint, SptAction> _script = new();       // the Analyze sequences the .det walk cues
    private string _gameDir = "";   // the game's folder, kept for the graphics the whole run
    private int _galaxySize = 1;    // the menu's size multiplier (sp_config gsetting; 1..6)
    /// <summary>
    /// Fixed at three entries, one per class; an entry stays at its default until that class has
    /// produced something.
    /// </summary>
    internal readonly SdRecord[] LastProduct = new SdRecord[3];  // upKeep()'s externally visible last product per class
    private readonly Queue<GameMessage> _events = new();   // beg_msg's message queue: shown on return to the map
    private string _message = "";
    private List<GameObject> _battleUnits = new();  // btl_flytacsim's live list: the engagement's participating units
    /// <summary>
    /// Strikes wait here rather than resolving on arrival, so none takes effect before the next day
    /// change.
    /// </summary>
    private readonly List<GameMessage> _waitingStrikes = new();  // dow_strik's waitingStrks: incoming strikes, resolved at the next day change
    private readonly List<StrikeResultWindow> _strikeWindows = new();  // WYSTRIKE's outcome windows, shown on return to the map
    private string _titleText = ""; // the title lines
    private int _filter = 128;      // map_state's resource filter, from the Map switch
    private readonly Dictionary<int, FrontButton> _messageButtons = new();  // beg_msg's per-priority message controls
    /// <summary>
    /// Keyed by int rather than by enum so the map can be saved as it stands.
    /// </summary>
    private readonly Dictionary<int, bool> _silent = new();  // the message-driven music fade state per priority (int-keyed for the save)

    /// <summary>
    /// Starts at level 2; SpeedRect shows this value.
    /// </summary>
    private int _speed = 2;          // the speed cel level: SpeedRect is its scrollbar
}

using System;
using System.Collections.Generic;
using Godot;
using OpenSWR.Data;
using OpenSWR.Sim;
using FileAccess = Godot.FileAccess;

/* The options panel: six save slots, the volume sliders, the music switch and the
 * tactical display toggles, with restart, back and exit along the bottom. */

public partial class OptionsScreen : Control
{
    private const string SlotsPath = "user://saves/slots.cfg";
    private static readonly Color On = new(0f, 1f, 0f);
    private static readonly Color Off = new(0f, 0.5019608f, 0f);

    /// <summary>The Tactical layer's on/off toggles: button id, button top, label top, label text and the option.</summary>
    private static readonly (int Id, int Y, int LabelY, int Text, DisplayOption Option)[] Tactical =
    [
        (0xA1, 311, 313, 0x101F, DisplayOption.Starfield),
        (0xA2, 337, 340, 0x1020, DisplayOption.Planet),
        (0xA3, 365, 367, 0x1021, DisplayOption.Pyrotechnics),
        (0xA4, 392, 394, 0x1022, DisplayOption.HighDetailModels),
        (0xA6, 419, 421, 0x1024, DisplayOption.Holocube)
    ];

    /// <summary>Whether a game is running.</summary>
    public bool InGame { get; set; }
    public bool FromTactical { get; set; }
    /// <summary>Saves the game and says which side it is for.</summary>
    public Func<string, Owner?>? Save { get; set; }
    public Action<string>? Load { get; set; }
    public Action? Restart { get; set; }
    public Action? Return { get; set; }
    public Action? Exit { get; set; }
    public Action? MusicChanged { get; set; }

    /// <summary>The side the game belongs to; only its button bitmaps differ.</summary>
    public Owner Side { get; set; } = OpenSWR.Sim.Owner.Alliance;
    public Dictionary<int, FrontButton> Controls { get; } = [];
    private readonly ConfigFile _slots = new();
    private Error _slotsLoad;
    private readonly LineEdit[] _names = new LineEdit[6];

    /// <summary>Set once a save succeeds, so leaving afterwards doesn't ask.</summary>
    private bool _savedThisVisit;

    /// <summary>The save slots are in user:// rather than res:// (which is read-only after export).</summary>
    private static string SlotFile(int i) => $"user://saves/slot{i}.json";

    public override void _Ready()
    {
        // the panel covers the whole screen
        Size = new Vector2(640, 480);

        _slotsLoad = _slots.Load(SlotsPath);

        /* Each slot row sits 42px below the last: save button, name box, load button. */
        for (int n = 1; n <= 6; n++)
        {
            // Copied per iteration so each button's lambda keeps its own slot number rather than
            // sharing n.
            int slot = n;
            // Row tops run 81, 123, 165, 207, 249, 291 for slots 1 to 6; the emblem in _Draw uses
            // the same formula.
            int y = 81 + 42 * (n - 1);
            // Saving is disabled outside a game and when the panel was opened from the tactical
            // layer, since both InGame and FromTactical are read here at _Ready; set them before
            // adding the panel to the tree.
            Add(110 + n, new() { Up = Assets.Bitmap(10046), Down = Assets.Bitmap(10047), DisabledImage = Assets.Bitmap(10048), Disabled = !InGame || FromTactical },
                34, y, 42, 20, 0x1010, () => SaveSlot(slot));
            /* The name box: black background, white text. AddChild before
               Size so the theme's line height doesn't size it first. */
            LineEdit name = new() { Position = new Vector2(119, y), Editable = InGame && !FromTactical, MaxLength = 40,
                    PlaceholderText = Assets.Comm(0x101C), Text = SlotName(slot) };
            StyleBoxFlat box = new() { BgColor = Colors.Black };
            box.ContentMarginLeft = 2;
            name.AddThemeStyleboxOverride("normal", box);
            name.AddThemeStyleboxOverride("focus", box);
            name.AddThemeStyleboxOverride("read_only", box);
            name.AddThemeColorOverride("font_color", Colors.White);
            name.AddThemeColorOverride("font_uneditable_color", Colors.White);
            name.AddThemeFontOverride("font", Assets.Font(10));
            name.AddThemeFontSizeOverride("font_size", Assets.FontSize(10));
            AddChild(_names[n - 1] = name);
            // Setting the size after AddChild keeps the 20px height from being replaced by the
            // theme's line height.
            name.Size = new Vector2(160, 20);
            // Enabled only when the slot file exists; DoSave enables it once a save succeeds.
            Add(120 + n, new() { Up = Assets.Bitmap(10049), Down = Assets.Bitmap(10050), DisabledImage = Assets.Bitmap(10051), Disabled = !Occupied(slot) },
                287, y, 41, 20, 0x1011, () => LoadSlot(slot));
        }

        /* The music and sound volume sliders. */
        AddSlider(0x8D, 392, 130, 10052, 0x1012, FrontSettings.MusicVolume, v => FrontSettings.MusicVolume = FrontSettings.ToAttenuation(v));
        AddSlider(0x8E, 392, 190, 10053, 0x1013, FrontSettings.Volume, v => FrontSettings.Volume = FrontSettings.ToAttenuation(v));

        // the music switch
        Add(0x99, new() { Up = Assets.Bitmap(10040), CheckedImage = Assets.Bitmap(10041), DisabledImage = Assets.Bitmap(10042), Toggle = true, Checked = FrontSettings.MusicOn },
                352, 76, 19, 35, null, () =>
                {
                    // Reads the button's state after it has toggled itself, so the setting follows
                    // the switch.
                    FrontSettings.MusicOn = Controls[0x99].Checked;
                    FrontSettings.Save();
                    MusicChanged?.Invoke();
                    QueueRedraw();
                });

        foreach (var toggle in Tactical)
        {
            DisplayOption option = toggle.Option;
            Add(toggle.Id, new() { Up = Assets.Bitmap(10043), CheckedImage = Assets.Bitmap(10044), DisabledImage = Assets.Bitmap(10045), Toggle = true, Checked = FrontSettings.Display(option) },
                357, toggle.Y, 35, 22, null, () =>
                {
                    // The setting is flipped rather than read from the button, so it and the
                    // button's checked state are assumed to start in step.
                    FrontSettings.SetDisplay(option, !FrontSettings.Display(option));
                    FrontSettings.Save();
                    QueueRedraw();
                });
        }

        Add(0x91, new() { Up = Assets.Bitmap(10035), Down = Assets.Bitmap(10036) }, 76, 381, 42, 42, 0x1014, RestartGame);
        /* Back is only enabled in a game; its bitmaps depend on where the panel was
           opened from and on the side. */
        ushort back = FromTactical ? (ushort)10026 : Side == OpenSWR.Sim.Owner.Alliance ? (ushort)10023 : (ushort)10020;
        Add(0x90, new() { Up = Assets.Bitmap(back), Down = Assets.Bitmap((ushort)(back + 1)), DisabledImage = Assets.Bitmap((ushort)(back + 2)), Disabled = !InGame }, 162, 382, 42, 42, 0x1015, () =>
                  {
                      // Settings are saved before leaving, even though each slider and switch
                      // already saved on change.
                      FrontSettings.Save();
                      Return?.Invoke();
                  });
        Add(0x8F, new() { Up = Assets.Bitmap(10038), Down = Assets.Bitmap(10039) }, 248, 381, 42, 42, 0x1018, () => Exit?.Invoke());
    }

    private FrontButton Add(int id, FrontButton b, int x, int y, int w, int h, int? tooltip, Action command)
    {
        b.Place(x, y, w, h);
        if (tooltip is {} tip)
            b.TooltipText = Assets.Tip(Assets.Comm(tip));
        b.Command = command;
        // A second Add with the same id replaces the lookup entry, but both buttons stay children.
        Controls[id] = b;
        AddChild(b);
        return b;
    }

    private void AddSlider(int id, int x, int y, ushort track, int tooltip, int attenuation, Action<int> set) =>
        AddChild(new FrontSlider
        {
            Position = new(x, y), Size = new(201, 54), ThumbSize = new(11, 47),
            Track = Assets.Bitmap(track), Thumb = Assets.Bitmap(10054),
            TooltipText = Assets.Tip(Assets.Comm(tooltip)),
            Value = FrontSettings.ToSlider(attenuation),
            Name = $"Slider{id:X}",
            Changed = v => { set(v); FrontSettings.Apply(); FrontSettings.Save(); }
        });

    private bool Occupied(int slot) => FileAccess.FileExists(SlotFile(slot));

    /// <summary>
    /// A stale entry for a slot whose file is gone is ignored, so the box shows empty.
    /// </summary>
    private string SlotName(int slot) => Occupied(slot) ? (string)_slots.GetValue($"slot{slot}", "name", "") : "";

    private void SaveSlot(int slot)
    {
        /* Overwriting an occupied slot asks first, unless a new name was typed for
         * a slot that has an entry. */
        if (Occupied(slot))
        {
            // A slot file with no entry in slots.cfg always asks; one with an entry asks only when
            // the name box still shows the stored name, so typing a new name overwrites without
            // asking.
            if (!_slots.HasSection($"slot{slot}") || _names[slot - 1].Text == SlotName(slot))
            {
                Assets.Confirm(this, Assets.Dialog(0x11DE) + "\n" + Assets.Dialog(0x11DF), () => DoSave(slot));
                return;
            }
        }
        DoSave(slot);
    }

    private void DoSave(int slot)
    {
        // A null result, whether from no Save handler or a failed save, leaves the slot list, the
        // name box and the load button untouched.
        if (Save?.Invoke(SlotFile(slot)) is not Owner side)
        {
            // With no recorded error the failure passes silently.
            if (MainScreen.LastSaveError is {} failure)
                Assets.Confirm(this, "Save failed: " + failure, () => { });
            return;
        }

        /* The slot keeps the trimmed name and the side. */
        string name = _names[slot - 1].Text.Trim();
        _slots.SetValue($"slot{slot}", "name", name);
        _slots.SetValue($"slot{slot}", "side", (int)side);
        // The slot list is written back only if it loaded or did not exist yet; after any other
        // load error the in-memory copy lacks the other slots' entries and would overwrite them.
        if (_slotsLoad is Error.Ok or Error.FileNotFound)
            _slots.Save(SlotsPath);

        _names[slot - 1].Text = name;
        Controls[120 + slot].Disabled = false;
        _savedThisVisit = true;
        QueueRedraw();
    }

    private void LoadSlot(int slot)
    {
        /* Leaving an unsaved game asks first. */
        if (InGame && !_savedThisVisit)
            Assets.Confirm(this, Assets.Dialog(0x11DC) + "\n" + Assets.Dialog(0x11DD), () => Load?.Invoke(SlotFile(slot)));
        else
            Load?.Invoke(SlotFile(slot));
    }

    private void RestartGame()
    {
        // Settings are saved before the confirm, so they persist even if the restart is cancelled.
        FrontSettings.Save();
        if (InGame && !_savedThisVisit)
            Assets.Confirm(this, Assets.Dialog(0x11DA) + "\n" + Assets.Dialog(0x11DB), () => Restart?.Invoke());
        else
            Restart?.Invoke();
    }

    public override void _Draw()
    {
        Texture2D panel = Assets.Bitmap(20002);
        DrawTextureRect(panel, new(0, 0, 640, 480), false);
        DrawLog.Bitmap(this, panel, new(0, 0, 640, 480));
        Color green = new(0, 1, 0);

        /* The section headings. */
        {
            Assets.DrawText(this, new(58, 37, 241, 21), Assets.Comm(0x1028), 7, green, TextFormat.CentredRow);
            Assets.DrawText(this, new(362, 37, 241, 21), Assets.Comm(0x1026), 7, green, TextFormat.CentredRow);
            Assets.DrawText(this, new(363, 273, 239, 21), Assets.Comm(0x1027), 7, green, TextFormat.CentredRow);
        }

        /* The credit line along the bottom. */
        Assets.DrawText(this, new(25, 437, 310, 18), Assets.Comm(0x100C) + "Open-SWR", 10, Colors.Black, TextFormat.CentredRow);

        /* The side's emblem beside each slot that has an entry. */
        for (int slot = 1; slot <= 6; slot++)
            if (Occupied(slot) && _slots.HasSection($"slot{slot}"))
            {
                // A missing side value defaults to 1.
                Texture2D dude = Assets.Bitmap((int)_slots.GetValue($"slot{slot}", "side", 1) == (int)OpenSWR.Sim.Owner.Alliance ? (ushort)10055 : (ushort)10056);
                DrawTextureRect(dude, new(85, 81 + 42 * (slot - 1) + 2, 26, 19), false);
                DrawLog.Bitmap(this, dude, new(85, 81 + 42 * (slot - 1) + 2, 26, 19));
            }

        // Labels are bright green when on and dim green when off, for both the music switch and
        // the display toggles.
        Color music = FrontSettings.MusicOn ? On : Off;
        Assets.DrawText(this, new(376, 79, 183, 33), Assets.Comm(0x1025), 7, music, TextFormat.Row);
        Assets.DrawText(this, new(581, 79, 31, 33), Assets.Comm(FrontSettings.MusicOn ? 0x1031 : 0x1032), 7, music, TextFormat.Row);

        foreach (var toggle in Tactical)
        {
            bool on = FrontSettings.Display(toggle.Option);
            Color colour = on ? On : Off;
            Assets.DrawText(this, new(394, toggle.LabelY, 183, 16), Assets.Comm(toggle.Text), 7, colour, TextFormat.Wrap);
            Assets.DrawText(this, new(577, toggle.LabelY, 31, 16), Assets.Comm(on ? 0x1031 : 0x1032), 7, colour, TextFormat.Wrap);
        }
    }
}

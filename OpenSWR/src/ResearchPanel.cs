/*
 * Builds a read-only text summary of one side's research from a GameState: for each family its
 * points, level, accrual, next level's cost and unlocks, and what is buildable, then the side's
 * research missions. Open stores the game, side and naming function, shows the panel and builds
 * the text. Refresh does nothing while the panel is hidden or before Open has supplied a game, so
 * callers can invoke it at any time. HandleKey hides the panel on Escape and reports whether it
 * took the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

/// <summary>Read-only research screen: accrual sources, completed items,
/// the next level's cost and what it unlocks, what is buildable, and the
/// research-mission roster. Nothing here accrues points — points come only
/// from the accrual timer and research missions.</summary>
public partial class ResearchPanel : Control
{
    private readonly Label _text = new();
    private GameState _game;
    private Owner _side;
    /// <summary>
    /// Until Open supplies a naming function, records show as "#" plus their string id.
    /// </summary>
    private Func<SdCommon, string> _name = (SdCommon c) => "#" + c.StringId;

    /// <summary>
    /// Family is the index into the accrual sums, ResearchPoints, ResearchOrder and
    /// ResearchExhausted; array order sets display order, so family 2 prints before family 1.
    /// </summary>
    private static readonly (int Family, string Label, string SourceName)[] Lines = new[]
    {
        (0, "SHIP", "shipyards"),
        (2, "TROOP", "training facilities"),
        (1, "FACILITY", "construction yards"),
    };

    public override void _Ready()
    {
        AddChild(new ColorRect { Color = new Color(0, 0, 0, 0.8f), Size = Size,
            MouseFilter = MouseFilterEnum.Ignore });
        _text.Position = new Vector2(4, 2);
        _text.Size = Size - new Vector2(8, 4);
        _text.AddThemeFontSizeOverride("font_size", 8);
        _text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        AddChild(_text);
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
    }

    public void Open(GameState game, Owner side, Func<SdCommon, string> name)
    {
        _game = game;
        _side = side;
        _name = name;
        Visible = true;
        Refresh();
    }

    public bool HandleKey(Key key)
    {
        // Returns false for any key while hidden and for any key but Escape, so the caller can
        // pass the key on.
        if (!Visible || key != Key.Escape) return false;
        Visible = false;
        return true;
    }

    public void Refresh()
    {
        if (!Visible || _game == null) return;
        SideState side = _game.Sides[_side];
        int[] accrual = Research.AccrualSums(_game, _side);
        var text = new List<string>
        {
            $"RESEARCH  {_side}   day {_game.Day}   cost scale {side.CostScale}", "",
        };
        foreach (var (family, label, source) in Lines)
        {
            uint facility = Research.FacilityFamily(family);
            // A null accrual array marks accrual as blocked for every family line.
            string acc = accrual == null ? "accrual blocked (a system lacks a manager)"
                : $"+{accrual[family]} per accrual ({source})";
            text.Add($"{label}  points {side.ResearchPoints[family]}   level {side.ResearchOrder[family]}   {acc}");
            SdRecord next = Research.Next(_game, side, family);
            if (next != null)
            {
                // The value at offset 40 is the record's research order; unlocks are the
                // candidates sharing it, e.g. next order 3 lists every candidate whose value there
                // is 3.
                int order = (int)next.U32At(40);
                int cost = Research.Cost(side, next);
                var unlocks = Research.Candidates(_game, _side, facility)
                    .Where(r => r.U32At(40) == order).Select(r => _name(r.Common));
                // Remaining points are clamped at zero, e.g. cost 50 with 70 points shows 0 to go.
                text.Add($"  next level {order}: cost {cost} ({Math.Max(0, cost - side.ResearchPoints[family])} to go) unlocks {string.Join(", ", unlocks)}");
            }
            else text.Add(side.ResearchExhausted[family] ? "  exhausted: every item researched" : "  nothing left to research");
            text.Add("  buildable: " + string.Join(", ", Research.Buildable(_game, _side, facility).Select(r => _name(r.Common))));
            text.Add("");
        }
        text.Add("RESEARCH MISSIONS");
        var missions = _game.Missions.Where(m => m.Owner == _side && m.Kind == 83u && !m.Destroyed).ToList();
        if (missions.Count == 0) text.Add("  none");
        foreach (Mission m in missions)
            text.Add($"  {_name(m.Record.Common)}: {string.Join(", ", m.Members.Select(a =>
                a is Character c ? _name(c.Definition.Common) : _game.Definitions.Resolve(a.Type) is SdRecord t ? _name(t.Common) : $"{a.Type:X8}"))}   phase {m.Phase}");
        text.Add("");
        text.Add("read-only: points come from the accrual timer and research missions   Esc close");
        _text.Text = string.Join("\n", text);
        // The label is resized to the panel after each rebuild.
        _text.Size = Size - new Vector2(8, 4);
    }
}

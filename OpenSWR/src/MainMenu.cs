/*
 * Builds a fixed 640x480 front-end menu from resource bitmaps and connects each button either to
 * local state (galaxy size, difficulty, victory mode) or to callbacks the host assigns. Add places
 * each control, registers it by numeric id in Controls and parents it. Animated also enrolls
 * buttons with a shared timer that steps their frames. Galaxy size is set through the lever or the
 * three bay buttons, and Bay keeps the two in step. _Draw paints the background, highlights the
 * current bay and labels the victory mode, while StartAs packs the current choices into
 * GameSettings.
 */
using System;
using System.Collections.Generic;
using Godot;
using OpenSWR.Data;
using OpenSWR.Sim;

public partial class MainMenu : Control
{
	/// <summary>
	/// Holds 1 to 3; lever notch n gives size 3 - n, so notch 0 means size 3.
	/// </summary>
	private int _galaxySize = 1;
	private int _difficulty;
	/// <summary>
	/// Is 1 or 2 here and is passed to GameSettings as 0 or 1.
	/// </summary>
	private int _victory = 1;
	private Timer _timer;
	
	private readonly List<AnimatedButton> _animated = [];
	private Lever _lever;
	private FrontButton[] _radio = [];

	public Dictionary<int, FrontButton> Controls { get; } = [];

	public System.Action<GameSettings> Start { get; set; }
	public System.Action Load { get; set; }
	public System.Action Exit { get; set; }
	public System.Action Credits { get; set; }

	public override void _Ready()
	{
		Size = new(640f, 480f);
		
		_lever = Add(106, new Lever
			{
				Rest = [Assets.Bitmap(10001, "COMMON.DLL"), Assets.Bitmap(10002, "COMMON.DLL"), Assets.Bitmap(10003, "COMMON.DLL")],
				Between = [Assets.Bitmap(10014, "COMMON.DLL"), Assets.Bitmap(10015, "COMMON.DLL")]
			},
			242, 271, 44, 47, 4097, 8000, () => SetSize(3 - _lever.Notch));
		Add(107, new FrontButton(), 290, 293, 24, 21, 4111, null, () => Bay(1));
		Add(108, new FrontButton(), 326, 293, 24, 21, 4110, null, () => Bay(2));
		Add(109, new FrontButton(), 362, 293, 24, 21, 4109, null, () => Bay(3));
		
		Animated(101, 11031, 15, 10007, 437, 307, 62, 55, 4098, 8004,
			() => StartAs(OpenSWR.Sim.Owner.Alliance));
		Animated(102, 11001, 15, 10009, 153, 308, 62, 55, 4099, 8004,
			() => StartAs(OpenSWR.Sim.Owner.Empire));

		_radio =
		[
			Animated(110, 11061, 30, 11273, 61, 41, 51, 36, 4103, 8004, () => SetDifficulty(0), true),
			Animated(111, 11091, 30, 11275, 124, 40, 49, 36, 4104, 8004, () => SetDifficulty(1), true),
			Animated(112, 11121, 30, 11274, 187, 41, 45, 36, 4105, 8004, () => SetDifficulty(2), true)
		];
		// Matches the default _difficulty of 0 so the first drawn state agrees with the field.
		_radio[0].Checked = true;
		
		Add(113, new FrontButton
		{
			Up = Assets.Bitmap(10158, "COMMON.DLL"),
			Down = Assets.Bitmap(10159, "COMMON.DLL"),
			CheckedImage = Assets.Bitmap(10159, "COMMON.DLL"),
			Toggle = true
		}, 305, 333, 42, 30, 4106, 8004, () =>
		{
			// The toggle's checked state picks victory mode 2, and the redraw updates the label
			// drawn in _Draw.
			_victory = Controls[113].Checked ? 2 : 1;
			QueueRedraw();
		});
		
		Animated(104, 11241, 15, 10013, 411, 232, 40, 37, 4101, 8004, () => Load?.Invoke());
		Animated(105, 11181, 30, 10011, 536, 393, 63, 64, 4102, 8002, () => Exit?.Invoke());
		
		Add(115, new FrontButton
		{
			Up = Assets.Bitmap(11271, "COMMON.DLL"),
			Down = Assets.Bitmap(11272, "COMMON.DLL")
		}, 459, 242, 33, 28, 4107, 8004, () => Credits?.Invoke());
		
		Animated(103, 11151, 30, 10005, 67, 381, 51, 61, 4100, 8001, null);
		
		AddChild(_timer = new()
		{
			WaitTime = 0.066,
			Autostart = true
		});
		// Every animated button advances one frame about every 66 ms, including the one created
		// with no command.
		_timer.Timeout += () => _animated.ForEach(a => a.Step());
	}

	private T Add<T>(
		int id,
		T control,
		int x, int y, int w, int h,
		int tooltip,
		ushort? sound,
		System.Action command)
		where T : FrontButton
	{
		control.Place(x, y, w, h);
		control.TooltipText = Assets.Tip(Assets.Comm(tooltip));
		control.Sound = sound.HasValue ? Assets.Wave(sound.Value, "COMMON.DLL") : null;
		control.Command = command;
		Controls[id] = control;
		AddChild(control);
		return control;
	}
	
	private AnimatedButton
		Animated(int id, ushort first, int count, ushort still, int x, int y, int w, int h, int tooltip, ushort sound,
			System.Action command, bool radio = false)
	{
		var button = Add(id, new AnimatedButton
		{
			Frames = Assets.Frames(first, count),
			Down = Assets.Bitmap(still, "COMMON.DLL"),
			CheckedImage = radio ? Assets.Bitmap(still, "COMMON.DLL") : null
		}, x, y, w, h, tooltip, sound, command);
		_animated.Add(button);
		return button;
	}

	private void SetSize(int size)
	{
		_galaxySize = size;
		QueueRedraw();
	}

	private void Bay(int size)
	{
		// Returning early avoids replaying the lever sound when the chosen bay is already current.
		if (size == _galaxySize) return;
		// Uses the inverse of the lever mapping, so size 2 puts the lever at notch 1.
		_lever.SetPosition(3 - size);
		Assets.PlaySound(_lever.Sound);
		SetSize(size);
	}

	private void SetDifficulty(int difficulty)
	{
		_difficulty = difficulty;
		// Unchecks the other radio buttons so exactly one difficulty shows as selected.
		for (var i = 0; i < _radio.Length; i++) _radio[i].Checked = i == difficulty;
	}

	private void StartAs(Owner side)
	{
		// Godot's integer RandRange includes both ends, so the seed lies between 1 and
		// int.MaxValue - 1.
		var seed = GD.RandRange(1, int.MaxValue - 1);
		Start?.Invoke(new(side, _galaxySize, _difficulty, _victory - 1, seed, false, FrontSettings.Opponent));
	}

	public override void _Draw()
	{
		DrawTextureRect(Assets.Bitmap(20001, "COMMON.DLL"),
			new(0f, 0f, 640f, 480f), false);
		if (DrawLog.On) DrawLog.Bitmap(this, Assets.Bitmap(20001, "COMMON.DLL"), new(0f, 0f, 640f, 480f));

		// Any size other than 1 or 2 falls through to the third bay at x 362, matching the bay
		// buttons' positions.
		var (id, x) = _galaxySize switch
		{
			1 => (10019, 290),
			2 => (10018, 326),
			_ => (10017, 362)
		};
		DrawTextureRect(Assets.Bitmap((ushort)id, "COMMON.DLL"),
			new(x, 293f, 24f, 21f), false);
		if (DrawLog.On) DrawLog.Bitmap(this, Assets.Bitmap((ushort)id, "COMMON.DLL"), new(x, 293f, 24f, 21f));
		
		// Labels the victory mode with one of two text resources chosen by _victory.
		Assets.DrawText(this, new(271f, 374f, 110f, 14f),
			Assets.Comm(_victory == 1 ? 4192 : 4193),
			10, colour: new(0f, 1f, 0f), TextFormat.CentredRow);
	}
}

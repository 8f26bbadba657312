using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Advisor;

namespace OpenSWR;

/// <summary>
/// One advisor picture: plays its queued commands one after another, a tick per sprite frame
/// period, and once it has played one asks <see cref="Idle"/> for the next when the queue is empty.
/// </summary>
public partial class AdvisorDisplay : Node2D
{
    private readonly Queue<AdvisorCommand> _queue = new();
    private AdvisorCommand? _current;
    private Texture2D? _texture;
    private AudioStreamPlayer? _voice;
    private double _time;

    public Func<AdvisorCommand>? Idle { get; set; }

    public void Enqueue(AdvisorCommand command) => _queue.Enqueue(command);

    /// <summary>Drops the queue and interrupts the running command.</summary>
    public void Flush()
    {
        _queue.Clear();
        if (_current != null) _current.Interrupted = true;
        _voice?.Stop();
    }

    public void Show(Texture2D texture)
    {
        _texture = texture;
        QueueRedraw();
    }

    public void Say(AudioStream? voice)
    {
        if (voice == null) return;
        if (_voice == null) AddChild(_voice = new AudioStreamPlayer());
        _voice.Stream = voice;
        _voice.Play();
    }

    public bool Saying => _voice?.Playing == true;

    public override void _Process(double delta)
    {
        for (_time += delta; _time >= SpriteDll.FramePeriodMs / 1000.0; _time -= SpriteDll.FramePeriodMs / 1000.0)
        {
            if (_current != null && !_current.Tick(this)) continue;
            _current = _queue.Count > 0 ? _queue.Dequeue() : _current != null ? Idle?.Invoke() : null;
            _current?.Start(this);
        }
    }

    public override void _Draw()
    {
        if (_texture == null) return;
        var rect = new Rect2(Vector2.Zero, _texture.GetSize());
        DrawTextureRect(_texture, rect, false);
        DrawLog.Bitmap(this, _texture, rect);
    }
}

/// <summary>A step an <see cref="AdvisorDisplay"/> plays; Tick says when it is done.</summary>
public abstract class AdvisorCommand
{
    /// <summary>Set by <see cref="AdvisorDisplay.Flush"/>: the command should end at its next tick.</summary>
    public bool Interrupted { get; set; }

    public abstract void Start(AdvisorDisplay display);

    public abstract bool Tick(AdvisorDisplay display);
}

/// <summary>One picture held for a number of ticks; <c>finished</c> runs when it ends uninterrupted.</summary>
public sealed class StillCommand(Texture2D texture, int ticks, Action? finished = null) : AdvisorCommand
{
    private int _left = ticks;

    public override void Start(AdvisorDisplay display) => display.Show(texture);

    public override bool Tick(AdvisorDisplay display)
    {
        if (Interrupted) return true;
        if (--_left > 0) return false;
        finished?.Invoke();
        return true;
    }
}

/// <summary>An animation with its voice: a frame per tick, done when both have run out.</summary>
public sealed class ClipCommand(Texture2D[] frames, AudioStream? voice) : AdvisorCommand
{
    private int _frame;

    public override void Start(AdvisorDisplay display)
    {
        display.Show(frames[0]);
        display.Say(voice);
    }

    public override bool Tick(AdvisorDisplay display)
    {
        if (Interrupted) return true;
        if (++_frame < frames.Length) display.Show(frames[_frame]);
        return _frame >= frames.Length && !display.Saying;
    }
}

/// <summary>An advisor sprite module's pictures, clips and voices as Godot resources.</summary>
public sealed class AdvisorSprites(SpriteDll dll)
{
    private readonly Dictionary<ushort, Texture2D> _bitmaps = [];

    public SpriteDll Dll { get; } = dll;

    /// <summary>The module's file name, for the draw log.</summary>
    public string? Module { get; set; }

    public Texture2D Bitmap(ushort id)
    {
        if (_bitmaps.TryGetValue(id, out var hit)) return hit;
        var b = Dll.Bitmap(id);
        var tex = _bitmaps[id] = Assets.Texture(b, SpriteDll.TransparentIndex);
        if (Module != null) DrawLog.Register(tex, Module, id, new Vector2I(b.Width, b.Height), SpriteDll.TransparentIndex);
        return tex;
    }

    /// <summary>Clip <paramref name="rcId"/> with its voice wave taken from <paramref name="voices"/>.</summary>
    public ClipCommand Clip(ushort rcId, AdvisorSprites? voices)
    {
        var clip = Dll.Clip(rcId);
        var f = Dll.ClipFrames(clip);
        var frames = f.Frames.Select((p, i) =>
        {
            var tex = Assets.Texture(new IndexedBitmap(f.Width, f.Height, p, f.Palette), SpriteDll.TransparentIndex);
            // Frame 0 is the clip's bitmap; frame i is drawn from its delta sprite (type 302) BaseBitmap + i.
            if (Module != null) DrawLog.Register(tex, Module, (ushort)(clip.BaseBitmap + i), new Vector2I(f.Width, f.Height), SpriteDll.TransparentIndex, i == 0 ? 2 : 302);
            return tex;
        }).ToArray();
        return new ClipCommand(frames, clip.VoiceWave == 0 ? null : voices?.Wave(clip.VoiceWave));
    }

    public AudioStream? Wave(ushort id) => Dll.Wave(id) is { } w ? AudioStreamWav.LoadFromBuffer(w) : null;
}

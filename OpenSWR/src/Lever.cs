using Godot;
using System;

/// <summary>
/// A three-notch lever. Each press moves one notch, reversing direction at either end.
/// </summary>
public partial class Lever : FrontButton
{
    /// <summary>Rest pose for notches 0..2.</summary>
    public Texture2D[] Rest { get; set; } = Array.Empty<Texture2D>();
    /// <summary>Transition frame between notch i and i + 1.</summary>
    public Texture2D[] Between { get; set; } = Array.Empty<Texture2D>();
    public int Notch { get; private set; } = 2;
    private int _direction = -1;
    private int _from = 2;

    public void SetPosition(int position)
    {
        Notch = _from = position;
        if (position == 0) _direction = 1;
        if (position == 2) _direction = -1;
        QueueRedraw();
    }

    protected override void OnPress()
    {
        // Reverses at an end: at notch 2 going +1, it flips to -1 and moves to 1.
        if (Notch + _direction is < 0 or > 2) _direction = -_direction;
        _from = Notch;
        Notch += _direction;
        // The lever acts on press, not release, so releasing outside does not cancel it.
        Command?.Invoke();
    }

    /// <summary>
    /// Replaces the base release, so Toggle and Command are not applied again; the lever returns to
    /// its rest pose.
    /// </summary>
    protected override void OnRelease(bool inside) => _from = Notch;

    protected override Texture2D Current() =>
        _from == Notch ? Rest[Notch] : Between[Math.Min(_from, Notch)];
}

using Godot;

namespace OpenSWR;

/// <summary>
/// Shows one picture and hands the follow-up commands it builds to a second
/// display.  It finishes once those commands report that they are done, or
/// when it is interrupted.
/// </summary>
public sealed class RelayCommand : AdvisorCommand
{
    private readonly Texture2D _texture;
    private readonly AdvisorDisplay _secondary;
    private readonly Func<Action, IEnumerable<AdvisorCommand>> _secondaryCommands;
    private bool _secondaryDone;

    public RelayCommand(Texture2D texture, AdvisorDisplay secondary, Func<Action, IEnumerable<AdvisorCommand>> secondaryCommands)
    {
        _texture = texture;
        _secondary = secondary;
        _secondaryCommands = secondaryCommands;
    }

    public override void Start(AdvisorDisplay display)
    {
        display.Show(_texture);
        // The callback passed to the builder is the only thing that sets _secondaryDone, so the
        // follow-up commands must call it when they finish, or this command runs until
        // interrupted.
        foreach (AdvisorCommand c in _secondaryCommands(() => _secondaryDone = true))
            _secondary.Enqueue(c);
    }

    /// <summary>
    /// Finishes as soon as either is true. The follow-up commands already queued on the second
    /// display are left there.
    /// </summary>
    public override bool Tick(AdvisorDisplay display) => Interrupted || _secondaryDone;
}

using Godot;

/// <summary>A button that runs its command once on press, then repeats it
/// while held.</summary>
public partial class RepeatButton : FrontButton
{
    private Timer _timer;

    protected override void OnPress()
    {
        Command?.Invoke();
        if (_timer == null)
        {
            // The timer is made once on first press and reused, so repeated presses never add more
            // children.
            _timer = new Timer { WaitTime = 0.5 };
            // A tick fires the command only while the press is still held over the button; sliding
            // off pauses repeats without stopping the timer.
            _timer.Timeout += () => { if (Held && Inside) Command?.Invoke(); };
            AddChild(_timer);
        }
        _timer.Start();
    }

    protected override void OnRelease(bool inside) => _timer?.Stop();
}

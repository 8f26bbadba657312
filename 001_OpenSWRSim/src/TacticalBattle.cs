using System;
using System.Linq;

namespace OpenSWR.Sim;

/// <summary>One shot fired in a tactical battle.</summary>
public readonly record struct TacticalShot(int Turn, int Kind, TacticalUnit From, TacticalUnit To, double Value);

#region Camera

/// <summary>Third-person camera state for the tactical view (yaw/pitch/field-of-view, full 360 degrees of yaw, pitch clamped).</summary>
public sealed class TacticalCamera
{
    private readonly TacticalBattle _b;

    public const int ZoomIn = 1;
    public const int ZoomOut = 2;
    public const int RotateLeft = 3;
    public const int RotateRight = 4;
    public const int TiltUp = 5;
    public const int TiltDown = 6;
    public const int ResetView = 7;
    public const int Remember = 8;
    public const int ResetSubject = 9;

    internal TacticalCamera(TacticalBattle battle) { _b = battle; Reset(); }

    /// <summary>Horizontal angle of the camera around the local ship.</summary>
    public int Yaw { get; private set; }
    /// <summary>Vertical angle of the camera (0 is level, positive is above).</summary>
    public int Pitch { get; private set; }
    /// <summary>Tangent of the half-angle of the visible field.</summary>
    public double Field { get; private set; }
    /// <summary>Zoom level; also sets the step (clamped to 1..5) of the rotate and tilt ops.</summary>
    public int Zoom { get; private set; } = 5;
    /// <summary>The unit the camera is centred on, null to track the local ship.</summary>
    public TacticalUnit Subject { get; private set; }
    /// <summary>The free-orbit follow camera, null when framing the local battle.</summary>
    public FollowCamera Follow { get; private set; }

    /// <summary>Distance from the local ship to the camera when framing the local battle.</summary>
    public double Distance => 1.7 * _b.Size;

    // fresh view from the local side of the battle.
    private void Reset() { Pitch = 30; Yaw = _b.Local == 0 ? -30 : 150; Field = 0.2; Subject = null; }

    /// <summary>Carries out a camera operation given by the constants <see cref="ZoomIn"/> ... <see cref="ResetSubject"/>.</summary>
    public void Operate(int op, TacticalUnit modeSubject = null)
    {
        // While a follow camera is active only zoom and reset ops apply; rotate, tilt and remember
        // return without effect, and zoom changes the follow field, not Field or Zoom.
        if (Follow != null)
        {
            switch (op)
            {
                case ZoomIn:  Follow.Field = Math.Max(0.005, Follow.Field * 0.9); return;
                case ZoomOut: Follow.Field = Math.Min(0.2, Follow.Field * 1.1); return;
                case ResetView: break;
                // Resetting the subject under a follow camera first performs a full ResetView,
                // which drops the follow camera, then falls through to set the subject.
                case ResetSubject: Operate(ResetView); break;
                default: return;
            }
        }
        // The rotate and tilt step in degrees equals the zoom level clamped to 1..5, so a
        // zoomed-in camera turns more finely; Zoom itself is not clamped and can go below 1 or
        // above 5.
        int steps = Math.Clamp(Zoom, 1, 5);
        switch (op)
        {
            case ZoomIn:   Field = Math.Max(0.005,       Field * 0.9); Zoom = Zoom - 1; break;
            case ZoomOut:  Field = Math.Min(1.5,         Field * 1.1); Zoom = Zoom + 1; break;
            case RotateLeft:  Yaw = Wrap(Yaw - steps); break;
            case RotateRight: Yaw = Wrap(Yaw + steps); break;
            // Pitch is checked before stepping, so it can overshoot the bounds by up to one step,
            // e.g. 89 + 5 gives 94.
            case TiltUp:      if (Pitch < 90) Pitch += steps; break;
            case TiltDown:    if (Pitch > -90) Pitch -= steps; break;
            // A remembered view takes priority over the default view; once Remember has run,
            // ResetView always restores it rather than the starting view.
            case ResetView when _remembered is { } r:
                Follow = null; Yaw = r.Yaw; Pitch = r.Pitch; Field = r.Field; Zoom = r.Zoom; Subject = r.Subject; break;
            case ResetView: Follow = null; Reset(); break;
            case Remember:    _remembered = (Yaw, Pitch, Field, Zoom, Subject); break;
            case ResetSubject: Subject = modeSubject; break;
        }
    }

    /// <summary>
    /// Only a single wrap is applied, which holds because each step is at most 5 degrees; for
    /// example 178 + 5 = 183 becomes -177.
    /// </summary>
    private static int Wrap(int deg) => deg > 180 ? deg - 360 : deg < -180 ? deg + 360 : deg;

    private (int Yaw, int Pitch, double Field, int Zoom, TacticalUnit Subject)? _remembered;

    /// <summary>Frames a follow camera on a task force or fighter group.</summary>
    public void FollowGroup(int index, TacticalUi ui)
    {
        // Indices below 8 select task forces, from 8 up select fighter groups offset by 8.
        var g = index < 8 ? ui.TaskForces[index] : ui.Fighters[index - 8];
        if (g == null) return;
        // When the selected task force is the one shown in the UI, the unit currently displayed
        // there is followed instead of the group leader.
        var subject = index < 8 && ui.Current is TacticalUi.TaskForceMode m && m.Slot == index && ui.Info != null
            ? ui.Info
            : g.UiLeader;
        if (subject == null) return;
        Follow = new FollowCamera(subject, LookAt(g));
    }

    // a group's look-at target: a carried fighter group looks at its carrier.
    private TacticalUnit LookAt(TacticalGroup g)
        => g.Fighters && g.Mission == 2 && g.UiLeader?.U.Carrier is { } c
            ? _b.Units.FirstOrDefault(u => ReferenceEquals(u.U, c))
            : _b.TargetList(g).FirstOrDefault();

    /// <summary>Follows a moving subject while keeping a follow camera framed.</summary>
    internal void Frame()
    {
        var f = Follow;
        if (f == null) return;
        // An inactive subject ends follow mode; otherwise the look-at target is refreshed each
        // frame since group targets change.
        if (!f.Subject.Active) Follow = null;
        else if (f.Subject.Group is { } g) f.LookAt = LookAt(g);
    }

    /// <summary>The eye position, the point the camera looks at, and the field tangent for the current frame.</summary>
    public (V3 Eye, V3 At, double Tan) Pose()
    {
        if (Follow is { } f)
        {
            var u = f.Subject;
            // A zero facing falls back to +Z so the basis below is never built from a zero vector.
            var ax = u.Facing.IsZero ? new V3(0, 0, 1) : u.Facing.Normalised();
            // This horizontal right vector becomes zero if facing is straight up or down, so the
            // eye offset then lies only along the facing axis.
            var bx = new V3(-ax.Z, 0, ax.X).Normalised();
            var by = new V3(0, 1, 0);
            var bz = -ax;
            double r = Math.Max(u.Box.X, u.Box.Y);
            V3 eye(V3 l) => u.Position + bx * l.X + by * l.Y + bz * l.Z;
            if (f.LookAt is { } g)
            {
                // put the eye behind the subject, offset towards the target.
                var e = g.Position - u.Position;
                double rx = e.Dot(bx), ry = e.Dot(by), rh = Math.Sqrt(rx * rx + ry * ry);
                // The eye sits two box radii behind the subject and one radius sideways towards
                // the target; with the target dead ahead the sideways part is omitted to avoid
                // dividing by zero.
                var local = rh == 0 ? new V3(0, 0, 2 * r) : new V3(rx * r / rh, ry * r / rh, 2 * r);
                return (eye(local), g.Position, f.Field);
            }
            var origin = eye(new V3(-r, r, 2 * r));
            return (origin, origin + ax, f.Field);
        }
        double yaw = Yaw * Math.PI / 180, pitch = Pitch * Math.PI / 180;
        // Negative sine of pitch makes positive pitch place the eye above the subject, since the
        // eye is at - dir * Distance.
        var dir = new V3(Math.Sin(yaw) * Math.Cos(pitch), -Math.Sin(pitch), Math.Cos(yaw) * Math.Cos(pitch));
        var at = Subject?.Position ?? V3.Zero;
        return (at - dir * Distance, at, Field);
    }

    /// <summary>Follow camera state.</summary>
    public sealed class FollowCamera(TacticalUnit subject, TacticalUnit lookAt)
    {
        public TacticalUnit Subject { get; } = subject;
        public TacticalUnit LookAt { get; internal set; } = lookAt;
        public double Field { get; internal set; } = 0.1;
    }
}
#endregion

#region Mission runner

/// <summary>A running tactical mission: its execution state and its pacing timers.</summary>
public sealed class TacticalRun : TacticalMission
{
    internal readonly double[] Times = new double[9];
    internal readonly int[] Ids = new int[9];

    internal TacticalRun() : base(6) { }

    /// <summary>Execution state of the mission.</summary>
    public int State { get; internal set; }
    /// <summary>Seconds left in the current delay.</summary>
    public double Timer { get; internal set; }
    /// <summary>True while the mission has asked for its next step but the host has not yet given one.</summary>
    public bool Pending { get; internal set; }
    internal int VoiceIndex;
}
#endregion

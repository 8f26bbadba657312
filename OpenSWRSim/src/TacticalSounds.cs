using OpenSWR.Data;

namespace OpenSWR.Sim;

/// <summary>Three classes of voice line, each with its own limit on lines playing at once and its own queue timeout: ship lines up to five at once, the others one each.</summary>
public sealed class TacticalSounds(int local, ITacticalSoundSink sink, Func<int, int> pick)
{
    private readonly List<Request> _pending = [];
    private readonly List<(int Serial, int Class, object Handle)> _playing = [];
    private int _serial;
    public bool Paused { get; set; }
    /// <summary>
    /// Lines 0 to 31 are ship lines (class 2), 32 to 285 class 1, and 286 upward class 3.
    /// </summary>
    public static int Class(int n) => n < 32 ? 2 : n < 286 ? 1 : 3;
    private static int Limit(int c) => c == 2 ? 5 : 1;
    /// <summary>
    /// Class 1 lines wait four times longer in the queue while paused, 32000 against 8000.
    /// </summary>
    private double Timeout(int c) => c switch { 2 => 225, 3 => 3000, _ => Paused ? 32000 : 8000 };
    /// <summary>Round-robin length per line: 4 for lines 0 to 2, 2 for 3 to 5, 3 for 9 to 19, 1 for everything else.</summary>
    public static int Variants(int n) => n switch { < 3 => 4, < 6 => 2, < 9 => 1, < 20 => 3, _ => 1 };
    /// <summary>Resource string and ID for a starship line or general line.</summary>
    public static (string File, int Id) Resource(int n, int v, int local) => n < 32 ? ("TACTICAL.DLL", 13000 + Enumerable.Range(0, n).Sum(Variants) + v) : (local == 0 ? "VOICEFXA.DLL" : "VOICEFXE.DLL", n <= 153 ? 14001 + n - 32 : 15001 + n - 154);
    /// <summary>Queue a line. Null for a line past the 317 defined, and when nothing started and nothing queued: an unqueued request that finds the class full is refused.</summary>
    public int? Play(int n, bool queue, double now)
    {
        if (n is < 0 or > 316) return null;
        // Reaping and draining the queue first lets a new request see any room freed since the
        // last update.
        Update(now);
        var request = new Request(++_serial, n, now);
        var started = TryStart(request);
        if (started is true) return request.Serial;
        // A sink that gave no handle is never queued, even when asked, so a failed resource is not
        // retried.
        if (started is null || !queue) return null;
        _pending.Add(request);
        return request.Serial;
    }
    /// <summary>Reap finished voices, start FIFO requests that fit, age the rest out.</summary>
    public void Update(double now)
    {
        _playing.RemoveAll(p => !sink.Playing(p.Handle));
        // Serial order keeps the queue first in, first out; the ToList copy allows removal inside
        // the loop.
        foreach (var r in _pending.OrderBy(r => r.Serial).ToList())
        {
            var c = Class(r.N);
            // An expired request is dropped without trying to start it.
            if (now - r.Time > Timeout(c)) { _pending.Remove(r); continue; }
            // Both a start and a missing handle leave the queue; only a full class keeps the
            // request waiting.
            if (TryStart(r) is not false) _pending.Remove(r);
        }
    }
    /// <summary>True when the request started, false when its class is full, null when the sink gave no handle.</summary>
    private bool? TryStart(Request r)
    {
        var c = Class(r.N);
        if (_playing.Count(p => p.Class == c) >= Limit(c)) return false;
        // pick receives the variant count and should return an index below it; single-variant
        // lines always use variant 0.
        var v = Variants(r.N); var (file, id) = Resource(r.N, v > 1 ? pick(v) : 0, local);
        var handle = sink.Start(file, id); if (handle is null) return null;
        _playing.Add((r.Serial, c, handle));
        return true;
    }
    /// <summary>Live by serial, not by the handle.</summary>
    public bool IsPlaying(int serial) => _playing.Any(p => p.Serial == serial);
    public void Stop(int serial)
    {
        // The matches are copied before removal because _playing is changed inside the loop.
        foreach (var p in _playing.Where(p => p.Serial == serial).ToList()) { sink.Stop(p.Handle); _playing.Remove(p); }
        _pending.RemoveAll(r => r.Serial == serial);
    }
    /// <summary>A still-live voice continues, or is stopped when paused; with no handle and neither paused nor skipped, a fresh line starts unqueued.</summary>
    public int? Selection(int? handle, int n, bool paused, bool skip, double now)
    {
        if (handle is int h && IsPlaying(h))
        {
            if (!paused) return h;
            Stop(h);
            return null;
        }
        // A stale handle, or a pause or skip, hands back the caller's handle unchanged, so no new
        // line starts for it.
        return handle is null && !paused && !skip ? Play(n, false, now) : handle;
    }
    public void StopAll() { foreach (var p in _playing) sink.Stop(p.Handle); _playing.Clear(); _pending.Clear(); }
    private sealed record Request(int Serial, int N, double Time);
}

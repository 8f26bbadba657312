namespace OpenSWR;

using Godot;
using OpenSWR.Data;
using OpenSWR.Data.Media;

/// <summary>
/// Plays a Smacker (`.smk`) movie. Each frame is palette-decoded into an `ImageTexture` and
/// drawn vertically centred in the 640x480 area. The first audio track (interleaved
/// 8-bit-unsigned or 16-bit-signed, mono or stereo) is streamed through an
/// `AudioStreamGenerator`. A left click, a key press or the end of the clip calls `Finished`
/// (once). On a load or decode failure it warns and completes at once instead of wedging.
///
/// A non-empty `Caption` draws one text line over the bottom strip, plus a Continue button that
/// also calls `Finished` when clicked. `Swallow` makes the scene consume every key / mouse
/// event (`SetInputAsHandled`), so the parent scene never sees it, and keeps Alt from
/// dismissing the movie.
/// </summary>
public partial class MoviePlayer : Control
{
    /// <summary>Path of the `.smk` under `GameDir/MDATA` (caller sets it before adding).</summary>
    public string File { get; set; } = "";
    /// <summary>The interlude caption line(s); empty for no caption. Non-empty shows the
    /// caption + Continue button.</summary>
    public string Caption { get; set; } = "";
    /// <summary>Consume every key/mouse event (`SetInputAsHandled`) so the parent scene does
    /// not also see it. Alt does not dismiss while this is set; other keys still do.</summary>
    public bool Swallow { get; set; }
    /// <summary>Fired exactly once at the end (all frames shown), on an early dismiss (click /
    /// key / Continue button) or on a decode abort.</summary>
    public System.Action? Finished { get; set; }
    /// <summary>Where the caption text is drawn (REBDLOG MsgID 4 style).</summary>
    private static readonly Rect2 CaptionRect = new Rect2(4, 404, 580, 70);
    /// <summary>The Continue button's footprint: its bitmap (REBDLOG MsgID 11061)
    /// centred vertically in the caption strip.</summary>
    private static Rect2 ButtonRect => new Rect2(new Vector2(589, 404 + (70 - Assets.BitmapSize(11061, "REBDLOG.DLL").Y) / 2), Assets.BitmapSize(11061, "REBDLOG.DLL"));

    private SmackerVideo? _video;
    /// <summary>The most recent frame (rebuilt in place) and its texture.</summary>
    private Image? _image;
    private ImageTexture? _texture;
    /// <summary>RGB scratch for the palette-decoded frame (3 bytes a pixel).</summary>
    private byte[] _rgb = System.Array.Empty<byte>();
    private double _ms;
    /// <summary>Audio track decoded, or -1 when the file has none.</summary>
    private int _track = -1;
    private SmackerAudioTrack _format;
    private AudioStreamGeneratorPlayback? _playback;
    private bool _done;

    public override void _Ready()
    {
        this.Size = new Vector2(640, 480);
        this.MouseFilter = Control.MouseFilterEnum.Stop;       // a click dismisses
        Input.MouseMode = Input.MouseModeEnum.Hidden;          // the movie owns the cursor; ExitTree restores it
        try
        {
            _video = new SmackerVideo(System.IO.File.ReadAllBytes(System.IO.Path.Combine(Assets.GameDir, "MDATA", this.File)));
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.IO.InvalidDataException
            or System.NotSupportedException or System.UnauthorizedAccessException)
        {
            GD.PushWarning($"movie {this.File}: {e.Message}");
            // Deferred so Finished fires after _Ready returns, when the caller's setup is
            // complete; _done stays false, so End still runs once.
            this.CallDeferred(nameof(End));
            return;
        }
        // Scratch and image are sized once; every decoded frame is assumed to have the video's
        // fixed Width and Height.
        _rgb = new byte[_video.Width * _video.Height * 3];
        _image = Image.CreateEmpty(_video.Width, _video.Height, false, Image.Format.Rgb8);
        _texture = ImageTexture.CreateFromImage(_image);
        if (DrawLog.On) DrawLog.Tag(_texture, "movie:" + this.File);
        if (_video.AudioTracks.Count > 0)
        {
            _format = _video.AudioTracks[0];
            _track = _format.Track;
            var player = new AudioStreamPlayer
            {
                Bus = "Music",
                Stream = new AudioStreamGenerator { MixRate = _format.SampleRate, BufferLength = 2.0f },
            };
            this.AddChild(player);
            player.Play();
            // _playback stays null if the cast fails, and Next then skips audio.
            _playback = player.GetStreamPlayback() as AudioStreamGeneratorPlayback;
        }
        if (!this.Next())
        {
            // The file parsed but has no drawable frame: dismiss instead of standing idle.
            this.CallDeferred(nameof(End));
        }
    }

    public override void _ExitTree()
    {
        // Restores the cursor hidden in _Ready, whichever way the movie ended.
        Input.MouseMode = Input.MouseModeEnum.Visible;
    }

    public override void _Process(double delta)
    {
        // A movie that failed to load waits for its deferred End.
        if (_done || _video == null) return;
        _ms += delta * 1000.0;
        // Decode one frame per elapsed frame interval, catching up if the clock ran ahead.
        while (_ms >= _video!.FrameDuration)
        {
            if (!this.Next()) { End(); return; }
            // The interval is subtracted rather than _ms being reset, so fractional leftovers
            // carry over; at 66.7 ms a frame and a 100 ms tick, one frame is shown and 33.3 ms is
            // kept.
            _ms -= _video.FrameDuration;
        }
    }

    public override void _Input(InputEvent e)
    {
        // The Continue button acts on release and is checked before the generic handler, which
        // reacts to presses only. The press that came before was already a left press, so it has
        // usually ended the movie, and End being idempotent makes this path harmless.
        if (this.Caption != "" && e is InputEventMouseButton b && !b.Pressed
            && b.ButtonIndex == MouseButton.Left
            && ButtonRect.HasPoint(b.Position))
        {
            this.GetViewport()?.SetInputAsHandled();
            End();
            return;
        }
        // A left-click or a fresh (non-echo) key press dismisses; under `Swallow` Alt
        // (held as a modifier or pressed itself) does not.
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }
            || (e is InputEventKey k && k.Pressed && !k.Echo
                && !(this.Swallow && (k.AltPressed || k.Keycode == Key.Alt))))
        {
            this.GetViewport()?.SetInputAsHandled();
            End();
            return;
        }
        // Under `Swallow` every remaining key / mouse event is consumed so it never
        // bubbles up to the parent scene.
        if (this.Swallow
            && (e is InputEventKey || e is InputEventMouse))
        {
            this.GetViewport()?.SetInputAsHandled();
        }
    }

    /// <summary>Decodes the next frame into `_texture` and queues its audio. False at end of
    /// file (or on a decode fault - a truncated clip just ends).</summary>
    private bool Next()
    {
        try
        {
            if (!_video!.NextFrame()) return false;
        }
        catch (System.Exception e) when (e is System.IO.InvalidDataException or System.IndexOutOfRangeException or System.ArgumentException)
        {
            GD.PushWarning($"movie {this.File}: {e.Message}");
            return false;
        }
        var pixels = _video.Pixels;
        var palette = _video.Palette;
        for (int i = 0; i < pixels.Length; i++)
        {
            // Each palette entry is 3 bytes (R, G, B), so index 5 reads bytes 15 to 17.
            int p = pixels[i] * 3;
            _rgb[i * 3] = palette[p];
            _rgb[i * 3 + 1] = palette[p + 1];
            _rgb[i * 3 + 2] = palette[p + 2];
        }
        // SetData reuses the image, and Update pushes it into the same texture, so the size must
        // match the one created in _Ready.
        _image!.SetData(_video.Width, _video.Height, false, Image.Format.Rgb8, _rgb);
        _texture!.Update(_image);
        this.QueueRedraw();
        if (_track >= 0 && _playback is not null && _video.Audio[_track] is { } pcm) this.PushAudio(pcm);
        return true;
    }

    /// <summary>Feeds one chunk of track audio to the generator (as many frames as fit).</summary>
    private void PushAudio(byte[] pcm)
    {
        // 8-bit samples are unsigned with 128 as silence, so 128 maps to 0 and 0 maps to -1;
        // 16-bit samples are signed little-endian, so -32768 maps to -1.
        static float Sample(byte[] pcm, int at, SmackerAudioTrack format)
        {
            if (!format.Is16Bit) return (pcm[at] - 128) / 128f;
            return System.BitConverter.ToInt16(pcm, at) / 32768f;
        }
        // Bytes per sample frame: 16-bit stereo is 4, 8-bit mono is 1. A partial frame left at the
        // end of the chunk is dropped.
        int width = (_format.Is16Bit ? 2 : 1) * (_format.Stereo ? 2 : 1);
        // Only as many frames as the generator has room for are pushed; the rest of the chunk is
        // lost rather than queued.
        int frames = System.Math.Min(pcm.Length / width, _playback!.GetFramesAvailable());
        var buffer = new Vector2[frames];
        for (int i = 0; i < frames; i++)
        {
            int at = i * width;
            float left = Sample(pcm, at, _format);
            // In an interleaved frame the right sample starts halfway through: at+2 for 16-bit
            // stereo, at+1 for 8-bit stereo.
            float right = _format.Stereo ? Sample(pcm, at + width / 2, _format) : left;
            buffer[i] = new Vector2(left, right);
        }
        _playback!.PushBuffer(buffer);
    }

    public override void _Draw()
    {
        this.DrawRect(new Rect2(0, 0, 640, 480), Colors.Black);        // letterbox bars
        DrawLog.Fill(this, new Rect2(0, 0, 640, 480), Colors.Black);
        if (_texture is null) return;
        // Vertical centring: a 640x320 clip starts at y=80. The division is integer division.
        this.DrawTextureRect(_texture, new Rect2(0, (480 - _video!.Height) / 2, _video.Width, _video.Height), false);
        DrawLog.Bitmap(this, _texture, new Rect2(0, (480 - _video.Height) / 2, _video.Width, _video.Height));
        if (this.Caption is "") return;
        Assets.DrawText(this, CaptionRect, this.Caption, 4, Colors.White, TextFormat.Wrap);  // REBDLOG 4
        var continueBmp = Assets.Bitmap(11061, "REBDLOG.DLL");
        this.DrawTextureRect(continueBmp, ButtonRect, false);
        DrawLog.Bitmap(this, continueBmp, ButtonRect);
    }

    private void End()
    {
        // Guards against more than one call: a click, a key, the Continue button and the last
        // frame can all reach End.
        if (_done) return;
        _done = true;
        this.Finished?.Invoke();
    }
}

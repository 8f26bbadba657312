using System.Buffers.Binary;
using OpenSWR.Data.Dat;

namespace OpenSWR.Data.Advisor;

/// <summary>
/// A sprite playback command from the sprite DLL's RCDATA resources.
/// </summary>
public readonly record struct SpriteCommand(
    ushort Type, ushort ResId, ushort W2, ushort W3)
{
    /// <summary>
    /// Command types are compared against Type, the first word of the command resource.
    /// </summary>
    public const ushort Clip = 4;

    public const ushort Still = 17;

    public const ushort Hold = 18;

    public const ushort VoiceClip = 19;
    public const ushort Relay = 20;
    public const ushort SecondaryStill = 21;

    /// <summary>
    /// The step's parameters, where the step leaves one at zero the
    /// command's second and third words stand in for <c>param1</c> and
    /// <c>param2</c>.
    /// </summary>
    public (uint Param1, uint Param2) Parameters(SptStep step) => (
        step.Param1 is not 0 ? step.Param1 : W2,
        step.Param2 is not 0 ? step.Param2 : W3);
}

/// <summary>
/// An advisor animation: one picture and a run of delta frames.
/// </summary>
public readonly record struct AdvisorClip(
    ushort Sound2, ushort VoiceWave, ushort VoiceModule, ushort FrameCount,
    ushort BaseBitmap);

/// <summary>One shared palette and a frame per paletised buffer.</summary>
public sealed record IndexedFrames(
    int Width, int Height, byte[] Palette, List<byte[]> Frames);

/// <summary>
/// Reads the Advisor's sprite DLL by its resource numbering: RCDATA for the
/// commands and clips, BITMAP and resource type 302 for the frames, WAVE for
/// the voices.
/// </summary>
public sealed class SpriteDll
{
    private PeResources _dll;

    /// <summary>The time between frames of every clip.</summary>
    public const int FramePeriodMs = 67;

    /// <summary>Palette index that composites as not drawn.</summary>
    public const int TransparentIndex = 0;

    public SpriteDll(PeResources dll) => _dll = dll;

    /// <summary>
    /// Lets callers probe for a command without catching the exception Words throws.
    /// </summary>
    public bool Has(ushort rcId) => _dll.Find(ResId.RcData, rcId) is not null;

    public ushort[] Words(ushort rcId)
    {
        var data = (_dll.Find(ResId.RcData, rcId) ??
                    throw new KeyNotFoundException($"RCDATA {rcId} not in sprite DLL.")).Data.Span;
        // An odd trailing byte is dropped, since only whole 16 bit words are read.
        var words = new ushort[data.Length / 2];
        for (int i = 0; i < words.Length; i++)
            words[i] = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(i * 2));
        return words;
    }

    public SpriteCommand Command(ushort rcId)
    {
        var w = Words(rcId);
        // Commands shorter than four words read their missing parameter words as zero, which
        // Parameters then treats as unset.
        return new(w[0], w[1],
                   w.Length > 2 ? w[2] : (ushort)0, w.Length > 3 ? w[3] : (ushort)0);
    }

    public AdvisorClip Clip(ushort rcId)
    {
        var w = Words(rcId);
        // A clip resource must hold at least five words; a shorter one throws rather than
        // defaulting.
        return new(w[0], w[1], w[2], w[3], w[4]);
    }

    /// <summary>
    /// A clip's frames, keeping their own palette indices.
    /// </summary>
    public IndexedFrames ClipFrames(AdvisorClip clip)
    {
        // Frame 0 is the full bitmap; each later frame is a resource of type 302 numbered
        // BaseBitmap plus its index.
        var first = Bitmap(clip.BaseBitmap);
        var frames = new List<byte[]> { first.Pixels };
        // Deltas accumulate on a working copy, so frame n is the base with deltas 1 to n applied
        // in order.
        var current = first.Pixels.ToArray();
        for (int i = 1; i < clip.FrameCount; i++)
        {
            var sprite = (_dll.Find(new ResId(302, null), (ushort)(clip.BaseBitmap + i)) ??
                throw new KeyNotFoundException($"Sprite {clip.BaseBitmap + i} missing.")).Data.Span;
            DeltaSprite.Decode(sprite).ApplyTo(current);
            // Each frame is snapshotted because the next delta keeps editing the working buffer.
            frames.Add(current.ToArray());
        }
        // All frames share the base bitmap's size and palette.
        return new(first.Width, first.Height, first.Palette, frames);
    }

    public IndexedBitmap Bitmap(ushort id) =>
        IndexedBitmap.FromDib((_dll.Find(ResId.Bitmap, id) ??
            throw new KeyNotFoundException($"Bitmap {id} not in sprite DLL.")).Data.Span);

    /// <summary>
    /// A missing voice returns null instead of throwing, unlike the other lookups.
    /// </summary>
    public byte[]? Wave(ushort id) => _dll.Find(ResId.Wave, id) is { } w ? w.Data.ToArray() : null;
}

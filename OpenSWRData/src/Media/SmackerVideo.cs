/*
 * Parses a Smacker 2 container held wholly in memory and decodes it one frame at a time into a
 * paletted frame buffer plus per-track audio. The constructor checks the fixed header and reads
 * the audio track descriptors, the per-frame size and type tables, and four prefix-code trees from
 * one bitstream, leaving _next at the first frame. Each NextFrame call then consumes one frame
 * chunk in order: an optional palette update, one audio chunk for each flagged track, and the
 * remaining bytes as block-coded video. Pixels and Palette persist across calls, so skipped blocks
 * and untouched palette entries carry over from the previous frame, and frames are read only
 * forward.
 */
namespace OpenSWR.Data.Media;

/// <summary>The embedded audio in one Smacker audio track.</summary>
public readonly record struct SmackerAudioTrack(int Track, int SampleRate, bool Stereo, bool Is16Bit, bool Compressed);

/// <summary>
/// Decodes <c>SMK2</c> cut-scene videos. Yields 8-bit video paletted through the file's own palette,
/// and delta-decoded audio for each track.
/// </summary>
public sealed class SmackerVideo
{
    /// <summary>
    /// The whole file; every offset below indexes into it.
    /// </summary>
    private readonly byte[] _file;
    /// <summary>
    /// Frame chunk sizes from the header; the low two bits are masked off when used.
    /// </summary>
    private readonly uint[] _frameSizes;
    /// <summary>
    /// One flag byte per frame: bit 0 marks a palette chunk, and bits 1 to 7 mark audio for tracks
    /// 0 to 6.
    /// </summary>
    private readonly byte[] _frameTypes;
    /// <summary>
    /// The four video trees, read in this order from the tree block; their recent-value caches are
    /// reset at the start of each frame.
    /// </summary>
    private readonly BigTree _mmap, _mclr, _full, _type;
    /// <summary>
    /// File offset where the next frame chunk starts; NextFrame advances it before decoding the
    /// frame.
    /// </summary>
    private int _next;

    public int Width { get; }
    public int Height { get; }
    public int FrameCount { get; }
    public double FrameDuration { get; }
    public uint Flags { get; }
    public IReadOnlyList<SmackerAudioTrack> AudioTracks { get; }

    /// <summary>The current frame as 8-bit indices into <see cref="Palette"/>.</summary>
    public byte[] Pixels { get; }
    public byte[] Palette { get; } = new byte[256 * 3];
    /// <summary>
    /// Stays -1 until the first successful NextFrame.
    /// </summary>
    public int FrameIndex { get; private set; } = -1;

    /// <summary>PCM for the current frame, one slot per track; <c>null</c> where none was carried.</summary>
    public byte[][] Audio { get; } = new byte[7][];

    public SmackerVideo(byte[] file)
    {
        // 104 bytes is the fixed header, which ends at offset 0x68 where the tables begin.
        if (file.Length < 104 || !file.AsSpan(0, 4).SequenceEqual("SMK2"u8))
            throw new InvalidDataException("Not a Smacker 2 file.");
        _file = file;
        Width = (int)U32(4);
        Height = (int)U32(8);
        FrameCount = (int)U32(12);
        int frameRate = (int)U32(16);
        // A positive rate is used as is, a negative one is negated and divided by 100, and zero
        // gives 100; for example -10000 yields 100.0 and 66 yields 66.0.
        FrameDuration = frameRate > 0 ? frameRate : frameRate < 0 ? -frameRate / 100.0 : 100.0;
        Flags = U32(20);
        // Bits 1 and 2 of the flags are rejected outright; only bit 0 is used further on.
        if ((Flags & 0b110) != 0) throw new NotSupportedException("Interlaced / doubled Smacker files are not supported.");

        var tracks = new List<SmackerAudioTrack>();
        for (int i = 0; i < 7; i++)
        {
            // Each of the seven descriptors packs the sample rate in the low 24 bits, stereo in
            // bit 28, 16-bit in bit 29, presence in bit 30 and compression in bit 31; tracks
            // without bit 30 are left out, so list position is not the track number.
            uint v = U32(0x48 + i * 4);
            if ((v & 0x4000_0000) != 0)
                tracks.Add(new SmackerAudioTrack(i, (int)(v & 0x00FF_FFFF), (v & 0x1000_0000) != 0, (v & 0x2000_0000) != 0, (v & 0x8000_0000) != 0));
        }
        AudioTracks = tracks;

        // Byte length of the tree block that follows the two tables.
        int treeSize = (int)U32(52);
        int position = 0x68;
        // A ring frame (flag bit 0) adds one more entry to the size and type tables.
        int tableCount = FrameCount + (int)(Flags & 1);
        // The size check adds 4 bytes per table entry for the size table, 1 byte per entry for the
        // type table, then the tree block; long arithmetic keeps a huge frame count from wrapping.
        if (Width is < 1 or > 4096 || Height is < 1 or > 4096 || FrameCount is < 0 or > 1048576 ||
            treeSize < 0 || position + 4L * tableCount + tableCount + treeSize > file.Length)
            throw new InvalidDataException("Smacker header out of range.");
        Pixels = new byte[Width * Height];
        _frameSizes = new uint[tableCount];
        for (int i = 0; i < tableCount; i++, position += 4)
            _frameSizes[i] = U32(position);
        _frameTypes = file.AsSpan(position, tableCount).ToArray();
        position += tableCount;

        // All four trees share one reader over exactly treeSize bytes, so each tree continues
        // where the previous one stopped and none reads into frame data.
        var bits = new BitReader(file, position, treeSize);
        _mmap = new BigTree(bits);
        _mclr = new BigTree(bits);
        _full = new BigTree(bits);
        _type = new BigTree(bits);
        _next = position + treeSize;
    }

    /// <summary>
    /// Reads a little-endian 32-bit value; an offset less than four bytes from the end throws from
    /// the span read.
    /// </summary>
    private uint U32(int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(_file.AsSpan(at));

    /// <summary>Decode the next frame's video (and any audio), returning false at the end.</summary>
    public bool NextFrame()
    {
        // Once FrameIndex reaches FrameCount - 1, every call returns false.
        if (FrameIndex + 1 >= FrameCount) return false;
        FrameIndex++;
        int chunk = _next;
        // The low two bits of a size entry are flags, so 0x1003 gives a 0x1000-byte chunk; long
        // arithmetic avoids wraparound before the range check.
        long end = chunk + (long)(_frameSizes[FrameIndex] & ~3u);
        if (end > _file.Length) throw new InvalidDataException("Smacker frame size out of range.");
        // _next now marks this chunk's end and is the bound for every check below.
        _next = (int)end;
        byte type = _frameTypes[FrameIndex];

        if ((type & 1) != 0)
        {
            if (chunk >= _next) throw new InvalidDataException("Smacker palette chunk out of range.");
            // The leading byte counts 4-byte units including itself: a value of 3 gives a 12-byte
            // chunk whose 11 bytes after the count are opcodes.
            int paletteLength = _file[chunk] * 4;
            if (paletteLength == 0 || paletteLength > _next - chunk)
                throw new InvalidDataException("Smacker palette chunk out of range.");
            UpdatePalette(_file.AsSpan(chunk + 1, paletteLength - 1));
            chunk += paletteLength;
        }

        // Slots for tracks not carried in this frame read null rather than the previous frame's
        // audio.
        Array.Clear(Audio);
        for (int track = 0; track < 7; track++)
        {
            // Audio chunks follow the palette in track order, and bit track+1 of the type byte
            // flags each one.
            if ((type & (2 << track)) == 0) continue;
            if (_next - chunk < 4) throw new InvalidDataException("Smacker audio chunk size out of range.");
            // The size includes its own four bytes, so at least 4 is required.
            uint size = U32(chunk);
            if (size < 4 || size > _next - chunk) throw new InvalidDataException("Smacker audio chunk size out of range.");
            // A track flagged in the frame but absent from the header yields the default
            // descriptor, whose Compressed is false, so its bytes are copied raw.
            var format = AudioTracks.FirstOrDefault(a => a.Track == track);
            Audio[track] = format.Compressed
                ? DecodeAudio(_file, chunk + 4, (int)size - 4, format)
                : _file.AsSpan(chunk + 4, (int)size - 4).ToArray();
            chunk += (int)size;
        }

        // Whatever follows the last audio chunk up to the frame end is the video bitstream.
        DecodeVideo(new BitReader(_file, chunk, _next - chunk));
        return true;
    }

    private void UpdatePalette(ReadOnlySpan<byte> data)
    {
        // Copy opcodes read from the palette as it stood before this update, so a snapshot is
        // taken before any entry is overwritten.
        byte[] old = Palette.ToArray();
        int color = 0, at = 0;
        while (at < data.Length && color < 256)
        {
            byte opcode = data[at++];
            // Bit 7 set skips (low seven bits + 1) entries and leaves them unchanged; 0x85 skips
            // six.
            if ((opcode & 0x80) != 0)
                color += (opcode & 0x7F) + 1;
            else if ((opcode & 0x40) != 0)
            {
                if (at >= data.Length) throw new InvalidDataException("Smacker palette data truncated.");
                // Bit 6 set copies (low six bits + 1) entries from the snapshot, starting at the
                // index given in the next byte.
                int count = (opcode & 0x3F) + 1, start = data[at++];
                if (start + count > 256) throw new InvalidDataException("Smacker palette copy out of range.");
                // The copy is clipped at entry 255, but color still advances by the full count so
                // the loop ends.
                int copied = Math.Min(count, 256 - color);
                old.AsSpan(start * 3, copied * 3).CopyTo(Palette.AsSpan(color * 3));
                color += count;
            }
            else
            {
                // Otherwise the opcode itself is the 6-bit red component, and the next two bytes
                // are green and blue.
                if (at + 2 > data.Length) throw new InvalidDataException("Smacker palette data truncated.");
                // Expand6 repeats the top two bits below the shifted value, so 63 becomes 255 and
                // 32 becomes 130.
                Palette[color * 3] = Expand6(opcode);
                Palette[color * 3 + 1] = Expand6(data[at++]);
                Palette[color * 3 + 2] = Expand6(data[at++]);
                color++;
            }
        }
    }

    /// <summary>Rebuild the 6-bit VGA entry as 8 bits, filling the low bits from the high ones
    /// to give a full range.</summary>
    private static byte Expand6(byte v) => (byte)(((v & 0x3F) << 2) | ((v & 0x3F) >> 4));

    private void DecodeVideo(BitReader bits)
    {
        // The recent-value caches restart at zero for every frame.
        _mmap.ResetRecent();
        _mclr.ResetRecent();
        _full.ResetRecent();
        _type.ResetRecent();

        // Video is coded in 4x4 blocks in raster order; a width or height not divisible by 4
        // leaves the trailing pixels untouched.
        int blocksPerRow = Width / 4, blocks = blocksPerRow * (Height / 4);
        for (int block = 0; block < blocks;)
        {
            // A type value holds the block kind in bits 0-1, a run index in bits 2-7 and, for
            // solid blocks, the colour in the high byte; 0x0507 gives kind 3, index 1 (run 2) and
            // colour 5.
            int type = _type.Decode(bits);
            int run = BlockRuns[(type >> 2) & 0x3F];
            switch (type & 3)
            {
                // _mclr packs the two colours, with the high byte for set pattern bits and the low
                // byte for clear ones; the 16-bit _mmap pattern is consumed from bit 0, row by
                // row, left to right.
                case 0: // two-colour pattern
                    // A run stops at the frame's last block even if its count is not used up.
                    for (; run > 0 && block < blocks; run--, block++)
                    {
                        int fill = _mclr.Decode(bits);
                        int pattern = _mmap.Decode(bits);
                        int at = BlockStart(block, blocksPerRow);
                        for (int row = 0; row < 4; row++, at += Width)
                            for (int column = 0; column < 4; column++, pattern >>= 1)
                                Pixels[at + column] = (byte)((pattern & 1) != 0 ? fill >> 8 : fill);
                    }
                    break;
                case 1: // literal 4x4s
                    for (; run > 0 && block < blocks; run--, block++)
                    {
                        int at = BlockStart(block, blocksPerRow);
                        for (int row = 0; row < 4; row++, at += Width)
                        {
                            // Each row takes two 16-bit values: p1 fills columns 0-1 and p0 fills
                            // columns 2-3, low byte on the left.
                            int p0 = _full.Decode(bits), p1 = _full.Decode(bits);
                            Pixels[at + 2] = (byte)p0;
                            Pixels[at + 3] = (byte)(p0 >> 8);
                            Pixels[at] = (byte)p1;
                            Pixels[at + 1] = (byte)(p1 >> 8);
                        }
                    }
                    break;
                case 2:
                    // Skipped blocks keep the previous frame's pixels, and overshooting the block
                    // count just ends the loop.
                    block += run;
                    break;
                default: // solid colour
                    for (; run > 0 && block < blocks; run--, block++)
                    {
                        int at = BlockStart(block, blocksPerRow);
                        for (int row = 0; row < 4; row++, at += Width)
                            Pixels.AsSpan(at, 4).Fill((byte)(type >> 8));
                    }
                    break;
            }
        }
    }

    private int BlockStart(int block, int blocksPerRow)
        => (block / blocksPerRow) * 4 * Width + (block % blocksPerRow) * 4;

    private static byte[] DecodeAudio(byte[] file, int at, int length, SmackerAudioTrack track)
    {
        // The chunk starts with the decoded byte count, capped at 0x10000000, and the bitstream
        // follows it.
        if (length < 4) throw new InvalidDataException("Smacker audio chunk size out of range.");
        uint sizeField = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(at));
        if (sizeField > 0x1000_0000) throw new InvalidDataException("Smacker audio chunk size out of range.");
        int size = (int)sizeField;
        var output = new byte[size];
        var bits = new BitReader(file, at + 4, length - 4);
        // A leading 0 bit means no audio data, and a zero-filled buffer of the stated size is
        // returned.
        if (bits.Bit() == 0) return output;

        bool stereo = bits.Bit() == 1, is16Bit = bits.Bit() == 1;
        if (stereo != track.Stereo || is16Bit != track.Is16Bit)
            throw new InvalidDataException("Audio chunk format differs from header.");

        // Shift binds looser than addition, so this is 1 << (stereo + 16-bit): one, two or four
        // trees, with one per channel for 8-bit and a low/high pair per channel for 16-bit.
        var trees = new ByteTree[1 << (stereo ? 1 : 0) + (is16Bit ? 1 : 0)];
        // An absent tree decodes to 0 without reading any bits.
        for (int i = 0; i < trees.Length; i++) trees[i] = ByteTree.ReadOptional(bits);

        int chans = stereo ? 2 : 1;
        var last = new int[2];
        if (is16Bit)
        {
            // Start values are read for the last channel first, high byte before low, and are
            // written unchanged as each channel's first sample.
            for (int chan = chans - 1; chan >= 0; chan--) last[chan] = (short)((bits.Bits(8) << 8) | bits.Bits(8));
            int samples = size / 2;
            for (int sample = 0; sample < samples; sample++)
            {
                // Samples are interleaved, so in stereo the even samples belong to the first
                // channel.
                int chan = sample % chans;
                if (sample >= chans)
                {
                    var variable = trees[chan * 2];
                    var high = trees[chan * 2 + 1];
                    // Each delta is rebuilt from its low and high byte trees and added with 16-bit
                    // wraparound: 0x7FFF plus 1 gives -32768.
                    int delta = variable.Decode(bits) | (high.Decode(bits) << 8);
                    last[chan] = (short)(last[chan] + (short)delta);
                }
                System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(sample * 2), (short)last[chan]);
            }
        }
        else
        {
            for (int chan = chans - 1; chan >= 0; chan--) last[chan] = bits.Bits(8);
            for (int i = 0; i < size; i++)
            {
                int chan = i % chans;
                // 8-bit deltas are signed and wrap within a byte: 250 plus a delta of 10 gives 4.
                if (i >= chans) last[chan] = (byte)(last[chan] + (sbyte)trees[chan].Decode(bits));
                output[i] = (byte)last[chan];
            }
        }
        return output;
    }

    // Recursive tree reads are bounded so a crafted header cannot overflow the stack.
    private const int MaxTreeDepth = 256;

    /// <summary>Byte-valued prefix-code tree.</summary>
    private sealed class ByteTree
    {
        /// <summary>
        /// -1 marks an absent tree.
        /// </summary>
        private int _root;
        /// <summary>
        /// Child links: a value of zero or more is a node index, and a negative value is the
        /// bitwise complement of a leaf byte.
        /// </summary>
        private readonly List<(int Left, int Right)> _nodes = new();
        private ByteTree() { }

        /// <summary>Reads a tree that may be absent, followed by its terminator bit.</summary>
        public static ByteTree ReadOptional(BitReader bits)
        {
            var tree = new ByteTree();
            tree._root = bits.Bit() == 1 ? tree.Read(bits) : -1;
            if (bits.Bit() != 0) throw new InvalidDataException("Missing Smacker tree terminator.");
            return tree;
        }

        private int Read(BitReader bits, int depth = 0)
        {
            // Trees are stored in preorder: a 0 bit is a leaf followed by its 8-bit value, and a 1
            // bit is a node followed by its left subtree and then its right.
            if (bits.Bit() == 0) return ~bits.Bits(8);
            if (depth > MaxTreeDepth) throw new InvalidDataException("Smacker tree too deep.");
            int node = _nodes.Count;
            // The slot is reserved before recursing so the node keeps its preorder index.
            _nodes.Add((0, 0));
            int left = Read(bits, depth + 1), right = Read(bits, depth + 1);
            _nodes[node] = (left, right);
            return node;
        }

        public int Decode(BitReader bits)
        {
            // Bit 0 goes left and bit 1 goes right until a negative link is reached; an absent
            // root of -1 skips the loop and yields ~(-1) = 0.
            int node = _root;
            while (node >= 0) node = bits.Bit() == 0 ? _nodes[node].Left : _nodes[node].Right;
            return ~node;
        }
    }

    /// <summary>16-bit tree with a cache of recent values, used by the four video streams.</summary>
    private sealed class BigTree
    {
        private readonly int _root;
        private readonly List<(int Left, int Right)> _nodes = new();
        /// <summary>
        /// Leaf values live in their own list so cache slots can be rewritten while the tree's
        /// links stay fixed.
        /// </summary>
        private readonly List<int> _leaves = new();
        /// <summary>
        /// Leaf indices of the three cache slots, newest first; decoding a cache leaf returns
        /// whatever value its slot currently holds.
        /// </summary>
        private readonly int[] _recent = new int[3];

        public BigTree(BitReader bits)
        {
            // A 0 bit means an empty tree: a single root leaf of 0 whose decoding reads no bits,
            // plus three zero cache leaves.
            if (bits.Bit() == 0)
            {
                _leaves.Add(0);
                _root = ~0;
                for (int i = 0; i < 3; i++) _recent[i] = AddLeaf(0);
                return;
            }

            var low = ByteTree.ReadOptional(bits);
            var high = ByteTree.ReadOptional(bits);
            // Three 16-bit escape values mark which leaves stand for cache slots 0, 1 and 2.
            int[] escapes = { bits.Bits(16), bits.Bits(16), bits.Bits(16) };

            // -1 marks a slot whose escape value has not yet been met while reading.
            Array.Fill(_recent, -1);
            _root = Read(bits, low, high, escapes);
            if (bits.Bit() != 0) throw new InvalidDataException("Missing Smacker tree terminator.");
            // Slots whose escape never occurs get leaves that no path reaches, so ResetRecent and
            // Decode can still index them.
            for (int i = 0; i < 3; i++) if (_recent[i] < 0) _recent[i] = AddLeaf(0);
        }

        private int AddLeaf(int value)
        {
            _leaves.Add(value);
            return _leaves.Count - 1;
        }

        private int Read(BitReader bits, ByteTree low, ByteTree high, int[] escapes, int depth = 0)
        {
            if (bits.Bit() == 0)
            {
                int value = low.Decode(bits) | (high.Decode(bits) << 8);
                int leaf = AddLeaf(value);
                for (int i = 0; i < 3; i++)
                {
                    // Only the first matching slot not yet claimed is taken, so an escape value
                    // listed twice claims successive slots on successive leaves.
                    if (value != escapes[i] || _recent[i] >= 0) continue;
                    _recent[i] = leaf;
                    _leaves[leaf] = 0; // an escape leaf holds a recent value, starting at zero
                    break;
                }
                return ~leaf;
            }
            if (depth > MaxTreeDepth) throw new InvalidDataException("Smacker tree too deep.");
            int node = _nodes.Count;
            _nodes.Add((0, 0));
            int left = Read(bits, low, high, escapes, depth + 1), right = Read(bits, low, high, escapes, depth + 1);
            _nodes[node] = (left, right);
            return node;
        }

        public void ResetRecent()
        {
            foreach (int at in _recent) _leaves[at] = 0;
        }

        public int Decode(BitReader bits)
        {
            int node = _root;
            while (node >= 0) node = bits.Bit() == 0 ? _nodes[node].Left : _nodes[node].Right;
            // With cached values [5, 7, 9], decoding an ordinary leaf of 3 gives [3, 5, 7], while
            // a value equal to the newest leaves the cache as it is.
            int leaf = ~node, value = _leaves[leaf];
            // Shift the recent values when a new one is read.
            if (value != _leaves[_recent[0]])
            {
                _leaves[_recent[2]] = _leaves[_recent[1]];
                _leaves[_recent[1]] = _leaves[_recent[0]];
                _leaves[_recent[0]] = value;
            }
            return value;
        }
    }

    // Smacker's run lengths: 1 to 59, then 128 to 2048.
    private static readonly int[] BlockRuns;

    /// <summary>LSB-first bit reader used by every Smacker stream.</summary>
    private sealed class BitReader
    {
        private readonly byte[] _data;
        /// <summary>
        /// Position and end are kept in bits as longs so offsets near the array limit do not
        /// overflow.
        /// </summary>
        private long _bit;
        private readonly long _end;

        public BitReader(byte[] data, int start, int length)
        {
            _data = data;
            _bit = start * 8L;
            // The end is clamped to the array length, so a length running past the file makes
            // reads stop with InvalidDataException at the array's end.
            _end = Math.Min((start + (long)length) * 8L, data.Length * 8L);
        }

        public int Bit()
        {
            if (_bit >= _end) throw new InvalidDataException("Smacker bitstream overrun.");
            // Bits are taken from bit 0 of each byte upward.
            int bit = (_data[_bit >> 3] >> (int)(_bit & 7)) & 1;
            _bit++;
            return bit;
        }

        public int Bits(int n)
        {
            int value = 0;
            // The first bit read becomes bit 0 of the result, so reading 1, 0, 1 yields 5.
            for (int i = 0; i < n; i++) value |= Bit() << i;
            return value;
        }
    }

    static SmackerVideo()
    {
        var runs = new List<int>();
        // 59 plus 5 entries fill all 64 values of the 6-bit run index; index 59 maps to 128 and
        // index 63 to 2048.
        for (int i = 1; i <= 59; i++) runs.Add(i);
        runs.AddRange(new[] { 128, 256, 512, 1024, 2048 });
        BlockRuns = runs.ToArray();
    }
}

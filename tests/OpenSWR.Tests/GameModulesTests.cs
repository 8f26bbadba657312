using OpenSWR.Data;
using OpenSWR.Data.Advisor;
using OpenSWR.Data.Dat;
using OpenSWR.Data.Media;
using OpenSWR.Stubs.GameFolder;

namespace OpenSWR.Tests;

/// <summary>The stand-in game folder, written once for a test class.</summary>
public sealed class GameFolderFixture : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("openswr-").FullName;
    public GameFolderFixture() => GameFolderWriter.Write(Dir);
    public void Dispose() => Directory.Delete(Dir, true);

    /// <summary>The game as its save writes it.</summary>
    public static string Json(Sim.GameState g) { var s = new MemoryStream(); Sim.SaveGame.Save(g, s); return System.Text.Encoding.UTF8.GetString(s.ToArray()); }
}

/// <summary>A fresh user:// folder for a test that runs the screens; every OPENSWR_ switch is cleared after it.</summary>
public abstract class UserFolderTest : IDisposable
{
    protected readonly string _user = Directory.CreateTempSubdirectory("openswr-user-").FullName;

    /// <summary>
    /// Set in the constructor, so it is in place before the test starts a scene tree.
    /// </summary>
    protected UserFolderTest() => System.Environment.SetEnvironmentVariable("OPENSWR_USER_DIR", _user);

    public void Dispose()
    {
        // Setting a variable to null removes it, so no switch a test set reaches the next test.
        foreach (var name in System.Environment.GetEnvironmentVariables().Keys.OfType<string>().Where(n => n.StartsWith("OPENSWR_")))
            System.Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(_user, true);
    }
}

/// <summary>Each reader of the game folder's PE modules, scripts and media reads back what was written.</summary>
public sealed class GameModulesTests(GameFolderFixture folder) : IClassFixture<GameFolderFixture>
{
    private PeResources Module(string name) => PeResources.Load(Path.Combine(folder.Dir, name));
    /// <summary>
    /// Reads a file given as path parts under the fixture folder.
    /// </summary>
    private byte[] File(params string[] path) => System.IO.File.ReadAllBytes(Path.Combine([folder.Dir, .. path]));

    [Fact]
    public void PeModulesGiveStringsAndBitmaps()
    {
        Assert.Equal("Alliance", StringTable.All(Module("TEXTSTRA.DLL"))[19792]);
        var dib = Module("COMMON.DLL").Find(ResId.Bitmap, (ushort)20001)!.Data.ToArray();
        Assert.Equal((8, 8, 96), (IndexedBitmap.FromDib(dib).Width, IndexedBitmap.FromDib(dib).Height, (int)IndexedBitmap.FromDib(dib).Palette[0]));
        // A 60-byte prefix of the same DIB is refused.
        Assert.Throws<InvalidDataException>(() => IndexedBitmap.FromDib(dib.AsSpan(0, 60)));
        // As a .bmp file its 8x8 pixels follow the header and palette the file header points past.
        var bmp = Dib.ToBmp(dib);
        // The size field equals the file's length, and the pixel offset is the length minus 64, so
        // the 8 by 8 one-byte pixels come last.
        Assert.Equal(("BM", bmp.Length, bmp.Length - 64), (System.Text.Encoding.ASCII.GetString(bmp, 0, 2), BitConverter.ToInt32(bmp, 2), BitConverter.ToInt32(bmp, 10)));
        Assert.Equal("RIFF"u8.ToArray(), Module("STRATEGY.DLL").Find(ResId.Wave, (ushort)608)!.Data[..4].ToArray());
        // An .SPT script is not a PE module, so the constructor refuses it.
        Assert.Throws<InvalidDataException>(() => new PeResources(File("GData", "C3POACT.SPT")));
    }

    [Fact]
    public void CursorsLoadFromTheExe()
    {
        var arrow = Cursors.Load(Module("REBEXE.EXE"), 1001)!;
        Assert.Equal((32, 32, 8), (arrow.Width, arrow.Height, arrow.HotX));
        // Byte (16*32+16)*4+3 = 2115 is the alpha of the pixel at row 16, column 16, which is 255.
        Assert.Equal(255, arrow.Rgba[(16 * 32 + 16) * 4 + 3]);
        // A six-byte buffer is refused as cursor entries.
        Assert.Throws<InvalidDataException>(() => Cursors.Entries(new byte[6]));
    }

    [Fact]
    public void AdvisorScriptsAndSprites()
    {
        var actions = SptFile.Read(File("GData", "IMP22ACT.SPT"));
        Assert.Equal((84, (ushort)403), (actions.Count, actions[0].Steps[1].RcId));
        // Dropping the script's last byte makes it unreadable.
        Assert.Throws<InvalidDataException>(() => SptFile.Read(File("GData", "IMP22ACT.SPT")[..^1]));
        var sprites = new SpriteDll(Module("ALSPRITE.DLL"));
        Assert.Equal(SpriteCommand.Hold, sprites.Command(403).Type);
        // The second word of command 403 names a bitmap 8 wide; the resource id of command 404
        // leads to a clip of two frames.
        Assert.Equal(8, sprites.Bitmap(sprites.Words(403)[1]).Width);
        Assert.Equal(2, sprites.ClipFrames(sprites.Clip(sprites.Command(404).ResId)).Frames.Count);
        Assert.Throws<InvalidDataException>(() => DeltaSprite.Decode(Module("ALSPRITE.DLL").Find(new ResId(302), (ushort)5002)!.Data.Span[..^1]));
    }

    [Fact]
    public void StrategyUiTables()
    {
        var strategy = Module("STRATEGY.DLL");
        Assert.Equal((ushort)10100, ((MenuItem)UiRcData.Decode(256, Rc(strategy, 256))).Image);
        Assert.Equal((ushort)5948, ((LegendText)((LegendPanel)UiRcData.Decode(10183, Rc(strategy, 10183))).Items[1]).String);
        Assert.Equal((ushort)8, ((ScrollSkin)UiRcData.Decode(10650, Rc(strategy, 10650))).Thickness);
        // Decode picks the layout by the id it is given, so the bytes of 256 read as 10650 are
        // refused.
        Assert.Throws<InvalidDataException>(() => UiRcData.Decode(10650, Rc(strategy, 256)));
    }

    private static byte[] Rc(PeResources m, ushort id) => m.Find(ResId.RcData, id)!.Data.ToArray();

    [Fact]
    public void MessagesAdviceAndAccelerators()
    {
        var textstra = Module("TEXTSTRA.DLL");
        var parts = MessageText.Decode(Rc(textstra, 28673));
        Assert.Equal(new MessagePart[] { new MessageLiteral("Report 28673: "), new MessagePlaceholder(1, 0) }, parts);
        Assert.Throws<InvalidDataException>(() => MessageText.Decode(Rc(textstra, 24576)));
        Assert.Equal(new AdviceTopic(2, 2, 20), AdviceTopic.Read(textstra, false)[1]);
        var keys = Accelerator.Decode(Module("TEXTCOMM.DLL").Find(new ResId(9), (ushort)11)!.Data.Span);
        Assert.Equal(new Accelerator(9, 9, 40022), keys[^1]);
    }

    [Fact]
    public void TacticalImagesAndEncyclopaediaPictures()
    {
        var tactical = Module("TACTICAL.DLL");
        var rle = tactical.Find(ResId.Bitmap, (ushort)4000)!.Data.ToArray();
        // Pixels[63] is the last of the 8 by 8 = 64 pixels; two bytes cut from the data are
        // refused.
        Assert.Equal((8, 8, (byte)1), (RleImage.Decode(rle).Width, RleImage.Decode(rle).Height, RleImage.Decode(rle).Pixels[63]));
        Assert.Throws<InvalidDataException>(() => RleImage.Decode(rle[..^2]));
        Assert.True(RleImage.IsPalette(tactical.Find(ResId.Bitmap, (ushort)15001)!.Data.Span));
        var file = StringTable.All(Module("ENCYBMAP.DLL"))[4097];
        // String 4097 names a file under EData, and skipping the 14-byte BMP file header leaves
        // the DIB that FromDib reads.
        Assert.Equal(8, IndexedBitmap.FromDib(File("EData", file).AsSpan(14)).Width);
    }

    [Fact]
    public void TextWrapsAtWordsAndPrefixesUnderline()
    {
        var was = TextLayout.Fallback;
        // Every measurement now gives 6; Fallback is shared static state, so the finally puts the
        // old one back.
        TextLayout.Fallback = (_, _) => 6;
        try
        {
            // An & underlines the next character, and && gives a literal &.
            Assert.Equal([('F', true), ('i', false), ('&', false)], TextLayout.Prefixed("&Fi&&"));
            // Greedy words, the prefix drawing nothing; a word too wide for the line stands alone.
            int width = TextLayout.DrawnWidth(TextLayout.SystemFont, "&ab cd");
            // The width is exactly that of "&ab cd", so both words fit the first line and
            // "efghijk" moves to the next.
            Assert.Equal(["&ab cd", "efghijk"], TextLayout.Lines(TextLayout.SystemFont, "&ab cd efghijk", width));
            // A scroll box cuts a first word wider than the box without an empty line before it.
            Assert.Equal([0, 5], TextLayout.ScrollField(TextLayout.SystemFont, "abcdefgh", 30, 100, 0).Starts);
            // A field at its limit refuses a character typed at the start; overwrite replaces the first one.
            var field = new StringField(TextLayout.SystemFont, 100, 3);
            // The fourth character, 9, is refused at the limit of 3. After Home another 9 is
            // refused, and after Insert the 7 replaces the 1, giving 723.
            foreach (var c in "1239") field.Type(c);
            field.Key(StringField.Keys.Home, false);
            field.Type('9');
            field.Key(StringField.Keys.Insert, false);
            field.Type('7');
            Assert.Equal("723", field.Text);
        }
        finally { TextLayout.Fallback = was; }
    }

    [Fact]
    public void MoviesDecode()
    {
        var movie = new SmackerVideo(File("MDATA", "MDATA.000"));
        // The movie has two frames, so NextFrame gives false once both are read; the first palette
        // entry is 97, and MDATA.300 is refused.
        Assert.True(movie.NextFrame() && movie.NextFrame());
        Assert.False(movie.NextFrame());
        Assert.Equal((16, 16, 97), (movie.Width, movie.Height, (int)movie.Palette[0]));
        Assert.Throws<InvalidDataException>(() => new SmackerVideo(File("MDATA", "MDATA.300")));
        // With the ring-frame flag the size and type tables hold one more entry, for the ring frame.
        var plain = File("MDATA", "MDATA.000");
        // Repeats the four bytes at 0x68 after 0x70, puts a byte of 1 after 0x72 and repeats the
        // last four bytes at the end; setting byte 20 then raises the flag.
        byte[] ring = [.. plain[..0x70], .. plain[0x68..0x6C], .. plain[0x70..0x72], 1, .. plain[0x72..], .. plain[^4..]];
        ring[20] = 1;
        movie = new SmackerVideo(ring);
        Assert.True(movie.NextFrame() && movie.NextFrame());
        Assert.False(movie.NextFrame());
        Assert.Equal(97, movie.Palette[0]);
    }
}

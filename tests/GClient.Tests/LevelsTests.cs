/*
 * Checks the level path from text to client: source text is parsed, encoded to a byte blob,
 * deflated into a packet and handed to LevelStore, which answers every request waiting on that
 * name. The same codecs serve gmaps, whose grid of level names converts positions between map and
 * level coordinates; NPC move queues and gani animation text are tested here as well. Each group
 * pairs well-formed input, traced to exact numbers, with inputs that must throw
 * InvalidDataException or yield null.
 */
using GClient.Networking;
using GShared.Animations;
using GShared.Levels;
using GShared.Networking;
using GShared.Networking.Packets;
using GShared.Npcs;
using GShared.Players;

namespace GClient.Tests;

public class LevelsTests
{
    /// <summary>
    /// rect 0 2 3 1 5 fills columns 0 to 2 of row 2 with tile 5 on the second layer (index 1), type
    /// 22 5 gives tile 5 the type 22, and the link covers x 6 to 8 and y 0 to 1.
    /// </summary>
    private const string Source = """
        size 8 6
        partof world.gmap
        layer 0
        layer -1          # upper layer, empty but for the wall
        rect 0 2 3 1 5
        type 22 5
        link 6 0 2 1 north.lvl 3.5 60
        """;

    /// <summary>
    /// RawSize travels with the deflated blob so that the inflated length can be checked; the
    /// decompression cases below throw when that size is one byte off either way.
    /// </summary>
    private static LevelDataPacket DataPacket(string name, byte[] raw)
        => new() { Name = name, DeflatedData = LevelCodec.Compress(raw), RawSize = (uint)raw.Length, TilesetName = "tiles.png" };

    [Fact]
    public void LevelRequestedThroughTheStoreArrivesWhole()
    {
        var sent = new List<IPacket>();
        var store = new LevelStore(sent.Add);
        var got = new List<(LevelData?, string?)>();
        // The second request for the same name waits on the first, so only one LevelRequestPacket
        // goes out, and its CachedHash is empty because nothing is cached yet.
        store.Request("Start.lvl", (d, t) => got.Add((d, t)));
        store.Request("Start.lvl", (d, t) => got.Add((d, t)));
        Assert.Empty(Assert.IsType<LevelRequestPacket>(Assert.Single(sent)).CachedHash);

        byte[] raw = LevelCodec.Encode(LevelCodec.Parse("Start.lvl", Source));
        // A single data packet satisfies both waiting callbacks.
        Assert.True(store.HandlePacket(DataPacket("Start.lvl", raw)));
        Assert.Equal(2, got.Count);
        var (level, tileset) = got[0];
        Assert.Equal("tiles.png", tileset);
        Assert.Equal((8, 6, 2), (level!.Width, level.Height, level.Layers.Count));
        // Tile (2, 2) lies in the rect's columns 0 to 2; tile (3, 2) is outside it and reads -1.
        Assert.Equal(5, level.GetTile(1, 2, 2));
        Assert.Equal(-1, level.GetTile(1, 3, 2));
        Assert.True(level.NameIs("start.LVL") && level.PartOf == "world.gmap");
        // The link spans x 6 to 8 with its far edge exclusive, so 7.9 is inside and 8 is not.
        Assert.True(level.Links[0].Contains(7.9f, 0.5f));
        Assert.False(level.Links[0].Contains(8f, 0.5f));
        Assert.Equal(("north.lvl", 3.5f, 60f), (level.Links[0].Target, level.Links[0].TargetX, level.Links[0].TargetY));
        // TileType returns 22 inside tile (2, 2), 0 for the empty tile (3, 2) and -1 off the
        // board.
        Assert.Equal(22, level.TileType(2.5f, 2.5f));
        Assert.Equal(0, level.TileType(3f, 2f));
        Assert.Equal(-1, level.TileType(-0.1f, 2f));
        // The box x 2.5 to 4.5, y 1 to 2.5 overlaps tile (2, 2); the box at x 3 misses columns 0
        // to 2, and its bottom edge stops at row 2.
        Assert.True(level.RectBlocked(2.5f, 1f, 2f, 1.5f));
        Assert.False(level.RectBlocked(3f, 1f, 2f, 1f));
        Assert.False(level.RectBlocked(0f, 3f, 2f, 1f));    // far edges are exclusive: ends at y = 4
        Assert.True(level.RectBlocked(7f, 4f, 2f, 1f));     // leaves the board

        // Asked again, the cached copy's hash goes along and an up-to-date answer delivers it.
        store.Request("START.lvl", (d, t) => got.Add((d, t)));
        // The hash is SHA-256 of the raw, inflated bytes, and the cache lookup ignores case, since
        // START.lvl finds the entry for Start.lvl.
        Assert.Equal(System.Security.Cryptography.SHA256.HashData(raw), ((LevelRequestPacket)sent[^1]).CachedHash);
        store.HandlePacket(new LevelUpToDatePacket { Name = "START.lvl", TilesetName = "tiles.png" });
        // An up-to-date answer hands back the cached object itself rather than a fresh parse.
        Assert.Same(level, got[^1].Item1);
    }

    [Fact]
    public void TruncatedOrCorruptBlobsAreRefused()
    {
        byte[] raw = LevelCodec.Encode(LevelCodec.Parse("a.lvl", Source));
        // Cutting three bytes and adding one both fail to decode, and a level blob is also refused
        // by the gmap decoder.
        Assert.Throws<InvalidDataException>(() => LevelCodec.Decode(raw[..^3]));
        Assert.Throws<InvalidDataException>(() => LevelCodec.Decode([.. raw, 0]));
        Assert.Throws<InvalidDataException>(() => GmapCodec.Decode(raw));
        Assert.Throws<InvalidDataException>(() => LevelCodec.Decompress(LevelCodec.Compress(raw), raw.Length + 1));
        Assert.Throws<InvalidDataException>(() => LevelCodec.Decompress(LevelCodec.Compress(raw), raw.Length - 1));
        // The rect starts at x 3 and is 2 wide on a 4-wide board, so it would run past the edge.
        Assert.Throws<InvalidDataException>(() => LevelCodec.Parse("b.lvl", "size 4 4\nlayer 0\nrect 3 3 2 1 7"));

        var store = new LevelStore(_ => { });
        // Both values are seeded non-null so that the null asserts prove the callback ran with
        // (null, null).
        LevelData? level = new("x", 1, 1);
        string? tileset = "";
        store.Request("a.lvl", (d, t) => (level, tileset) = (d, t));
        byte[] deflated = LevelCodec.Compress(raw);
        // Flipping a byte in the middle corrupts the deflate stream; HandlePacket does not throw
        // and instead reports the failure to the waiting callback.
        deflated[deflated.Length / 2] ^= 0xFF;
        store.HandlePacket(new LevelDataPacket { Name = "a.lvl", DeflatedData = deflated, RawSize = (uint)raw.Length });
        Assert.Null(level);
        Assert.Null(tileset);
    }

    [Fact]
    public void GmapConvertsAtCellEdges()
    {
        // Each line is a row and each space-separated word a cell; '-' marks an empty cell, which
        // NameAt returns as an empty string, and NameAt(0, 1) means column 0, row 1.
        byte[] raw = GmapCodec.Encode(GmapCodec.Parse("w.gmap", "a.lvl b.lvl\nc.lvl -  # empty cell\n"));
        LevelStore.GmapInfo? info = null;
        var store = new LevelStore(_ => { });
        store.RequestGmap("w.gmap", i => info = i);
        store.HandlePacket(new GmapDataPacket { Name = "w.gmap", DeflatedData = LevelCodec.Compress(raw),
            RawSize = (uint)raw.Length, TilesetName = "t.png", WindowRadius = 1, SegWidth = 64, SegHeight = 32 });
        var map = info!.Map;
        Assert.Equal((2, 2, "c.lvl", ""), (map.Width, map.Height, map.NameAt(0, 1), map.NameAt(1, 1)));

        // Cells are 64 × 32: x 64 starts column 1 while y 31.5 is still in row 0, giving b.lvl at
        // local (0, 31.5).
        Assert.True(map.TryToLocal(64f, 31.5f, 64, 32, out string name, out int col, out int row, out float lx, out float ly));
        Assert.Equal(("b.lvl", 1, 0, 0f, 31.5f), (name, col, row, lx, ly));
        // x 63.75 stays in column 0 while y 32 opens row 1, giving c.lvl at (63.75, 0), so each
        // cell owns its near edges.
        Assert.True(map.TryToLocal(63.75f, 32f, 64, 32, out name, out _, out _, out lx, out ly));
        Assert.Equal(("c.lvl", 63.75f, 0f), (name, lx, ly));
        // Negative coordinates, the empty cell and row 2 of a two-row map all give false.
        Assert.False(map.TryToLocal(-0.25f, 0f, 64, 32, out _, out _, out _, out _, out _));
        Assert.False(map.TryToLocal(64f, 32f, 64, 32, out _, out _, out _, out _, out _));   // the empty cell
        Assert.False(map.TryToLocal(0f, 64f, 64, 32, out _, out _, out _, out _, out _));

        // Names match without regard to case; c.lvl is in row 1, so its y of 31.9 becomes 32 +
        // 31.9.
        Assert.True(map.TryToGlobal("C.LVL", 0f, 31.9f, 64, 32, out float gx, out float gy));
        Assert.Equal((0f, 63.9f), (gx, gy));
        Assert.False(map.TryToGlobal("d.lvl", 0f, 0f, 64, 32, out _, out _));
    }

    [Fact]
    public void NpcMoveQueueReachesChainsAndStops()
    {
        var queue = new NpcMoveQueue();
        var events = new List<NpcMoveEvent>();
        var opts = NpcMoveOptions.Cache | NpcMoveOptions.ApplyDir | NpcMoveOptions.EventWhenDone;
        // The first segment moves 4 right over 1 second; the second, 2 up over 0.5 seconds, starts
        // where the first one ends.
        queue.Move(10, 10, 4, 0, 1f, opts, out var first, local: true);
        queue.Move(10, 10, 0, -2, 0.5f, opts, out _, local: true);      // chains from (14, 10)
        float x = 10, y = 10;
        queue.Advance(ref x, ref y, 0.5f, (_, _) => true, events);      // no BlockCheck: never asks
        Assert.Equal((12f, 10f), (x, y));
        Assert.Equal(new NpcMoveEvent(first, true, Direction.Right, false), Assert.Single(events));
        events.Clear();
        // The first 0.5 s finishes the first segment at (14, 10), and the remaining 0.25 s covers
        // half of the second segment's -2, giving (14, 9); each segment emits an event here.
        queue.Advance(ref x, ref y, 0.75f, (_, _) => false, events);
        Assert.Equal((14f, 9f), (x, y));
        Assert.Equal([true, false], events.Select(e => e.FiresFinished));
        Assert.Equal(Direction.Up, events[1].Facing);
        // The last 0.25 s of movement ends at (14, 8), and the rest of this 1 s step goes unused.
        queue.Advance(ref x, ref y, 1f, (_, _) => false, events);
        Assert.Equal((14f, 8f), (x, y));
        Assert.False(queue.IsMoving);

        // With BlockCheck the callback is consulted and reports blocked past x 16.5; the NPC stays
        // at (14, 8) rather than moving part way, and IsMoving ends false even though a segment
        // was queued behind.
        queue.Start(new NpcMoveSegment(20, 8, 2f, NpcMoveOptions.BlockCheck, false));
        queue.Enqueue(new NpcMoveSegment(0, 0, 0f, NpcMoveOptions.None, false));
        queue.Advance(ref x, ref y, 1f, (px, _) => px > 16.5f, events);
        Assert.Equal((14f, 8f), (x, y));
        Assert.False(queue.IsMoving);
    }

    [Fact]
    public void GaniTextParsesAndBrokenOnesAreRefused()
    {
        var gani = GaniParser.Parse("""
            # walk
            sprite 1 body 0 0 32 32
            sprite 2 head 0 32 32 32
            head head0.png
            loop
            setbackto idle
            frame 0.1
            all 1 0 16 2 0 0
            down 1 0 17 2 0 1
            sound step.wav
            frame
            up 2 0 0
            script
            // # stays in the script
            player.chat = 'hi';
            """);
        Assert.True(gani.Loop && !gani.Continuous);
        Assert.Equal(("idle", "head0.png", ""), (gani.SetBackTo, gani.DefaultHead, gani.DefaultBody));
        // Sprite 2 is declared with the source word head, which maps to Gani.HeadSource.
        Assert.Equal(new GaniSprite(Gani.HeadSource, 0, 32, 32, 32), gani.Sprites[2]);
        Assert.Equal(2, gani.Frames.Count);
        var frame = gani.Frames[0];
        Assert.Equal((0.1f, "step.wav"), (frame.Wait, frame.Sound));
        // An all line places its sprites in every direction, as Left shows; a down line then
        // replaces that direction's list, which is why Down[1] is sprite 2 at (0, 1) rather than
        // an appended entry.
        Assert.Equal([new GaniPlacement(1, 0, 16), new GaniPlacement(2, 0, 0)], frame.Directions[(int)Direction.Left]);
        Assert.Equal(new GaniPlacement(2, 0, 1), frame.Directions[(int)Direction.Down][1]);
        // A frame line without a number takes DefaultWait, and this frame places only up, so Down
        // stays empty and nothing is inherited from the first frame.
        Assert.Equal(GaniParser.DefaultWait, gani.Frames[1].Wait);
        Assert.Empty(gani.Frames[1].Directions[(int)Direction.Down]);
        Assert.Equal("// # stays in the script\nplayer.chat = 'hi';", gani.Script);

        // Refused, in order: a placement of undeclared sprite 2, a sprite line one number short, a
        // frame line that comes after script and so is read as script text, and a negative wait.
        Assert.Throws<InvalidDataException>(() => GaniParser.Parse("sprite 1 body 0 0 32 32\nframe\ndown 2 0 0"));
        Assert.Throws<InvalidDataException>(() => GaniParser.Parse("sprite 1 body 0 0 32\nframe"));
        Assert.Throws<InvalidDataException>(() => GaniParser.Parse("loop\nscript\nframe"));
        Assert.Throws<InvalidDataException>(() => GaniParser.Parse("frame -1"));
    }
}

/*
 * Tests for client-side world behaviour: gmap windows and collision across member levels, light
 * blocked by tiles and limited by cones, animation frame timing with looping and setback, local
 * player movement blocking, NPC moves, and particle emitter bursts. Each test builds its own world
 * from in-memory levels made by OpenLevel or from files in a temp folder. Asset loaders are
 * callbacks that call their completion handler at once, so results are ready on the next update.
 * No state is shared between tests.
 */
using GClient.Animations;
using GClient.Audio;
using GClient.Levels;
using GClient.Networking;
using GClient.Npcs;
using GClient.Particles;
using GClient.Players;
using GClient.Rendering;
using GShared.Levels;
using GShared.Networking.Packets;
using Microsoft.Xna.Framework;

namespace GClient.Tests;

public sealed class WorldTests
{
    /// <summary>An open level of the given size, with solid tiles (tile id 1) at the given spots.</summary>
    internal static LevelData OpenLevel(int width, int height, params (int X, int Y)[] walls)
    {
        var data = new LevelData("test.lvl", width, height);
        // Walls are written into layer 0, so that layer is added before SetTile runs.
        data.AddLayer(0);
        // Marks tile id 1 as solid, which makes every wall placed below block.
        data.TileTypes[1] = LevelData.Solid;
        foreach (var (x, y) in walls) data.SetTile(0, x, y, 1);
        return data;
    }

    [Fact]
    public void GmapWindowIsClippedAtTheMapEdgeAndUnloadedMembersBlock()
    {
        // The bottom-right cell is empty.
        var map = new GmapData(3, 3, [.. Enumerable.Range(0, 9).Select(i => i < 8 ? $"m{i}.lvl" : "")]);
        var gmap = new GmapContext("w.gmap", map, 8, 8, "tiles.png", 1);

        // From the corner cell, the 3x3 window around it is clipped to the four cells that lie on
        // the map.
        Assert.Equal([(0, 0), (1, 0), (0, 1), (1, 1)], gmap.WindowCells((0, 0)));
        // The centre would see all nine cells, but cell (2,2) has an empty name and is left out,
        // giving 8.
        Assert.Equal(8, gmap.WindowCells((1, 1)).Count());
        // Around (2,2), the cell itself is empty, so only three neighbours remain.
        Assert.Equal([(1, 1), (2, 1), (1, 2)], gmap.WindowCells((2, 2)));
        // With 8-tile members, x -0.5 floors to cell -1 and y 16 lands in cell 2.
        Assert.Equal((-1, 2), gmap.CellAt(-0.5f, 16f));

        // Only the first member is in: its right edge blocks, the walls of the next one count once it is.
        gmap.Loaded[(0, 0)] = new Level(OpenLevel(8, 8));
        // Spanning x 6 to 8 stays inside member (0,0).
        Assert.False(gmap.RectBlocked(6, 1, 2, 1));
        // Half a tile further, the rect reaches member (1,0), which isn't loaded and so blocks.
        Assert.True(gmap.RectBlocked(6.5f, 1, 2, 1));
        gmap.Loaded[(1, 0)] = new Level(OpenLevel(8, 8, (1, 1)));
        Assert.False(gmap.RectBlocked(6.5f, 1, 2, 1));
        // Spanning x 7.5 to 9.5 covers world tile (9,1), the wall at local (1,1) of member (1,0).
        Assert.True(gmap.RectBlocked(7.5f, 1, 2, 1));
        Assert.Equal(LevelData.Solid, gmap.TileType(9.5f, 1.5f));
        // y 9 falls in row 1 of the map, where no member is loaded.
        Assert.Equal(-1, gmap.TileType(1, 9));
        Assert.Equal(1, gmap.GetTile(0, 9, 1));
        // A layer that the member doesn't have also reads -1.
        Assert.Equal(-1, gmap.GetTile(1, 9, 1));
    }

    [Fact]
    public void LightIsBlockedBehindASolidTile()
    {
        var lighting = new LightingSystem();
        LightingSystem.LightSource light = new(new Vector2(5.5f, 5.5f), Vector3.One, 1f, 6f, LightShape.Circle, 0f, MathF.Tau, 0);
        // With ambient at zero, any tile that gets no light reads pure black.
        lighting.SetAmbient(0, 0, 0);
        lighting.Update(null!, new Rectangle(0, 0, 320, 160), (x, y) => x == 7 && y == 5, [light]);

        Assert.NotEqual(Color.Black, lighting.LightAt(3, 5));
        // The solid tile itself is lit, but tile (9,5) behind it on the same row is shadowed,
        // while (9,7) off that line still gets light.
        Assert.NotEqual(Color.Black, lighting.LightAt(7, 5));
        Assert.Equal(Color.Black, lighting.LightAt(9, 5));
        Assert.NotEqual(Color.Black, lighting.LightAt(9, 7));
        Assert.Equal(Color.Black, lighting.LightAt(12, 5));

        // A cone lights only its arc: pointing up, the tiles below stay dark.
        lighting.Update(null!, new Rectangle(0, 0, 320, 160), (_, _) => false,
            [light with { Shape = LightShape.Cone, DirRadians = MathF.PI / 2, ArcRadians = MathF.PI / 2 }]);
        // The tile above is lit and the tile below is dark, so a direction of π/2 points toward
        // smaller y.
        Assert.NotEqual(Color.Black, lighting.LightAt(5, 3));
        Assert.Equal(Color.Black, lighting.LightAt(5, 7));

        lighting.ResetAmbient();
        lighting.Update(null!, new Rectangle(0, 0, 320, 160), (_, _) => false, [light]);
        // After the reset, the default ambient makes even unlit tiles white.
        Assert.Equal(Color.White, lighting.LightAt(12, 5));
    }

    [Fact]
    public void AnimationStepsFramesByTheirWaitsLoopsAndSetsBack()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Join(dir, "walk.gani"), "sprite 1 body 0 0 32 32\nloop\nframe 0.25\nall 1 0 0\nframe 0.5\nall 1 0 0\n");
        File.WriteAllText(Path.Join(dir, "hit.gani"), "setbackto idle\nframe 0.25\nsound hit.wav\nframe 0.25\n");
        // Reports the path only when the file exists in the temp folder, otherwise null.
        var gans = new GanManager((name, _, done) => done(File.Exists(Path.Join(dir, name)) ? Path.Join(dir, name) : null));
        var sounds = new List<string>();
        var player = new Player(isLocal: false, Vector2.Zero);
        // A setback to idle therefore appears as "sit".
        player.Animation.ResolveAni = name => name == "idle" ? "sit" : name;
        void Step(float seconds) => player.Update(seconds, gans, new SoundManager((name, _) => sounds.Add(name)));

        player.Animation.SetAni("walk");
        Step(0f);
        Assert.Equal(0, player.Animation.Frame);
        // 0.25 s uses up frame 0's wait.
        Step(0.25f);
        Assert.Equal(1, player.Animation.Frame);
        // 0.375 s is short of frame 1's 0.5 s wait, and the next 0.125 s completes it, so the loop
        // wraps to frame 0.
        Step(0.375f);
        Assert.Equal(1, player.Animation.Frame);
        Step(0.125f);
        Assert.Equal(0, player.Animation.Frame);

        player.Animation.SetAni("hit");
        Step(0.25f);
        // The sound on the second frame plays once the first 0.25 s frame ends.
        Assert.Equal(["hit.wav"], sounds);
        Assert.Equal("hit", player.Ani);
        Step(0.25f);
        // When the last frame ends, the animation sets back to idle, resolved to "sit".
        Assert.Equal("sit", player.Ani);
    }

    [Fact]
    public void PlayerIsStoppedByASolidTileAndAtAnUnloadedMember()
    {
        var players = new PlayerManager(new NetworkClient(Directory.CreateTempSubdirectory().FullName),
            new GanManager((_, _, done) => done(null)), new SoundManager((_, done) => done(null)));
        players.SetLevel(OpenLevel(16, 16, (5, 3)));
        players.SetLocalPosition(1, 2);
        players.MoveLocalTo(2.5f, 2);
        Assert.Equal(new Vector2(2.5f, 2), players.Local.Position);
        // At x 3.5 the player touches the wall at (5,3), so the move is refused.
        players.MoveLocalTo(3.5f, 2);
        Assert.Equal(new Vector2(2.5f, 2), players.Local.Position);

        var gmap = new GmapContext("w.gmap", new GmapData(2, 1, ["a.lvl", "b.lvl"]), 8, 8, "tiles.png", 1);
        gmap.Loaded[(0, 0)] = new Level(OpenLevel(8, 8));
        players.SetGmap(gmap);
        players.MoveLocalTo(6f, 2);
        players.MoveLocalTo(6.5f, 2);
        // At x 6.5 the player would reach unloaded member (1,0) at x 8.
        Assert.Equal(new Vector2(6f, 2), players.Local.Position);
        gmap.Loaded[(1, 0)] = new Level(OpenLevel(8, 8));
        players.MoveLocalTo(9f, 2);
        Assert.Equal(new Vector2(9f, 2), players.Local.Position);
    }

    [Fact]
    public void NpcFollowsAddMoveAndStop()
    {
        // An NPC with no script or classes never reaches the runtime.
        var npcs = new NpcClientManager(new GanManager((_, _, done) => done(null)), new SoundManager((_, done) => done(null)),
            null!, name => name == "a.lvl" ? new Vector2(8, 0) : null, (_, _, _, _) => false);
        npcs.HandleAdd(new NpcAddPacket { NpcId = 1, LevelName = "a.lvl", X = 2, Y = 3 }, null!);
        npcs.HandleMove(new NpcMovePacket { NpcId = 1, ToX = 6, ToY = 3, Duration = 1 });
        npcs.Update(0.5f);
        // Moving from 2 to 6 over 1 s puts the NPC at the halfway point, 4, after 0.5 s.
        Assert.Equal(4.0, npcs.ReadProp(1, "x"));
        npcs.HandleMoveStop(new NpcMoveStopPacket { NpcId = 1, X = 5, Y = 1 });
        npcs.Update(0.5f);
        // A stop replaces the move in progress and snaps the NPC to the given spot.
        Assert.Equal((5.0, 1.0), ((double)npcs.ReadProp(1, "x"), (double)npcs.ReadProp(1, "y")));
    }

    [Fact]
    public void EmitterSwitchedOnLateFiresOneBurstNotTheMissedOnes()
    {
        var particles = new ParticleEmitterManager(new ScriptImageManager((_, done) => done(null)), (_, done) => done(""));
        particles.Set("img", 1, "", System.Text.Json.JsonDocument.Parse("""{"emitautomatically":false}""").RootElement);
        particles.Update(5f, new Rectangle(0, 0, 640, 480));
        particles.Set("img", 1, "", System.Text.Json.JsonDocument.Parse("""{"emitautomatically":true}""").RootElement);
        // Five seconds passed with emission off, yet switching it on yields one particle, not a
        // backlog.
        particles.Update(0.1f, new Rectangle(0, 0, 640, 480));

        Assert.Equal(1.0, particles.Read("img", 1, "", "emittedparticles"));
    }
}

/*
 * Drives the client's script runtime through its managers the way a running game would: a weapon,
 * NPC or projectile script is loaded, then a key, a packet or a frame update is fed to a manager,
 * and the test checks what the script wrote back. Outgoing packets land in _sent, client flag
 * writes in _clientFlags and every wall query in _wallProbes, so each test asserts on side effects
 * rather than on a screen. Construction order matters: WeaponRuntime is built before the NPC and
 * projectile managers that take it, and AttachNpcs closes the loop once both exist.
 */
using System.Collections;
using System.Reflection;
using GClient.Animations;
using GClient.Audio;
using GClient.Networking;
using GClient.Npcs;
using GClient.Players;
using GClient.Projectiles;
using GClient.Rendering;
using GClient.Scripting;
using GClient.UI;
using GShared.Levels;
using GShared.Networking;
using GShared.Networking.Packets;
using GShared.Players;
using Microsoft.Xna.Framework;

namespace GClient.Tests;

/// <summary>
/// The in-game managers and the script runtime, joined as GameScene.Enter joins them, on one open
/// level with a wall at (6, 2); the scene's own callbacks are the level's, and what the runtime
/// sends or writes as client flags is kept.
/// </summary>
public sealed class InGameTests : IDisposable
{
    /// <summary>
    /// The projectile test's numbers rely on the wall at column 6, row 2, four tiles ahead of a
    /// shot fired from x 2 along row 2.
    /// </summary>
    private readonly LevelData _level = WorldTests.OpenLevel(16, 16, (6, 2));
    private readonly List<IPacket> _sent = [];
    private readonly List<(string Name, string Json)> _clientFlags = [];
    private readonly List<Vector2> _wallProbes = [];
    private readonly FlagCache _flags = new();
    private readonly ScriptImageManager _images = new((_, done) => done(null));
    private readonly PlayerManager _players;
    private readonly WeaponRuntime _weapons;
    private readonly NpcClientManager _npcs;
    private readonly ProjectileClientManager _projectiles;

    public InGameTests()
    {
        // Each loader calls its done callback at once with null, so no animation, sound or image
        // file is read and every load completes inside the call that asked for it.
        var gans = new GanManager((_, _, done) => done(null));
        var sounds = new SoundManager((_, done) => done(null));
        // The network client gets a fresh temporary folder for each test instance; SetLevel then
        // places the local player on the test level, whose name the level lookups below compare
        // against.
        _players = new PlayerManager(new NetworkClient(Directory.CreateTempSubdirectory().FullName), gans, sounds);
        _players.SetLevel(_level);
        // Records each box a manager asks about before answering from the level, so a test can
        // check where and how often collision was probed.
        bool OnWall(double x, double y, double w, double h)
        {
            _wallProbes.Add(new Vector2((float)x, (float)y));
            return _level.RectBlocked((float)x, (float)y, (float)w, (float)h);
        }
        // Every outgoing packet goes to _sent, flag JSON is looked up in _flags and client flag
        // writes are recorded in _clientFlags; the remaining callbacks return fixed answers.
        _weapons = new WeaponRuntime(_players, new WeaponRuntime.LocalPlayerAdapter(_players, () => _level.Name),
            new GuiManager(), _images, new Camera(), _sent.Add, () => { }, (layer, x, y) => _level.GetTile(layer, x, y),
            OnWall, (x, y) => _level.TileType((float)x, (float)y), (_, _, _) => null!, (_, _, _) => null!,
            _flags.JsonFor, (name, json) => _clientFlags.Add((name, json)), _ => true, () => [], (_, _) => "{}", _sent.Add);
        // NPC positions resolve only on the test level, at offset zero; a name of any other level
        // gives null.
        _npcs = new NpcClientManager(gans, sounds, _weapons, name => name == _level.Name ? Vector2.Zero : null, OnWall);
        // NpcClientManager needs the weapon runtime in its constructor, so the runtime learns of
        // the NPC manager only here, after both exist.
        _weapons.AttachNpcs(_npcs);
        // Only projectiles on the test level are flown, which is why projectile 5 on other.lvl
        // never probes a wall.
        _projectiles = new ProjectileClientManager(gans, sounds, _weapons, name => name == _level.Name, OnWall, () => 1);
    }

    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so each test gets its
    /// own weapon runtime.
    /// </summary>
    public void Dispose() => _weapons.Dispose();

    [V8Fact]
    public void ProjectileFliesByItsSpeedFreezesAtASolidTileAndItsStopReachesTheScripts()
    {
        _weapons.LoadWeapon("Bow", "export function onShotAt(x, y, data) { client.shot = [x, y, data.power]; }");
        _projectiles.HandleAdd(new ProjectileAddPacket
            { ProjectileId = 4, LevelName = "test.lvl", X = 2, Y = 2.5f, Speed = 4, Lifetime = 10, DataJson = """{"power":3}""" });
        _projectiles.HandleAdd(new ProjectileAddPacket { ProjectileId = 5, LevelName = "other.lvl", Speed = 4, Lifetime = 10 });
        // Cleared so the assertion below sees only the probes made by the three updates.
        _wallProbes.Clear();
        // Centre 2 + 4 × 0.5 = 4 gives a 0.5-wide box starting at 3.75; the next centre, 6, puts
        // the box at 5.75 to 6.25, on the wall's column 6.
        for (var i = 0; i < 3; i++) _projectiles.Update(0.5f);

        // Each step tests the box around the next centre: 4, then 6 meets the wall and the third step
        // finds it frozen. The projectile of another level never flies.
        Assert.Equal([new Vector2(3.75f, 2.25f), new Vector2(5.75f, 2.25f)], _wallProbes);
        // The stop reports where the shot froze, (5.5, 2.5); onShotAt receives those coordinates
        // together with the data from the add, so the flag holds x, y and power 3 from DataJson.
        _projectiles.HandleStop(new ProjectileStopPacket { ProjectileId = 4, Reason = ProjectileStopReason.HitWall, X = 5.5f, Y = 2.5f });
        Assert.Equal([("shot", "[5.5,2.5,3]")], _clientFlags);
    }

    [V8Fact]
    public void WeaponReactsToAKeyWithAnImageTextAndAClientFlagAndReadsClientrFlags()
    {
        _weapons.LoadWeapon("Purse", """
            export function onKeyPressed(key) {
                if (key !== 'G') return;
                findimg(3).text = 'gold ' + clientr.gold;
                client.opened = key;
            }
            """);
        // A flag snapshot, as the server sends it after the join.
        _flags.LoadScope("clientr", """{"gold":7}""");
        // ReseedFlags passes the loaded snapshot on to the scripts, and it runs before the keys
        // are pressed so that clientr.gold already reads 7.
        _weapons.ReseedFlags();
        // 'H' returns early, so only the 'G' press can create an image or write a flag; the single
        // flag entry asserted below depends on that.
        _weapons.TriggerEvent("onKeyPressed", "H");
        _weapons.TriggerEvent("onKeyPressed", "G");

        // ScriptImageManager keeps its images in a private dictionary; Single also proves that
        // findimg(3) created exactly one image.
        var image = ((IDictionary)typeof(ScriptImageManager).GetField("_images", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(_images)!).Values.Cast<object>().Single();
        Assert.Equal("gold 7", image.GetType().GetField("Text")!.GetValue(image));
        // Client flags are stored as JSON, so the string G is recorded with its quotes.
        Assert.Equal([("opened", "\"G\"")], _clientFlags);
    }

    [V8Fact]
    public void NpcScriptSetsItsPropsAndALightAnswersATriggerAndHearsItsMoveEnd()
    {
        const string js = """
            export function onCreated() { this.dir = 3; this.drawaslight(); this.lightradius = 5; }
            export function onActionWave(who) { this.chat = 'hi ' + who; this.move(2, 0, 1, 8); }
            export function onMovementFinished() { this.chat = 'done'; }
            """;
        // The NPC starts at (2, 8) on the test level; onCreated runs when it is added and sets
        // dir, the light flag and the light radius.
        _npcs.HandleAdd(new NpcAddPacket { NpcId = 1, LevelName = "test.lvl", X = 2, Y = 8, ClientJs = js },
            new WeaponRuntime.PlayerSnapshot(_players.Local));
        // Script numbers come back as doubles, hence 3.0.
        Assert.Equal(3.0, _npcs.ReadProp(1, "dir"));
        var lights = new List<LightingSystem.LightSource>();
        _npcs.CollectLights(lights);
        Assert.Equal(5f, Assert.Single(lights).RadiusTiles);

        // Action 'wave' reaches the script as onActionWave, and the ParamsJson array supplies its
        // arguments.
        _npcs.HandleClientTrigger(new NpcTriggerClientPacket { NpcId = 1, Action = "wave", ParamsJson = """["ann"]""" });
        Assert.Equal("hi ann", _npcs.ReadProp(1, "chat"));
        // x goes 2 → 3 → 4 over two half-second updates, so move(2, 0, 1, 8) covers 2 tiles in 1
        // second, and chat becomes 'done' only once the move has ended.
        _npcs.Update(0.5f);
        Assert.Equal((3.0, "hi ann"), ((double)_npcs.ReadProp(1, "x"), _npcs.ReadProp(1, "chat")));
        _npcs.Update(0.5f);
        Assert.Equal((4.0, "done"), ((double)_npcs.ReadProp(1, "x"), _npcs.ReadProp(1, "chat")));
    }

    [V8Fact]
    public void ImageActorAssignedAnewReadsItsDefaultsNotThePreviousActor()
    {
        _weapons.LoadWeapon("Doll", """
            let pic;
            export function onKeyPressed(key) {
                if (key === 'A') {
                    pic = new GuiImageCtrl('Pic');
                    pic.actor = { colors: ['1,1,1', '2,2,2', '3,3,3', '4,4,4', '5,5,5'], dir: 'left' };
                    return;
                }
                pic.actor = { ani: 'walk' };
                pic.actor.colors[1] = '9,9,9';
                client.seen = [pic.actor.colors[0], pic.actor.colors[1], pic.actor.dir];
            }
            """);
        // Key 'A' creates the image and gives it a full actor; any other key then assigns a second
        // actor that sets only ani.
        _weapons.TriggerEvent("onKeyPressed", "A");
        _weapons.TriggerEvent("onKeyPressed", "B");

        // colors[0] and dir come from the defaults rather than from the first actor's '1,1,1' and
        // 'left', so the new actor replaces the old one instead of merging into it, while
        // colors[1] shows that the default array can still be written.
        Assert.Equal([("seen", $"[\"{PlayerColors.Default.ToStrings()[0]}\",\"9,9,9\",\"down\"]")], _clientFlags);
    }
}

using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using GClient.Networking;
using GClient.Scenes;
using GClient.Session;
using GClient.UI;
using GShared.Networking.Packets;
using Gum.Forms.Controls;
using Microsoft.Xna.Framework;
using Servers;

namespace GClient.Tests;

/// <summary>
/// ClientSession and NetworkClient against the stand-ins over loopback, wired as Game1 wires them and
/// pumped as Game1.Update pumps them, less the scenes' Update: GameScene's draws its light map through
/// the GraphicsDevice, which a Game1 that never runs (SDL's dummy video driver, no window) lacks, and
/// the other scenes do nothing there.
/// </summary>
[Collection("StandIns")]
public sealed class SessionTests : IAsyncLifetime
{
    private static readonly Game1 Game;

    static SessionTests()
    {
        // The session saves settings.json: into a folder of the tests' own, not the user's.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateDirectory(Path.Join(Path.GetTempPath(), "gclient-session-config")).FullName);
        Environment.SetEnvironmentVariable("SDL_VIDEODRIVER", "dummy");
        Game = new Game1();
    }

    private readonly StandIns _servers = StandIns.Start(StandIns.DefaultDataDir,
        new StandInPorts(Loopback.FreePort(), Loopback.FreePort(), Loopback.FreePort(), Loopback.FreePort(), Loopback.FreePort(), Loopback.FreePort()));
    private readonly string _cache = Directory.CreateTempSubdirectory("gclient-session-").FullName;
    private readonly ConcurrentQueue<Action> _mainThread = new();
    private readonly ClientSettings _settings;
    private readonly NetworkClient _network;
    private readonly SceneManager _scenes = new();
    private readonly ClientSession _session;
    private string _token = "";

    public SessionTests()
    {
        var p = _servers.Ports;
        _settings = new ClientSettings
        {
            AuthUrl = $"http://127.0.0.1:{p.Auth}", ListerUrl = $"http://127.0.0.1:{p.Lister}",
            SocialUrl = $"ws://127.0.0.1:{p.Social}/ws", UpdateUrl = $"http://127.0.0.1:{p.Update}",
            LoginServerPort = p.Login,
        };
        _network = new NetworkClient(_cache);
        var serverList = new ServerListService(_settings.ListerUrl);
        var social = new SocialClient(_settings.SocialUrl, _mainThread.Enqueue);
        _session = new ClientSession(_network, _settings, serverList, social, new GuiManager(), _mainThread.Enqueue);
        _session.Attach(new SceneContext
        {
            Game = Game, Network = _network, Settings = _settings, Auth = new AuthService(_settings.AuthUrl),
            ServerList = serverList, Social = social, Gui = new GuiManager(), Session = _session, Scenes = _scenes,
            Updates = new UpdateService(_settings.UpdateUrl, false), RunOnMainThread = _mainThread.Enqueue,
        });
    }

    public async Task InitializeAsync()
    {
        var auth = new AuthService(_settings.AuthUrl);
        Assert.True((await auth.SignupAsync("ann@example.org", "ann", "password1")).Success);
        _token = (await auth.LoginAsync("ann@example.org", "password1")).Token;
    }

    public async Task DisposeAsync()
    {
        _session.Shutdown();
        _network.Dispose();
        await _servers.DisposeAsync();
        Directory.Delete(_cache, recursive: true);
    }

    /// <summary>Runs frames until the condition holds (10 s at most).</summary>
    private void PumpUntil(Func<bool> done)
    {
        var time = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16));
        for (var deadline = DateTime.UtcNow.AddSeconds(10); !done(); Thread.Sleep(5))
        {
            Assert.True(DateTime.UtcNow < deadline, $"timed out in {_session.State} on {_scenes.Current}");
            while (_mainThread.TryDequeue(out var action))
                action();
            _network.Update();
            _session.Update(time);
        }
    }

    private void SignIn(string token)
    {
        _session.Begin("ann@example.org", "ann", token, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds(), false);
        PumpUntil(() => _session.State is not SessionState.ConnectingLogin);
    }

    /// <summary>Signs in, joins the game server and waits until its start level is entered.</summary>
    private GameScene JoinGame()
    {
        SignIn(_token);
        _session.RequestConnect("127.0.0.1", _servers.Ports.Game, "Game Server");
        PumpUntil(() => _session.GamePlayer?.Level == "start.glvl");
        return (GameScene)_scenes.Current!;
    }

    private static object Private(object owner, string name) =>
        owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    private static object? CallPrivate(GameScene scene, string name, params object[] args) =>
        typeof(GameScene).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(scene, args);

    [V8Fact]
    public void InGameATilePaintChangesTheLevelAndSteppingOnALinkSendsATouch()
    {
        var scene = JoinGame();
        Assert.Equal(1.0, CallPrivate(scene, "GetTile", 0, 8, 8));
        _servers.Game.Broadcast(new PaintTilePacket { LevelName = "start.glvl", X = 8, Y = 8, TileId = 3 });
        PumpUntil(() => (double)CallPrivate(scene, "GetTile", 0, 8, 8)! == 3);

        // GameScene.Update runs the link check each frame, but it draws through the GraphicsDevice,
        // so the check is run alone: on the east link, the touch brings the server's warp.
        _servers.Game.Broadcast(new PlayerWarpPacket { Level = "start.glvl", X = 29, Y = 14 });
        PumpUntil(() => _session.GamePlayer!.X == 29);
        CallPrivate(scene, "CheckLinkTouch");
        PumpUntil(() => _session.GamePlayer!.Level == "second.glvl");
    }

    [V8Fact]
    public void ChatBarSetCommandsChangeTheLocalPlayerAndABadColourIsSwallowed()
    {
        var bar = (ChatBar)Private(JoinGame(), "_chatBar");
        void Say(string text)
        {
            ((TextBox)Private(bar, "_box")).Text = text;
            bar.Submit();
        }
        Say("setnick Ann the Brave");
        Say("sethead head2.png");
        Say("sethead nodot");
        Say("setcolor 1 10,20,30");
        Say("setcolor 1 red");
        Say("setcolor 9 1,2,3");

        var me = _session.GamePlayer!;
        Assert.Equal(("Ann the Brave", "head2.png", "10,20,30"), (me.Nick, me.Head, me.Colors.Format(1)));
        Assert.Equal("Ann the Brave", _settings.Nickname);
        Assert.Equal("setcolor 9 1,2,3", me.Chat);
    }

    [V8Fact]
    public void LoginPinsTheKeyRunsTheSystemWeaponAndAGameServerVisitReturnsWhenDropped()
    {
        SignIn(_token);
        Assert.Equal(SessionState.OnLogin, _session.State);
        Assert.Equal([_servers.Login.Identity.Fingerprint], _settings.LoginServerKeys);
        PumpUntil(() => _session.SystemHasWeapon("System"));

        _session.RequestConnect("127.0.0.1", _servers.Ports.Game, "Game Server");
        PumpUntil(() => _session.State is SessionState.OnGame);
        Assert.Equal("start.glvl", _network.StartLevel);
        // The game server's weapon runs in the scene's WeaponRuntime: its onCreated counts the visit.
        PumpUntil(() => _network.Flags.Client.ContainsKey("visits"));

        // A game server's flags are not trusted: its "System" weapon is a plain game weapon.
        const string js = "export function onCreated() { client.rogue = 1; }";
        _servers.Game.Broadcast(new WeaponScriptPacket
            { Name = "Rogue", Js = js, Hash = SHA256.HashData(Encoding.UTF8.GetBytes(js)), Flags = WeaponFlags.System });
        PumpUntil(() => _network.Flags.Client.ContainsKey("rogue"));
        Assert.False(_session.SystemHasWeapon("Rogue"));

        _servers.Game.Dispose();
        PumpUntil(() => _session.State is SessionState.OnLogin);
        Assert.IsType<LoginServerScene>(_scenes.Current);

        // The class store outlives the visit's runtime: a class arriving later reaches whoever
        // listens now, not the disposed engine.
        string? ready = null;
        _network.Classes.ClassReady += (name, _) => ready = name;
        const string cls = "export function onCreated() {}";
        _servers.Login.Broadcast(new ClassScriptPacket { Name = "later", Js = cls, Hash = SHA256.HashData(Encoding.UTF8.GetBytes(cls)) });
        PumpUntil(() => ready is not null);
    }

    [Fact]
    public void AnotherPinnedKeyIsRefusedAndARefusedTokenSignsOut()
    {
        _settings.LoginServerKeys.Add(new string('0', 64));
        SignIn(_token);
        Assert.Equal(SessionState.LoginUnavailable, _session.State);

        _settings.LoginServerKeys.Clear();
        SignIn("not-a-token");
        Assert.Equal(SessionState.SignedOut, _session.State);
        Assert.IsType<LoginScene>(_scenes.Current);
    }
}

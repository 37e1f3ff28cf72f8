/*
 * Runs the client's network services against the StandIns servers, started in the test process on
 * loopback ports. It covers the server list, the update check and package download, and two social
 * clients that see each other's presence and exchange private messages. Each test instance gets a
 * temporary data folder that links to the default login and game folders and adds its own update
 * folder. The servers start in InitializeAsync, and DisposeAsync disposes them and deletes the
 * folder. Social callbacks are queued on _mainThread and run only inside Pump.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using GClient.Networking;
using Servers;

namespace GClient.Tests;

/// <summary>The client services against the stand-ins, started in-process on free loopback ports.</summary>
// The stand-ins make their identity keys in the shared data folder on first start: one at a time.
[Collection("StandIns")]
public sealed class ServicesTests : IAsyncLifetime
{
    private readonly string _data = Directory.CreateTempSubdirectory("gclient-services-").FullName;
    /// <summary>
    /// SocialClient posts its callbacks here instead of running them itself, so nothing changes
    /// until Pump dequeues them.
    /// </summary>
    private readonly ConcurrentQueue<Action> _mainThread = new();
    private StandIns _servers = null!;

    public Task InitializeAsync()
    {
        // The server folders are the stand-ins' own; the update folder is written by the test.
        foreach (var server in new[] { "login", "game" })
            Directory.CreateSymbolicLink(Path.Join(_data, server), Path.Join(StandIns.DefaultDataDir, server));
        // Each of the six ports comes from its own FreePort probe and is read back later through
        // _servers.Ports.
        _servers = StandIns.Start(_data, new StandInPorts(Loopback.FreePort(), Loopback.FreePort(), Loopback.FreePort(), Loopback.FreePort(), Loopback.FreePort(), Loopback.FreePort()));
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _servers.DisposeAsync();
        Directory.Delete(_data, recursive: true);
    }

    private string Url(int port) => $"http://127.0.0.1:{port}";

    [Fact]
    public async Task ServerListOffersTheGameServerAndAnUnreachableListerIsAnError()
    {
        var result = await new ServerListService(Url(_servers.Ports.Lister)).GetServersAsync();
        Assert.True(result.Success, result.Error);
        // The lister offers exactly one server, the game server on its loopback port.
        var game = Assert.Single(result.Servers!);
        Assert.Equal(("127.0.0.1", _servers.Ports.Game), (game.Ip, game.Port));

        // Nothing listens on a freshly probed free port, so the call returns a failed result whose
        // error mentions unreachable, rather than throwing.
        var down = await new ServerListService(Url(Loopback.FreePort())).GetServersAsync();
        Assert.False(down.Success);
        Assert.Contains("unreachable", down.Error);
    }

    [Fact]
    public async Task UpdateCheckOffersOptionalAndRequiredVersionsAndOnlyAVerifiedPackageIsStaged()
    {
        // UpdateService.Rid names the per-platform folder the update server reads, so the manifest
        // and the package are written there.
        var folder = Directory.CreateDirectory(Path.Join(_data, "update", UpdateService.Rid)).FullName;
        var package = Path.Join(folder, "build.zip");
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            using (var entry = new StreamWriter(zip.CreateEntry("GClient.txt").Open()))
                entry.Write("new build");
        // Rewrites the manifest in place. Version 99.0.0 makes the check report an update as
        // available, as asserted below.
        void Manifest(bool required) => File.WriteAllText(Path.Join(folder, "manifest.json"),
            JsonSerializer.Serialize(new { version = "99.0.0", required, package = "build.zip" }));
        var updates = new UpdateService(Url(_servers.Ports.Update), enabled: true);

        Manifest(required: false);
        var optional = await updates.CheckAsync();
        Assert.Equal((false, true, "99.0.0"), (optional.Required, optional.Available, optional.Manifest?.Version));
        // A server that refused the protocol makes the offered version required.
        updates.MarkProtocolRejected();
        // MarkProtocolRejected changes the last result in place, without running a new check.
        Assert.True(updates.LastResult!.Required);

        Manifest(required: true);
        var required = await updates.CheckAsync();
        Assert.True(required.Required);

        var fractions = new List<double>();
        // Progress is reported as fractions ending at 1.0. On success the staged folder holds the
        // extracted package entries.
        var (staged, error) = await updates.DownloadAsync(required.Manifest!, fractions.Add);
        Assert.True(staged is not null, error);
        Assert.Equal("new build", File.ReadAllText(Path.Join(staged, "GClient.txt")));
        Assert.Equal(1.0, fractions[^1]);
        // The staged folder is removed so the next download starts from nothing.
        Directory.Delete(staged, recursive: true);

        // The package changed after the check: its hash no longer matches the manifest.
        File.WriteAllText(package, "corrupted");
        (staged, error) = await updates.DownloadAsync(required.Manifest!, _ => { });
        Assert.Null(staged);
        Assert.Contains("corrupted", error);
    }

    /// <summary>Signs up and logs in an account at the auth stand-in; returns its token.</summary>
    private async Task<string> SignIn(string account)
    {
        // Each sign-in uses its own HttpClient. Signup must succeed before the login response
        // yields the token property.
        using var http = new HttpClient { BaseAddress = new Uri(Url(_servers.Ports.Auth)) };
        var email = account + "@example.com";
        (await http.PostAsJsonAsync("/api/signup", new { email, accountName = account, password = "password1" })).EnsureSuccessStatusCode();
        var login = await (await http.PostAsJsonAsync("/api/login", new { email, password = "password1" })).Content.ReadFromJsonAsync<JsonElement>();
        return login.GetProperty("token").GetString()!;
    }

    /// <summary>Runs the queued main-thread actions until <paramref name="done"/> holds.</summary>
    private async Task Pump(Func<bool> done)
    {
        // Polls every 10 ms for up to 10 seconds. Each turn runs the queued callbacks on the test
        // thread, so the state read by done() changes only here.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); !done(); await Task.Delay(10))
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the social stand-in");
            while (_mainThread.TryDequeue(out var action))
                action();
        }
    }

    [Fact]
    public async Task SocialClientsSeeEachOthersPresenceAndPmsArriveOrFail()
    {
        var (aliceToken, bobToken) = (await SignIn("alice"), await SignIn("bob"));
        var url = $"ws://127.0.0.1:{_servers.Ports.Social}/ws";
        var alice = new SocialClient(url, _mainThread.Enqueue);
        var bob = new SocialClient(url, _mainThread.Enqueue);
        var login = new SocialServer("Login Server", "127.0.0.1", _servers.Ports.Login);
        // Both clients start on the same login server entry, and each adds the other as a friend,
        // so presence flows both ways.
        alice.Start("alice", aliceToken, login);
        bob.Start("bob", bobToken, login);
        alice.AddFriend("bob");
        bob.AddFriend("alice");
        FriendInfo? Friend(SocialClient c) => c.Friends.SingleOrDefault();
        // Waits until the first client sees its friend on the login server and the second sees its
        // friend online.
        await Pump(() => Friend(alice)?.Server?.Name == "Login Server" && Friend(bob)?.Online == true);
        Assert.True(alice.Connected);

        // A later join only reports the new server over the same connection.
        bob.Start("bob", bobToken, new SocialServer("Game Server", "127.0.0.1", _servers.Ports.Game));
        // The second client's new server reaches the first client's friend entry.
        await Pump(() => Friend(alice)?.Server?.Name == "Game Server");

        (PmSender Sender, string Text)? received = null;
        bob.PmReceived += (sender, text) => received = (sender, text);
        alice.SendPm("bob", "hello");
        await Pump(() => received is not null);
        // The sender is reported with its account name and the server it started on.
        Assert.Equal(new PmSender("alice", "Login Server", false), received!.Value.Sender);
        Assert.Equal("hello", received.Value.Text);

        bob.Stop();
        // Stopping the second client makes it show as offline to the first. A later private
        // message to it raises PmFailed, prefixed with the recipient's name.
        await Pump(() => Friend(alice)?.Online == false);
        string? failed = null;
        alice.PmFailed += (to, reason) => failed = to + ": " + reason;
        alice.SendPm("bob", "still there?");
        await Pump(() => failed is not null);
        Assert.StartsWith("bob: ", failed);
        alice.Stop();
    }
}

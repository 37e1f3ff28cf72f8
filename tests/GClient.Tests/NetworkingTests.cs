/*
 * Exercises the client networking pieces in-process: packet framing over a real loopback TCP pair,
 * the signed handshake with optional key pins, the asset cache, the weapon and class script
 * stores, and the collection mirror cache. ConnectedPair supplies a connected client socket and
 * its accepted server socket. Handshake runs a server routine on one end while
 * Handshake.ConnectAsync runs on the other. The stores and caches are driven by calling
 * HandlePacket directly, and their outgoing packets are captured in a list, so no server is
 * involved. Each test instance gets its own temporary directory, and Dispose deletes it.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using GClient.Networking;
using GClient.Scripting;
using GShared.Networking;
using GShared.Networking.Packets;
using GShared.Players;

namespace GClient.Tests;

public sealed class NetworkingTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder for key files,
    /// asset and script caches and collection mirrors.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("gclient-net-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static async Task<(Socket Client, Socket Server)> ConnectedPair()
    {
        // Port 0 lets the OS pick a free port. The listener is needed only until the one
        // connection is accepted, so it is disposed on return while both sockets live on.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // NoDelay turns off Nagle's algorithm, so the tiny 3-byte sends below are not held back
        // for coalescing.
        var client = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        await client.ConnectAsync((IPEndPoint)listener.LocalEndpoint);
        // ConnectAsync completes once the connection is queued in the listen backlog, so accepting
        // afterwards does not deadlock.
        return (client, await listener.AcceptSocketAsync());
    }

    [Fact]
    public async Task PacketsSurviveALoopbackSocketSplitAtAwkwardBoundaries()
    {
        var (client, server) = await ConnectedPair();
        // With ownsSocket: true, disposing the reader also closes the server socket.
        using var reader = new PacketStream(new NetworkStream(server, ownsSocket: true));
        // Only slot 1 differs from the default palette, so the equality check after the round trip
        // compares a non-default value.
        var colors = PlayerColors.Default.With(1, new Rgb(1, 2, 3));
        // Three frames are sent back to back: a weapon list, a player add with a non-ASCII chat
        // string, and only the first 5 bytes of a level-changed frame. The stream therefore ends
        // partway through the third frame.
        var bytes = PacketStream.Encode(new WeaponListPacket { Weapons = [new("bow", [1, 2, 255], WeaponFlags.Persistent)] })
            .Concat(PacketStream.Encode(new PlayerAddPacket { PlayerId = 7, X = 1.5f, Direction = Direction.Left, Colors = colors, Chat = "hé" }))
            .Concat(PacketStream.Encode(new LevelChangedPacket { Name = "a.glvl" })[..5]).ToArray();
        // Chunks of 3 cut through the length prefix, the packet id, the JSON and the frame joins.
        var send = Task.Run(async () =>
        {
            // The 1 ms pause spaces the sends, so the reader is likely to receive them as separate
            // short reads rather than one buffered block.
            foreach (var chunk in bytes.Chunk(3)) { client.Send(chunk); await Task.Delay(1); }
            // Shutting down the send side gives the reader end of stream after the truncated
            // frame. Without it, the third ReadAsync would keep waiting for more bytes.
            client.Shutdown(SocketShutdown.Send);
        });

        // Each ReadAsync reassembles a whole frame from however many partial reads it takes.
        var list = Assert.IsType<WeaponListPacket>(await reader.ReadAsync());
        Assert.Equal(("bow", WeaponFlags.Persistent), (list.Weapons[0].Name, list.Weapons[0].Flags));
        // The byte 255 checks that hash bytes come back unsigned and unchanged.
        Assert.Equal(new byte[] { 1, 2, 255 }, list.Weapons[0].Hash);
        var add = Assert.IsType<PlayerAddPacket>(await reader.ReadAsync());
        Assert.Equal((7u, 1.5f, Direction.Left, colors, "hé"), (add.PlayerId, add.X, add.Direction, add.Colors, add.Chat));
        // A stream that ends inside a frame is an error, not a clean close.
        await Assert.ThrowsAsync<EndOfStreamException>(() => reader.ReadAsync());
        // The sender is awaited only after the reads, so its chunks flow while the reader consumes
        // them. Disposing client then closes the other socket.
        await send;
        client.Dispose();
    }

    /// <summary>Runs the client side of the handshake against a server side given the server's stream.</summary>
    private static async Task<string> Handshake(IReadOnlyCollection<string>? pins, Func<PacketStream, Task> serve)
    {
        var (client, server) = await ConnectedPair();
        using var clientStream = new PacketStream(new NetworkStream(client, ownsSocket: true));
        using var serverStream = new PacketStream(new NetworkStream(server, ownsSocket: true));
        // The server routine starts before the client side and runs alongside it. It is awaited in
        // finally, so it always finishes, and any failure of its own is raised before the using
        // blocks close both streams.
        var serving = serve(serverStream);
        try { return await GShared.Networking.Handshake.ConnectAsync(clientStream, pins); }
        finally { await serving; }
    }

    /// <summary>A server that answers the hello with the given version, key and signer.</summary>
    private static Func<PacketStream, Task> Answer(int version, ServerIdentity key, ServerIdentity signer) => async stream =>
    {
        // The server reads the client's hello and signs its nonce with signer. Passing a signer
        // different from key therefore yields a signature that does not match the announced public
        // key.
        var hello = Assert.IsType<ClientHelloPacket>(await stream.ReadAsync());
        stream.Write(new ServerHelloPacket { ProtocolVersion = version, PublicKey = key.PublicKey, Signature = signer.Sign(hello.Nonce) });
    };

    [Fact]
    public async Task HandshakeAcceptsAPinnedKeyAndRefusesWrongVersionForgedSignatureAndUnpinnedKey()
    {
        // The folder under _dir does not exist yet, so the first LoadOrCreate creates the key file
        // and the second reads it back.
        var keyPath = Path.Join(_dir, "server", "identity.pem");
        var identity = ServerIdentity.LoadOrCreate(keyPath);
        // The server keeps its key across restarts, so a pin taken once stays valid.
        var reloaded = ServerIdentity.LoadOrCreate(keyPath);
        // The pin is re-spelled as upper-case, colon-separated byte pairs; for example, a
        // fingerprint starting "ab12" becomes "AB:12:…". The handshake still succeeds, so the
        // client compares pins regardless of that formatting.
        var pin = string.Join(':', reloaded.Fingerprint.ToUpperInvariant().Chunk(2).Select(c => new string(c)));

        // With the real AcceptAsync on the server side, the client returns the fingerprint in the
        // same form as identity.Fingerprint.
        Assert.Equal(identity.Fingerprint,
            await Handshake([pin], async s => Assert.True(await GShared.Networking.Handshake.AcceptAsync(s, reloaded))));
        // A null pin list accepts any key whose signature verifies. Here the answer reports
        // version 5, which the client accepts.
        Assert.Equal(identity.Fingerprint, await Handshake(null, Answer(5, identity, identity)));

        // A server reporting version 6 fails the handshake, and the exception carries the remote
        // version.
        var newer = await Assert.ThrowsAsync<ProtocolVersionMismatchException>(() => Handshake(null, Answer(6, identity, identity)));
        Assert.Equal(6, newer.RemoteVersion);
        var other = ServerIdentity.Generate();
        // A signature made with another key than the announced one is refused even when no pins
        // are given.
        await Assert.ThrowsAsync<ServerIdentityMismatchException>(() => Handshake(null, Answer(5, identity, other)));
        // A correctly signed key that is absent from a non-empty pin list is refused with the same
        // exception.
        await Assert.ThrowsAsync<ServerIdentityMismatchException>(() => Handshake([other.Fingerprint], Answer(5, identity, identity)));
    }

    [Fact]
    public void AssetCacheDownloadsInChunksServesTheCachedCopyAndRejectsAHashMismatch()
    {
        var sent = new List<IPacket>();
        // Outgoing requests go into the list rather than to a connection, so the test reads the
        // latest one with sent[^1].
        var cache = new AssetCache(_dir, sent.Add);
        var content = Encoding.UTF8.GetBytes("pixels of a sprite");
        // It starts as a non-null marker, so the later Assert.Null proves the callback ran with
        // null rather than never running.
        string? got = "unset";

        cache.Request("sprites/hat.png", AssetCategory.Image, path => got = path);
        // The first request finds no cached copy, so its CachedHash is empty.
        Assert.Empty(Assert.IsType<AssetRequestPacket>(sent[^1]).CachedHash);
        // The transfer declares the SHA-256 of the whole content. The two chunks, split at byte 5,
        // are joined in order under TransferId 1, and the result is checked on AssetCompletePacket
        // before the callback receives the file path.
        cache.HandlePacket(new AssetBeginPacket { TransferId = 1, Name = "sprites/hat.png", ResolvedName = "sprites/hat.png", Hash = SHA256.HashData(content) });
        cache.HandlePacket(new AssetChunkPacket { TransferId = 1, Data = content[..5] });
        cache.HandlePacket(new AssetChunkPacket { TransferId = 1, Data = content[5..] });
        cache.HandlePacket(new AssetCompletePacket { TransferId = 1 });
        Assert.Equal(content, File.ReadAllBytes(got!));

        // A second request sends the cached copy's hash and takes it on an up-to-date answer.
        var first = got;
        cache.Request("sprites/hat.png", AssetCategory.Image, path => got = path);
        // The second request carries the hash of the copy already on disk.
        Assert.Equal(SHA256.HashData(content), Assert.IsType<AssetRequestPacket>(sent[^1]).CachedHash);
        // AssetUpToDatePacket names the asset rather than a transfer, and the callback receives
        // the same cached path as before.
        cache.HandlePacket(new AssetUpToDatePacket { Name = "sprites/hat.png" });
        Assert.Equal(first, got);

        cache.Request("sprites/coat.png", AssetCategory.Image, path => got = path);
        // This transfer's declared hash does not match the data that follows. On completion the
        // callback therefore receives null, and no copy is kept.
        cache.HandlePacket(new AssetBeginPacket { TransferId = 2, Name = "sprites/coat.png", ResolvedName = "sprites/coat.png", Hash = new byte[32] });
        cache.HandlePacket(new AssetChunkPacket { TransferId = 2, Data = content });
        cache.HandlePacket(new AssetCompletePacket { TransferId = 2 });
        Assert.Null(got);
        // FindCached, given the bare file name, finds nothing for the failed download.
        Assert.Null(AssetCache.FindCached(_dir, "coat.png"));
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of a script, which is the form the listed hashes take.
    /// </summary>
    private static byte[] Hash(string js) => SHA256.HashData(Encoding.UTF8.GetBytes(js));

    [Fact]
    public void WeaponStoreAppliesListScriptAndRemoveAndReloadsFromItsCache()
    {
        var sent = new List<IPacket>();
        var store = new WeaponStore(_dir, sent.Add);
        var events = new List<string>();
        store.WeaponListApplied += granted => events.Add("list " + string.Join(",", granted.Keys));
        store.WeaponReady += (name, js, flags) => events.Add($"ready {name} {js} {flags}");
        store.WeaponRemoved += (name, flags) => events.Add($"removed {name} {flags}");

        // Flags claimed by a server the session doesn't trust are dropped.
        store.HandlePacket(new WeaponListPacket { Weapons = [new("bow", Hash("fire()"), WeaponFlags.System)] });
        // No script for bow is cached yet, so the list triggers exactly one WeaponRequestPacket.
        Assert.Equal("bow", Assert.IsType<WeaponRequestPacket>(Assert.Single(sent)).Name);
        // This script's text does not hash to the listed value, so it is ignored and raises no
        // WeaponReady.
        store.HandlePacket(new WeaponScriptPacket { Name = "bow", Js = "forged()", Hash = Hash("fire()") });
        // The matching script is accepted, but its System flag is dropped, so WeaponReady reports
        // None.
        store.HandlePacket(new WeaponScriptPacket { Name = "bow", Js = "fire()", Hash = Hash("fire()"), Flags = WeaponFlags.System });
        // Lookups ignore case, so "BOW" finds "bow".
        Assert.True(store.IsGranted("BOW"));

        // A fresh store on the same cache finds the script without asking again.
        var again = new WeaponStore(_dir, sent.Add);
        // A second store over the same directory reads the script from the disk cache written by
        // the first. It raises WeaponReady without sending a request, as Assert.Single(sent)
        // confirms below.
        again.WeaponReady += (name, js, flags) => events.Add($"cached {name} {js}");
        again.HandlePacket(new WeaponListPacket { Weapons = [new("bow", Hash("fire()"), WeaponFlags.None)] });
        // The removal goes to the first store and reports the flags the weapon was stored with.
        store.HandlePacket(new WeaponRemovePacket { Name = "bow" });

        Assert.Single(sent);
        Assert.False(store.IsGranted("bow"));
        // In the recorded order, the list is applied before the script arrives, and the cached
        // store's ready event precedes the removal.
        Assert.Equal(["list bow", "ready bow fire() None", "cached bow fire()", "removed bow None"], events);
    }

    [Fact]
    public void ClassStoreAppliesListScriptAndRemove()
    {
        var sent = new List<IPacket>();
        var store = new ClassStore(_dir, sent.Add);
        var events = new List<string>();
        store.ClassReady += (name, js) => events.Add($"ready {name} {js}");
        store.ClassChanged += name => events.Add("changed " + name);
        store.ClassRemoved += name => events.Add("removed " + name);

        store.HandlePacket(new ClassListPacket { Classes = [new("door", Hash("open()"))] });
        Assert.False(store.TryGetJs("door", out _));
        // The list and two misses together produce a single ClassRequestPacket, so a pending
        // script is requested only once.
        Assert.False(store.TryGetJs("door", out _));
        Assert.Equal("door", Assert.IsType<ClassRequestPacket>(Assert.Single(sent)).Name);
        store.HandlePacket(new ClassScriptPacket { Name = "door", Js = "open()", Hash = Hash("open()") });
        Assert.True(store.TryGetJs("door", out var js));
        Assert.Equal("open()", js);
        // Relisting with a different hash raises ClassChanged rather than ClassReady, because no
        // matching script has arrived yet.
        store.HandlePacket(new ClassListPacket { Classes = [new("door", Hash("shut()"))] });
        // An empty list drops every listed class and raises ClassRemoved for door.
        store.HandlePacket(new ClassListPacket { Classes = [] });

        Assert.False(store.IsListed("door"));
        Assert.Equal(["ready door open()", "changed door", "removed door"], events);
    }

    [Fact]
    public void CollectionCacheAppliesSnapshotAndDeltaAndRestoresInactiveFromDisk()
    {
        var cache = new CollectionCache();
        // The session is keyed by folder, host, port and account.
        cache.BeginSession(_dir, "127.0.0.1", 14902, "Alice");
        cache.LoadSnapshot(new CollectionSnapshotPacket
        {
            Collection = "scores", Scope = "global", Version = 3,
            Records = new() { ["a"] = """{"n":1,"m":2}""", ["b"] = "5" },
        });
        // ApplyDelta returns false for a mirror that is already followed. Update merges top-level
        // fields into the stored object, so n becomes 9 and m stays 2; Remove drops b, and Put
        // adds c.
        Assert.False(cache.ApplyDelta(new CollectionDeltaPacket
        {
            Collection = "scores", Scope = "global", Version = 4,
            Ops =
            [
                new() { Kind = CollectionOpKind.Update, Key = "a", Json = """{"n":9}""" },
                new() { Kind = CollectionOpKind.Remove, Key = "b" },
                new() { Kind = CollectionOpKind.Put, Key = "c", Json = "[1]" },
            ],
        }));
        Assert.Equal("""{"a":{"n":9,"m":2},"c":[1]}""", cache.RecordsJsonFor("scores", "global"));
        // A delta for a mirror not yet followed brings it online.
        Assert.True(cache.ApplyDelta(new CollectionDeltaPacket { Collection = "bans", Scope = "global", Version = 1 }));
        cache.EndSession();

        // The account name differs only in case, yet the mirrors saved in the first session are
        // found.
        cache.BeginSession(_dir, "127.0.0.1", 14902, "alice");
        // After a new session starts, no mirror is active, but scores comes back from disk as a
        // cached announcement at version 4, together with its records.
        Assert.Empty(cache.ActiveMirrors);
        Assert.Contains(("scores", "global", 4ul), cache.CachedAnnouncements.Select(a => (a.Name, a.Scope, a.Version)));
        Assert.Equal("""{"a":{"n":9,"m":2},"c":[1]}""", cache.RecordsJsonFor("scores", "global"));
        // The server patches a restored mirror from the version it announced.
        cache.ApplyFetchResult(new CollectionFetchResultPacket
            { Ok = true, Collection = "scores", Scope = "global", Version = 5, Records = new() { ["d"] = "2" } });
        Assert.Equal("""{"a":{"n":9,"m":2},"c":[1],"d":2}""", cache.RecordsJsonFor("scores", "global"));
    }
}

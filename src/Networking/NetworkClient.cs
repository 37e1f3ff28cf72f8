using System.Collections.Concurrent;
using System.Net.Sockets;
using GClient.Scripting;
using GShared.Networking;
using GShared.Networking.Packets;

namespace GClient.Networking;

/// <summary>
/// The client's one server connection, to the Login Server or a game server, kept for the whole
/// process. A worker task reads packets into a queue; <see cref="Update"/> hands each to the
/// stores or raises its event, so everything reaches game code on the main thread.
/// </summary>
public sealed class NetworkClient : IDisposable
{
    /// <summary>How long the connect and the handshake may take before the attempt fails.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    private readonly string _cacheRoot;
    private readonly ConcurrentQueue<(Connection From, IPacket? Packet, Exception? Error)> _received = new();
    private Connection? _connection;

    public NetworkClient(string cacheRoot)
    {
        _cacheRoot = cacheRoot;
        Assets = new AssetCache(cacheRoot, Send);
        Levels = new LevelStore(Send);
        Weapons = new WeaponStore(cacheRoot, Send);
        Classes = new ClassStore(cacheRoot, Send);
    }

    public AssetCache Assets { get; }
    public LevelStore Levels { get; }
    public FlagCache Flags { get; } = new();
    public CollectionCache Collections { get; } = new();
    public WeaponStore Weapons { get; }
    public ClassStore Classes { get; }

    /// <summary>What the last successful login answered; read once LoginCompleted has fired.</summary>
    public uint PlayerId { get; private set; }
    public string Account { get; private set; } = "";
    public string StartLevel { get; private set; } = "";
    public float StartX { get; private set; }
    public float StartY { get; private set; }

    /// <summary>The current server's identity fingerprint; "" until its handshake and login are sent.</summary>
    public string ServerFingerprint => _connection?.Fingerprint ?? "";

    public bool IsConnected => ServerFingerprint.Length > 0;

    public event Action<LoginResponsePacket>? LoginCompleted;
    /// <summary>The connection was lost (null error: closed by the server). Never raised by CloseNow.</summary>
    public event Action<Exception?>? Disconnected;
    public event Action<uint, string>? ChatReceived;
    public event Action<string, string, string>? ClientTriggered;
    public event Action<PlayerAddPacket>? PlayerAdded;
    public event Action<uint>? PlayerRemoved;
    public event Action<PlayerMovedPacket>? PlayerMoved;
    public event Action<uint, string>? PlayerChatChanged;
    public event Action<PlayerPropsChangedPacket>? PlayerPropsChanged;
    public event Action<PlayerWarpPacket>? PlayerWarped;
    public event Action<string>? LevelReloaded;
    public event Action<PaintTilePacket>? TilePainted;
    public event Action<NpcAddPacket>? NpcAdded;
    public event Action<NpcPropsChangedPacket>? NpcPropsChanged;
    public event Action<NpcTriggerClientPacket>? NpcClientTriggered;
    public event Action<NpcRemovePacket>? NpcRemoved;
    public event Action<NpcMovePacket>? NpcMoved;
    public event Action<NpcMoveStopPacket>? NpcMoveStopped;
    public event Action<ProjectileAddPacket>? ProjectileAdded;
    public event Action<ProjectileStopPacket>? ProjectileStopped;
    public event Action<ClassJoinPacket>? ClassJoined;
    public event Action<ClassLeavePacket>? ClassLeft;
    /// <summary>(scope, name, json) after the flag cache took it; a null json deletes the flag.</summary>
    public event Action<string, string, string>? FlagChanged;
    public event Action? FlagsReset;
    /// <summary>(name, scope): the mirror was replaced or brought online; re-read it whole.</summary>
    public event Action<string, string>? CollectionReset;
    public event Action<CollectionDeltaPacket>? CollectionChanged;
    public event Action<string, string>? CollectionDropped;
    public event Action<CollectionQueryResultPacket>? CollectionQueryResult;
    public event Action<CollectionFetchResultPacket>? CollectionFetchResult;

    /// <summary>The cache folder of one server; the stores use it while connected there.</summary>
    public string ServerCacheRoot(string host, int port) =>
        Path.Join(_cacheRoot, "servers", $"{host.ToLowerInvariant()}_{port}");

    /// <summary>
    /// Connects, runs the handshake and sends the login. Throws ProtocolVersionMismatchException
    /// or ServerIdentityMismatchException (pins given and none matching; null pins accept any key).
    /// Returning is not being logged in: the answer arrives through LoginCompleted.
    /// </summary>
    public async Task ConnectAsync(string host, int port, IReadOnlyCollection<string>? pins,
        string account, string token)
    {
        CloseNow();
        // Up to the first await this runs on the caller's (main) thread, so the stores are rooted
        // at the new server before any of its packets can be handled.
        var root = ServerCacheRoot(host, port);
        Assets.SetRoot(root);
        Weapons.SetRoot(root);
        Classes.SetRoot(root);
        Flags.Reset();
        var connection = _connection = new Connection(host, port);
        using var timeout = new CancellationTokenSource(ConnectTimeout);
        try
        {
            await connection.Tcp.ConnectAsync(host, port, timeout.Token);
            connection.Stream = new PacketStream(connection.Tcp.GetStream());
            var fingerprint = await Handshake.ConnectAsync(connection.Stream, pins, timeout.Token);
            connection.Stream.Write(new LoginPacket { Account = account, Token = token });
            // Set only now, so nothing else is sent before the login.
            connection.Fingerprint = fingerprint;
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            throw new TimeoutException($"No answer from {host}:{port}.");
        }
        _ = Task.Run(() => ReadLoop(connection));
    }

    /// <summary>Closes the connection at once; what it left in the queue is dropped and no event is raised.</summary>
    public void CloseNow()
    {
        if (_connection is not { } connection) return;
        _connection = null;
        connection.Tcp.Dispose();
        Assets.FailAll();
        Levels.FailAll();
        Collections.EndSession();
    }

    /// <summary>Sends on the main thread; dropped when not connected.</summary>
    public void Send(IPacket packet)
    {
        if (_connection is not { Fingerprint.Length: > 0, Stream: { } stream }) return;
        // A failed write shows up as a lost connection in the reader.
        try { stream.Write(packet); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    /// <summary>Handles every packet received since the last frame, on the main thread.</summary>
    public void Update()
    {
        while (_received.TryDequeue(out var item))
        {
            // Anything a closed connection left behind is dropped.
            if (item.From != _connection) continue;
            if (item.Packet is null)
            {
                CloseNow();
                Disconnected?.Invoke(item.Error);
                continue;
            }
            // One failing handler costs its packet only.
            try { Dispatch(item.Packet); }
            catch (Exception ex) { Console.WriteLine($"[net] {item.Packet.GetType().Name} failed: {ex}"); }
        }
        Collections.SaveIfDue();
    }

    public void Dispose() => CloseNow();

    private async Task ReadLoop(Connection connection)
    {
        try
        {
            while (await connection.Stream!.ReadAsync() is { } packet)
                _received.Enqueue((connection, packet, null));
            _received.Enqueue((connection, null, null));
        }
        catch (Exception ex)
        {
            _received.Enqueue((connection, null, ex));
        }
    }

    private void Dispatch(IPacket packet)
    {
        if (Assets.HandlePacket(packet) || Levels.HandlePacket(packet)
            || Weapons.HandlePacket(packet) || Classes.HandlePacket(packet))
            return;
        switch (packet)
        {
            case LoginResponsePacket login:
                if (login.Success)
                {
                    PlayerId = login.PlayerId;
                    Account = login.Account;
                    StartLevel = login.StartLevel;
                    StartX = login.StartX;
                    StartY = login.StartY;
                    // The account's cached collections are announced so the server sends only what changed.
                    Collections.BeginSession(_cacheRoot, _connection!.Host, _connection.Port, login.Account);
                    foreach (var (name, scope, version, cacheMode, keys) in Collections.CachedAnnouncements)
                        Send(new CollectionAnnouncePacket
                            { Collection = name, Scope = scope, Version = version, CacheMode = cacheMode, Keys = keys });
                }
                LoginCompleted?.Invoke(login);
                break;
            case FlagSnapshotPacket snapshot:
                Flags.LoadScope(snapshot.Scope, snapshot.Json);
                FlagsReset?.Invoke();
                break;
            case FlagDeltaPacket delta:
                Flags.Apply(delta.Scope, delta.Name, delta.Json);
                FlagChanged?.Invoke(delta.Scope, delta.Name, delta.Json!);
                break;
            case CollectionSnapshotPacket snapshot:
                Collections.LoadSnapshot(snapshot);
                CollectionReset?.Invoke(snapshot.Collection, snapshot.Scope);
                break;
            case CollectionUpToDatePacket upToDate:
                Collections.ActivateUpToDate(upToDate);
                CollectionReset?.Invoke(upToDate.Collection, upToDate.Scope);
                break;
            case CollectionDeltaPacket delta:
                // A delta that brings a mirror online is a reset for scripts, not a change.
                if (Collections.ApplyDelta(delta)) CollectionReset?.Invoke(delta.Collection, delta.Scope);
                else CollectionChanged?.Invoke(delta);
                break;
            case CollectionDropPacket drop:
                Collections.Drop(drop.Collection, drop.Scope);
                CollectionDropped?.Invoke(drop.Collection, drop.Scope);
                break;
            case CollectionFetchResultPacket fetch:
                if (fetch.Ok) Collections.ApplyFetchResult(fetch);
                CollectionFetchResult?.Invoke(fetch);
                break;
            case CollectionQueryResultPacket query: CollectionQueryResult?.Invoke(query); break;
            case TriggerClientPacket trigger: ClientTriggered?.Invoke(trigger.ScriptType, trigger.Name, trigger.ParamsJson); break;
            case PlayerAddPacket add: PlayerAdded?.Invoke(add); break;
            case PlayerRemovePacket remove: PlayerRemoved?.Invoke(remove.PlayerId); break;
            case PlayerMovedPacket moved: PlayerMoved?.Invoke(moved); break;
            case PlayerChatChangedPacket chat:
                ChatReceived?.Invoke(chat.PlayerId, chat.Text);
                PlayerChatChanged?.Invoke(chat.PlayerId, chat.Text);
                break;
            case PlayerPropsChangedPacket props: PlayerPropsChanged?.Invoke(props); break;
            case PlayerWarpPacket warp: PlayerWarped?.Invoke(warp); break;
            case LevelChangedPacket changed: LevelReloaded?.Invoke(changed.Name); break;
            case PaintTilePacket paint: TilePainted?.Invoke(paint); break;
            case NpcAddPacket add: NpcAdded?.Invoke(add); break;
            case NpcPropsChangedPacket props: NpcPropsChanged?.Invoke(props); break;
            case NpcTriggerClientPacket trigger: NpcClientTriggered?.Invoke(trigger); break;
            case NpcRemovePacket remove: NpcRemoved?.Invoke(remove); break;
            case NpcMovePacket move: NpcMoved?.Invoke(move); break;
            case NpcMoveStopPacket stop: NpcMoveStopped?.Invoke(stop); break;
            case ProjectileAddPacket add: ProjectileAdded?.Invoke(add); break;
            case ProjectileStopPacket stop: ProjectileStopped?.Invoke(stop); break;
            case ClassJoinPacket join: ClassJoined?.Invoke(join); break;
            case ClassLeavePacket leave: ClassLeft?.Invoke(leave); break;
            default: Console.WriteLine($"[net] Unexpected {packet.GetType().Name}; ignored."); break;
        }
    }

    private sealed class Connection(string host, int port)
    {
        public readonly string Host = host;
        public readonly int Port = port;
        public readonly TcpClient Tcp = new();
        public PacketStream? Stream;
        /// <summary>Written by the connecting task, read on the main thread.</summary>
        public volatile string Fingerprint = "";
    }
}

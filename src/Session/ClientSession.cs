using GClient.Networking;
using GClient.Scenes;
using GClient.Scripting;
using GClient.UI;
using GShared.Networking;
using GShared.Networking.Packets;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GClient.Session;

/// <summary>
/// Owns one client's connection lifecycle: the Login Server, switching between it
/// and game servers, the signed-out state, and everything tied to a connection’s
/// lifetime (the scripting engine, the login-server runtime).
///
/// Driven entirely from the main thread (Update, packet callbacks and scene code):
/// network callbacks only queue; the work happens inside <see cref="Update"/>.
/// </summary>
public sealed class ClientSession
{
    public const string LoginServerName = "Login Server";

    private const int SupportedProtocolVersion = 5;

    private readonly NetworkClient _network;
    private readonly ClientSettings _settings;
    private readonly ServerListService _serverList;
    private readonly SocialClient _social;
    private readonly GuiManager _guiManager;
    private readonly Action<Action> _runOnMainThread;

    private SceneContext _ctx = null!;            // set right after construction via Attach
    private readonly List<Action> _deferred = [];
    private readonly List<(string EventName, object?[] Args)> _systemEvents = [];
    /// <summary>
    /// Account-level PM notifications collected on the main thread.
    /// </summary>
    private readonly List<object?> _pmNotifications = [];
    private readonly LoginServerPlayer _loginPlayer;

    /// <summary>
    /// Bumped whenever a connection attempt resolves or is superseded. Connect callbacks
    /// carry the attempt number they were started for and bail out when it no longer matches
    /// — this is what keeps a timeout after a successful login (or a second switch) harmless.
    /// </summary>
    private int _attempt;

    private bool _connectionIsLogin;
    private ServerTarget? _target;            // game server being switched to
    private string _token = "";
    private long _expiresAt;
    private string _email = "";
    private bool _remember;

    public SessionState State { get; private set; } = SessionState.SignedOut;

    /// <summary>The server currently joined (the Login Server included); null while signed out.</summary>
    public ServerTarget? CurrentServer { get; private set; }

    /// <summary>True while the Login Server is the joined server.</summary>
    public bool IsOnLoginServer => State == SessionState.OnLogin;

    public string Account { get; private set; } = "";

    /// <summary>The account social connection — friends presence and wire PMs, all servers.</summary>
    public SocialClient Social => _social;

    /// <summary>The System GUI driven by the scripting engine.</summary>
    public GuiManager SystemGui => _guiManager;

    /// <summary>Everything this session received, newest first.</summary>
    public PmInbox Inbox { get; } = new();

    /// <summary>Fires on the main thread each time a PM arrives, so the UI can raise its
    /// "you have mail" sound and highlight — but only when that is true at the moment it lands,
    /// never for PMs that merely sit in the inbox.</summary>
    public event Action<object?>? PmNotified;

    public ClientSession(
        NetworkClient network,
        ClientSettings settings,
        ServerListService serverList,
        SocialClient social,
        GuiManager systemGui,
        Action<Action> runOnMainThread)
    {
        _network = network;
        _settings = settings;
        _serverList = serverList;
        _social = social;
        _guiManager = systemGui;
        _runOnMainThread = runOnMainThread;
        _loginPlayer = new LoginServerPlayer(this);

        // On the Login Server the System GUI requests its assets; elsewhere it only gets
        // what the Login Server has already placed in its cache.
        _guiManager.AssetResolver = (name, category, done) =>
        {
            // The check is made at request time, so a resolver kept by the GUI follows server
            // switches.
            if (IsOnLoginServer)
                _network.Assets.Request(name, category, done);
            else
                done(AssetCache.FindCached(
                    _network.ServerCacheRoot(_settings.LoginServerHost, _settings.LoginServerPort),
                    name));
        };

        // Weapons only run on a login server this client verified and pinned.
        _network.Weapons.TrustFlags = IsTrustedLoginConnection;
        _network.Weapons.WeaponReady += OnWeaponReady;
        _network.Weapons.WeaponRemoved += OnWeaponRemoved;
        _network.Weapons.WeaponListApplied += OnWeaponListApplied;
        _network.ClientTriggered += OnClientTriggered;

        _network.LoginCompleted += OnLoginCompleted;
        _network.Disconnected += OnDisconnected;

        // Social events all surface in scripts on the main thread, like every other packet.
        _social.FriendsChanged += f => QueueSystemEvent("onFriendsChanged", f == null ? null : GClient.Scripting.SystemRuntime.FriendJson(f));
        _social.FriendRemoved += acc => QueueSystemEvent("onFriendRemoved", acc);
        _social.FriendError += (acc, reason) => QueueSystemEvent("onFriendError", acc, reason);
        _social.PmFailed += (to, reason) => QueueSystemEvent("onPMFailed", to, reason);
        _social.PmReceived += (sender, text) =>
        {
            // Mail is for everyone, so it is stored and notified no matter which server this
            // client happens to be standing on.
            Inbox.Add(sender, text);
            var json = PmInbox.SenderJson(sender);
            QueueSystemEvent("onPMReceived", json);
            // The same JSON goes to scripts and to PmNotified, and Update raises each notification
            // once before clearing them.
            _pmNotifications.Add(json);
        };
    }

    public void Attach(SceneContext ctx) => _ctx = ctx;

    // ---------------------------------------------------------------
    // Entry points (main thread)
    // ---------------------------------------------------------------

    /// <summary>Called by the login screen once the Account Server has accepted the credentials.</summary>
    public void Begin(string email, string account, string token, long expiresAt, bool remember)
    {
        _email = email;
        Account = account;
        _token = token;
        _expiresAt = expiresAt;
        _remember = remember;
        ConnectLogin("Connecting to the Login Server…");
    }
    // ---------------------------------------------------------------
    // Requests from scripts.
    // Deferred, then executed on the main thread during Update.
    // ---------------------------------------------------------------

    public void RequestRetry() => _deferred.Add(() =>
    {
        if (State == SessionState.LoginUnavailable)
            ConnectLogin("Connecting to the Login Server…");
    });

    /// <summary>
    /// Switches to another server. Connecting to the Login Server's own endpoint is a
    /// return, handled as one.
    /// </summary>
    public void RequestConnect(string host, int port, string name) =>
        _deferred.Add(() => SwitchTo(host, port, name));

    public void RequestReturnToLogin() => _deferred.Add(ReturnToLogin);

    public void RequestSignOut(string message) => _deferred.Add(() => SignOut(message));

    /// <summary>
    /// Asks the Login Server for its server list on a background task and settles
    /// <paramref name="runtime"/>'s listServers ticket with the answer. The runtime gate means
    /// a disposed or superseded runtime can never settle a later script's ticket.
    /// </summary>
    public void RequestServerList(SystemRuntime runtime, int ticket)
    {
        _ = Task.Run(async () =>
        {
            var result = await _serverList.GetServersAsync();
            _runOnMainThread(() =>
            {
                // A runtime disposed or replaced before the list arrives is not the current
                // System, so its ticket is never settled.
                if (!ReferenceEquals(System, runtime)) return;   // runtime gone/replaced
                runtime.SettleServerList(ticket,
                    result.Success ? result.Servers : null,
                    result.Error);
            });
        });
    }

    /// <summary>
    /// Sends a packet to the login server only while the login server is the active
    /// connection. Login services are not cached or queued across server switches.
    /// </summary>
    public bool TrySendToLoginServer(GShared.Networking.IPacket packet)
    {
        if (!IsOnLoginServer)
            return false;

        _network.Send(packet);
        return true;
    }

    public GClient.Scripting.ILocalPlayer? GamePlayer { get; set; }

    public GClient.Scripting.ILocalPlayer CurrentLocalPlayer => GamePlayer ?? _loginPlayer;

    public bool SystemHasWeapon(string name) => System?.IsLoaded(name) == true;

    public SystemRuntime? System { get; private set; }

    public void DeliverLocalChat(string text) => QueueSystemEvent(
        "onPlayerChats", PlayerJson(CurrentLocalPlayer), text);

    public object? CurrentServerScript() => CurrentServer is { } server
        ? new { name = server.Name, host = server.Host, port = server.Port, isLoginServer = IsOnLoginServer }
        : new { name = "", host = "", port = 0, isLoginServer = false };

    public void Shutdown()
    {
        System?.Dispose();
        System = null;
    }

    // ---------------------------------------------------------------
    // Frame pump (main thread)
    // ---------------------------------------------------------------

    public void Update(GameTime gameTime)
    {
        if(_deferred.Count > 0)
        {
            // The queue is copied and cleared before running, so actions queued while the batch
            // runs wait for the next frame.
            var batch = _deferred.ToArray();
            _deferred.Clear();
            foreach (var action in batch)
                action();
        }

        if (_pmNotifications.Count > 0)
        {
            // Copied before invoking, so a handler that causes more notifications cannot change
            // the list being walked.
            var notifications = _pmNotifications.ToArray();
            _pmNotifications.Clear();
            foreach (var notification in notifications)
                PmNotified?.Invoke(notification);
        }

        var runtime = System;
        if (runtime == null)
        {
            // No engine: keep the System GUI's queues drained so input cannot build up.
            _guiManager.DrainEvents();
            // Without a runtime, queued script events are dropped, not kept for a later runtime.
            _systemEvents.Clear();
            return;
        }

        var game = _ctx.Game;

        // Read before the poll: keys typed into a focused text field are not handed to
        // scripts as raw keyboard state.
        var hadTextFocus = _guiManager.TextInputFocused;

        // One poll of input per frame: pointer events for script handlers, plus keyboard for
        // whatever control holds focus. The keyboard is gated on the window being focused.
        _guiManager.PollPointerEvents();
        _guiManager.PollKeyboardEvents(game.IsActive);
        runtime.DispatchGuiEvents();

        // Scripts get the raw per-frame keyboard state, unless another window holds the
        // focus or a text field did.
        runtime.SetInput(game.IsActive && !hadTextFocus ? Keyboard.GetState() : default);

        // Mouse state is withheld while another window holds the focus.
        runtime.SetMouseInput(game.IsActive ? Mouse.GetState() : default);

        // Fire queued networking events on the main thread, before Tick, so they fire
        // during the current frame.
        if (_systemEvents.Count > 0)
        {
            // Copied first, because an event handler can queue more events; those run next frame.
            var events = _systemEvents.ToArray();
            _systemEvents.Clear();
            foreach (var (eventName, args) in events)
                runtime.TriggerJsonEvent(eventName, args);
        }

        var dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        // Tick runs after the queued events, so scripts see this frame's network changes before
        // their own update; dt is in seconds.
        runtime.Tick(dt);
        runtime.TriggerEvent("onUpdate", (double)dt);
    }

    private void QueueSystemEvent(string eventName, params object?[] args) => _systemEvents.Add((eventName, args));

    // ---------------------------------------------------------------
    // Connection lifecycle internals
    // ---------------------------------------------------------------

    private void ConnectLogin(string status)
    {
        // Taking a new attempt number before closing means any connect callback still in flight
        // for the old connection sees a stale number and does nothing.
        var attempt = ++_attempt;
        _network.CloseNow();
        _target = null;
        _connectionIsLogin = true;
        State = SessionState.ConnectingLogin;
        _ctx.Scenes.Switch(new ConnectingScene(_ctx, status));
        // An empty pin list is passed as null, so the first connection is accepted and its
        // fingerprint pinned once login succeeds.
        var pins = _settings.LoginServerKeys.Count > 0 ? _settings.LoginServerKeys : null;
        StartConnect(attempt, _settings.LoginServerHost, _settings.LoginServerPort, pins);
    }

    /// <summary>
    /// Disconnects from the current server and joins another. Switching to the Login Server's
    /// own endpoint is a return, and it is honoured from both a game server and the Login Server.
    /// </summary>
    private void SwitchTo(string host, int port, string name)
    {
        // Switches are ignored while a connect is pending or while signed out, so two switches can
        // never race over _target.
        if (State is not (SessionState.OnLogin or SessionState.OnGame))
        {
            Console.WriteLine($"[session] servers.connect ignored while {State}.");
            return;
        }

        // Matching the Login Server's own host and port becomes a return, so it runs ConnectLogin
        // with its pins instead of an unpinned game connect.
        if (IsLoginEndpoint(host, port))
        {
            ReturnToLogin();
            return;
        }

        // The attempt is bumped before the old connection closes, so a late failure or timeout
        // from the previous connect cannot act on this switch.
        var attempt = ++_attempt;

        // The runtime is told it is leaving the Login Server only when the switch starts from
        // there; a switch from one game server to another skips this.
        if (State == SessionState.OnLogin)
            System?.OnLeftLoginServer();

        _network.CloseNow();
        // An empty name falls back to the endpoint, so port 6000 on host "a.b" shows as
        // "a.b:6000".
        _target = new ServerTarget(name.Length > 0 ? name : $"{host}:{port}", host, port);
        _connectionIsLogin = false;
        State = SessionState.Switching;
        Console.WriteLine($"[session] Switching to {_target.Name} ({host}:{port}).");
        _ctx.Scenes.Switch(new ConnectingScene(_ctx, "Connecting to " + _target.Name + "…"));
        StartConnect(attempt, host, port, null);
    }

    private void ReturnToLogin()
    {
        // A return is ignored while already on, or already heading to, the Login Server, and also
        // while signed out, so it never restarts a login in progress.
        if (State is SessionState.SignedOut or SessionState.ConnectingLogin or SessionState.OnLogin)
            return;

        ConnectLogin("Returning to the Login Server…");
    }

    private async void StartConnect(int attempt, string host, int port, IReadOnlyCollection<string>? pins)
    {
        try
        {
            await _network.ConnectAsync(host, port, pins, Account, _token);
            // LOGIN_RESPONSE arrives through OnLoginCompleted on the main thread.
        }
        catch (ProtocolVersionMismatchException ex) when (IsLoginEndpoint(host, port))
        {
            _runOnMainThread(() =>
            {
                // A result from a superseded attempt is dropped; this is what makes a late
                // exception after a later login or a sign-out harmless.
                if (attempt != _attempt)
                    return;
                Console.WriteLine("[session] " + ex.Message);
                // Only a newer server version marks the client out of date; an older server is
                // reported without the update flag.
                var newer = ex.RemoteVersion > SupportedProtocolVersion;
                if (newer)
                    _ctx.Updates.MarkProtocolRejected();
                // The token is kept, because the server refused the protocol version and not the
                // saved session.
                SignOut(newer
                    ? "This client is out of date. Please update to keep playing."
                    : "The Login Server is running an older version than this client.",
                    forgetToken: false);
            });
        }
        catch (Exception ex)
        {
            _runOnMainThread(() =>
            {
                if (attempt != _attempt)
                    return;
                // A game server's ProtocolVersionMismatchException comes here, past the Login
                // Server's catch above, and is worded for a game server.
                OnConnectFailed(ex is ProtocolVersionMismatchException mismatch
                    ? (mismatch.RemoteVersion > SupportedProtocolVersion
                        ? "That server runs a newer version — update your client to join it."
                        : "That server runs an older version than your client.")
                    : ex is ServerIdentityMismatchException
                        ? "The Login Server's identity key doesn't match the pinned key — refusing to log in."
                        : ex.Message);
            });
        }
    }

    /// <summary>A login or switch connection died before a login response arrived.</summary>
    private void OnConnectFailed(string reason)
    {
        Console.WriteLine($"[session] Connect failed ({State}): {reason}");
        _network.CloseNow();

        switch (State)
        {
            case SessionState.ConnectingLogin:
                LoginUnavailable("Could not reach the Login Server: " + reason);
                break;

            case SessionState.Switching:
                // The target is read before ConnectLogin, which clears _target.
                var target = _target;
                // Tell scripts which join died before it is routed back to login.
                QueueSystemEvent("onServerSwitchFailed", TargetJson(target), reason);
                // Every failed join carries the refusal back to the Login Server.
                ConnectLogin($"Could not join {target?.Name}: {reason}\nReturning to the Login Server…");
                break;
        }
    }

    private void LoginUnavailable(string message)
    {
        // The bump orphans any connect still running, so its later failure cannot move the state
        // out of LoginUnavailable.
        _attempt++;
        _network.CloseNow();
        State = SessionState.LoginUnavailable;
        _ctx.Scenes.Switch(new ConnectingScene(_ctx, message, canRetry: true));
    }

    /// <param name="forgetToken">
    /// False when the server refused this attempt rather than the saved token, so the next
    /// launch should still sign in automatically.
    /// </param>
    public void SignOut(string message, bool forgetToken = true)
    {
        // The attempt is bumped first, so any connect still in flight can no longer drive the
        // state after sign-out.
        _attempt++;
        State = SessionState.SignedOut;
        _network.CloseNow();
        _target = null;
        CurrentServer = null;
        System?.Dispose();
        System = null;
        _guiManager.DestroyAll();
        _social.Stop();
        // Every per-account queue is emptied, so events, mail and deferred requests from this
        // account never reach the next sign-in.
        Inbox.Clear();              // mail belongs to this account's session
        _systemEvents.Clear();
        _pmNotifications.Clear();
        // Clearing _deferred here also drops the rest of any batch that Update has not yet begun;
        // the batch already copied out still runs.
        _deferred.Clear();
        _token = "";
        if (forgetToken)
        {
            _settings.ClearSession();
            _settings.Save();
        }
        _ctx.Scenes.Switch(new LoginScene(_ctx, message));
    }

    private void OnLoginCompleted(LoginResponsePacket response)
    {
        // A login response that arrives in any other state belongs to no pending attempt, so that
        // connection is closed.
        if (State is not (SessionState.ConnectingLogin or SessionState.Switching))
        {
            _network.CloseNow();
            return;
        }

        if (!response.Success)
        {
            Console.WriteLine("[session] Login refused: " + response.Message);
            _network.CloseNow();
            // A refusal of the session itself goes back to the login page (still carrying
            // the reason); any other refusal is handled as a failed connection.
            if (response.SessionRejected)
                SignOut(response.Message);
            else
                OnConnectFailed(response.Message);
            return;
        }

        if (State == SessionState.ConnectingLogin)
            OnLoginServerJoined();
        else
            OnGameServerJoined();
    }

    private void OnLoginServerJoined()
    {
        var fingerprint = _network.ServerFingerprint;
        // Trust on first use: the fingerprint seen now becomes the pin that later logins and the
        // weapon checks compare against.
        if (_settings.LoginServerKeys.Count == 0)
        {
            // No pin configured — first connection, trust on use.
            Console.WriteLine("[session] WARNING: no Login Server key pinned; trusting and pinning " +
                              fingerprint + " (first use). Pin it explicitly in settings.json for production.");
            _settings.LoginServerKeys.Add(fingerprint);
        }

        Console.WriteLine("[session] Login Server verified (" + fingerprint + ").");

        _settings.Email = _email;
        _settings.RememberMe = _remember;
        // Without remember, any saved token is cleared, while the email and the remember choice
        // are still saved.
        if (_remember)
        {
            _settings.AccountName = Account;
            _settings.Token = _token;
            _settings.TokenExpiresAt = _expiresAt;
        }
        else
        {
            _settings.ClearSession();
        }
        _settings.Save();

        State = SessionState.OnLogin;
        CurrentServer = new ServerTarget(LoginServerName, _settings.LoginServerHost, _settings.LoginServerPort);

        // The runtime is created only once and is kept across game-server switches; only SignOut
        // and Shutdown dispose it.
        if (System == null)
            System = new SystemRuntime(_guiManager, () => CurrentLocalPlayer, this);

        _social.Start(Account, _token, new SocialServer(LoginServerName, CurrentServer.Host, CurrentServer.Port));
        _ctx.Scenes.Switch(new LoginServerScene(_ctx));
        QueueSystemEvent("onServerChanged", CurrentServerScript(), true);
    }

    private void OnGameServerJoined()
    {
        // A Switching state always has _target set by SwitchTo, and ConnectLogin leaves Switching
        // when it clears _target.
        var target = _target!;
        Console.WriteLine("[session] Joined " + target.Name + ".");
        State = SessionState.OnGame;
        CurrentServer = target;
        _social.Start(Account, _token, new SocialServer(target.Name, target.Host, target.Port));
        _ctx.Scenes.Switch(new GameScene(_ctx));
        QueueSystemEvent("onServerChanged", CurrentServerScript(), false);
    }

    private void OnDisconnected(Exception? error)
    {
        var reason = error?.Message ?? "connection closed";

        switch (State)
        {
            case SessionState.OnGame:
                Console.WriteLine("[session] Left " + CurrentServer?.Name + ": " + reason);
                QueueSystemEvent("onServerDisconnected", reason);
                // Losing a game server returns to the Login Server without a sign-out, and scripts
                // get the disconnect event first.
                ConnectLogin($"Disconnected from {CurrentServer?.Name}: {reason}\nReturning to the Login Server…");
                break;

            case SessionState.OnLogin:
                // The Login Server dropping on us is not a credentials problem — let the
                // user retry.
                LoginUnavailable("Lost connection to the Login Server: " + reason);
                break;

            case SessionState.ConnectingLogin:
            case SessionState.Switching:
                OnConnectFailed(reason);
                break;
        }
    }

    /// <summary>
    /// Whether the current connection is to a login server whose pinned identity is ours.
    /// </summary>
    private bool IsTrustedLoginConnection()
    {
        // The state is checked together with _connectionIsLogin, so a game connection is never
        // trusted even at the Login Server's endpoint.
        if (!_connectionIsLogin || State is not (SessionState.ConnectingLogin or SessionState.OnLogin))
            return false;
        var remote = _network.ServerFingerprint;
        if (remote.Length == 0)
            return false;
        // An empty pin list is trusted only until OnLoginServerJoined pins the fingerprint.
        if (_settings.LoginServerKeys.Count == 0)
            return true;      // first use has not pinned yet
        foreach (var pin in _settings.LoginServerKeys)
            if (ServerIdentity.FingerprintEquals(pin, remote))
                return true;
        return false;
    }

    private bool IsLoginEndpoint(string host, int port) =>
        port == _settings.LoginServerPort &&
        string.Equals(host, _settings.LoginServerHost, StringComparison.OrdinalIgnoreCase);

    private void OnWeaponReady(string name, string js, GShared.Networking.Packets.WeaponFlags flags)
    {
        // Weapons with no flags set are never loaded.
        if (flags is not GShared.Networking.Packets.WeaponFlags.None)
            System?.OnWeaponReady(name, js, flags);
    }

    private void OnWeaponRemoved(string name, GShared.Networking.Packets.WeaponFlags flags)
    {
        // Removals with no flags are still honoured on the Login Server, so a weapon can be
        // unloaded there whatever its flags.
        if (flags is not GShared.Networking.Packets.WeaponFlags.None || IsOnLoginServer)
            System?.OnWeaponRemoved(name);
    }

    private void OnWeaponListApplied(
        IReadOnlyDictionary<string, GShared.Networking.Packets.WeaponFlags> granted)
    {
        // Only a verified login connection may change which weapons are loaded.
        if (IsTrustedLoginConnection())
            System?.OnWeaponListApplied(granted);
    }

    private void OnClientTriggered(string scriptType, string name, string paramsJson)
    {
        // Only a loaded weapon, and only while connected to the login server.
        if (IsOnLoginServer && System is not null &&
            string.Equals(scriptType, "weapon", StringComparison.OrdinalIgnoreCase) &&
            System.IsLoaded(name))
        {
            System.TriggerClientAction(name, paramsJson);
        }
    }

    /// <summary>The engine's narrow view of the login server actor: identity only, never a body.</summary>
    private sealed class LoginServerPlayer : GClient.Scripting.ILocalPlayer
    {
        private readonly ClientSession _session;

        public LoginServerPlayer(ClientSession session) => _session = session;

        public uint PlayerId => _session._network.PlayerId;
        public string Account => _session.Account;
        /// <summary>Your chosen display name, if any.</summary>
        public string Nick => _session._settings.Nickname is { Length: > 0 } nick ? nick : _session.Account;
        public float X => 0f;
        public float Y => 0f;
        public string Chat => "";
        public GShared.Players.Direction Direction => GShared.Players.Direction.Down;
        public string Ani => "";
        public string ReplacedAnisJson => "{}";
        public string Level => "";
        public string Head => "";
        public string Body => "";
        public GShared.Players.PlayerColors Colors => GShared.Players.PlayerColors.Default;
        public void MoveTo(float x, float y) { }
        public void SetDirection(GShared.Players.Direction direction) { }
        public void SetChat(string text) { }
        public void SetHead(string head) { }
        public void SetBody(string body) { }
        public void SetColors(GShared.Players.PlayerColors colors) { }
    }

    public sealed record ServerTarget(string Name, string Host, int Port);

    private static object? TargetJson(ServerTarget? target) =>
        target == null ? null : new { name = target.Name, host = target.Host, port = target.Port };

    private static object PlayerJson(GClient.Scripting.ILocalPlayer p) => new
    {
        playerId = p.PlayerId,
        account = p.Account,
        name = p.Account,
        nick = p.Nick,
        x = p.X,
        y = p.Y,
        direction = GClient.Scripting.ClientScriptHost.DirName(p.Direction),
        chat = p.Chat,
        level = p.Level,
    };
}

using System;
using System.Collections.Generic;
using System.Text.Json;
using GClient.Networking;
using GClient.Session;
using GClient.UI;
using GShared.Networking.Packets;

namespace GClient.Scripting;

/// <summary>
/// The scripting host for the shared <c>system</c> group: scripts from the Login Server
/// run together under one host instead of being isolated per Weapon.
/// </summary>
public sealed class SystemRuntime : ClientScriptHost
{
    protected override string LogTag => "system";

    private readonly ClientSession _session;

    /// Which compiled scripts are loaded and with what flags, keyed by name.
    private readonly Dictionary<string, (string Hash, WeaponFlags Flags)> _loaded =
        new(StringComparer.OrdinalIgnoreCase);

    public SystemRuntime(GuiManager gui, Func<ILocalPlayer> localPlayer, ClientSession session)
        : base(gui, localPlayer, session.SystemHasWeapon)
    {
        _session = session;
        InstallSystemApi();
    }

    /// True while this Weapon's script is loaded (a load can fail at evaluation without it).
    public bool IsLoaded(string name) => _loaded.ContainsKey(name);

    /// True when the loaded copy of this Weapon outlives the Login Server connection
    /// (WeaponFlags.Persistent).
    public bool IsPersistent(string name) => _loaded.TryGetValue(name, out var l) && l.Flags.HasFlag(WeaponFlags.Persistent);

    protected override void SendTriggerServer(TriggerServerPacket packet)
    {
        // Messages to the Login Server go via the link.
        if (!_session.TrySendToLoginServer(packet))
            Console.WriteLine($"[system] triggerServer('{packet.ScriptType}', '{packet.Name}') ignored — not on the Login Server.");
    }

    /// A Weapon's script was (re-)compiled; unchanged bytes skip the reload, a new flag set
    /// just updates the record.
    public void OnWeaponReady(string name, string js, WeaponFlags flags)
    {
        // Identity is the SHA-256 of the UTF-8 source as uppercase hex, so the same text compiled
        // again always matches and skips the reload.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(js)));
        if (_loaded.TryGetValue(name, out var loaded) && loaded.Hash == hash)
        {
            // The bytes are unchanged, so only the record changes; the running script is left
            // alone even when the flags differ.
            if (loaded.Flags != flags)
            {
                _loaded[name] = (hash, flags);
                Console.WriteLine($"[system] '{name}' is now {flags}.");
            }
            return;
        }
        try
        {
            // The record is written only after LoadWeapon returns, so a throwing load never shows
            // as loaded in IsLoaded.
            LoadWeapon(name, js);
            _loaded[name] = (hash, flags);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[system] '{name}' failed to load: {e.Message}");
            // A failed evaluation may have left part of it running; back to a known state.
            UnloadWeapon(name);
        }
    }

    public void OnWeaponRemoved(string name) => UnloadWeapon(name);

    /// A new granted list: anything loaded whose Weapon is missing from the
    /// granted set (or granted with flags 0 — "don't run") is unloaded.
    public void OnWeaponListApplied(IReadOnlyDictionary<string, WeaponFlags> granted)
    {
        // The keys are copied first because UnloadWeapon removes from _loaded, which would break a
        // live enumeration.
        foreach (var name in new List<string>(_loaded.Keys))
            if (!granted.TryGetValue(name, out var flags) || flags == WeaponFlags.None)
                UnloadWeapon(name);
    }

    /// The link dropped; scripts whose Weapon is not persistent unload — their
    /// Weapon's right to run is over along with the connection.
    public void OnLeftLoginServer()
    {
        // This iterates over a snapshot of the pairs for the same reason: UnloadWeapon changes
        // _loaded during the loop.
        foreach (var (name, loaded) in new List<KeyValuePair<string, (string Hash, WeaponFlags Flags)>>(_loaded))
            if (!loaded.Flags.HasFlag(WeaponFlags.Persistent))
                UnloadWeapon(name);
    }

    private void UnloadWeapon(string name)
    {
        // The record goes before the script is unloaded, so IsLoaded is false even when
        // UnloadScript reports nothing was running.
        _loaded.Remove(name);
        if (UnloadScript(name))
            Console.WriteLine($"[system] '{name}' unloaded.");
    }

    /// Delivers an event from the Login Server to the group's handlers.
    public void TriggerJsonEvent(string eventName, params object[] args)
        => TriggerGroupAction("", eventName, JsonSerializer.Serialize(args, EventJson));

    /// <summary>
    /// Answers a pending <c>servers.list()</c> promise: hands the entries to the script as JSON.
    /// Null entries reject with the error; stale tickets are dropped by the script.
    /// </summary>
    public void SettleServerList(int ticket, IReadOnlyList<ServerEntry>? servers, string? error)
    {
        // A null list becomes the JSON literal null, which the script parses to null and treats as
        // a rejection carrying the error text.
        string script = servers == null
            ? "null"
            : JsonSerializer.Serialize(servers.ConvertAllToScript(), EventJson);
        try
        {
            // The ticket is matched in script; an unknown or already settled ticket is ignored
            // there, so a late or repeated answer does nothing.
            Engine.Script.__settleServerList(ticket, script, error);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[system] servers.list callback failed: {e.Message}");
        }
        finally
        {
            // Flush runs even if the callback throws, so actions queued by the resolved handlers
            // still go out this tick.
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// A friend with no server gets server: null, which the script-side copy keeps as null instead
    /// of spreading it.
    /// </summary>
    public static object FriendJson(FriendInfo f)
        => new
        {
            account = f.Account,
            online = f.Online,
            server = f.Server is { } s ? new { name = s.Name, host = s.Host, port = s.Port } : null,
        };

    /// <summary>
    /// The Login Server's view of platform state: the server list
    /// (<c>servers</c>), the session (<c>session</c>), and the friends list and direct
    /// messages (<c>friends</c>, <c>openPM</c>). List answers arrive as promises, and every
    /// other effect is a Dispatcher action on the next script tick.
    /// </summary>
    private void InstallSystemApi()
    {
        var social = _session.Social;

        Dispatcher.Register("__serversList", (args) =>
        {
            // Numbers arrive from script as doubles; the cast truncates, and the script side only
            // ever sends positive integer tickets.
            if (args.Length >= 1 && args[0].ValueKind == JsonValueKind.Number)
                _session.RequestServerList(this, (int)args[0].GetDouble());
        });

        Dispatcher.Register("__serversConnect", (args) =>
        {
            // An empty name means the entry had none.
            if (args.Length < 2 || args[0].ValueKind != JsonValueKind.String || args[1].ValueKind != JsonValueKind.Number)
            {
                Console.WriteLine("[system] servers.connect needs { host, port }; dropped.");
                return;
            }
            // The name is optional and falls back to an empty string when absent or not a string.
            string name = args.Length >= 3 && args[2].ValueKind == JsonValueKind.String
                ? args[2].GetString()!
                : "";
            _session.RequestConnect(args[0].GetString()!, (int)args[1].GetDouble(), name);
        });

        Dispatcher.Register("__serversReturn", (_) => _session.RequestReturnToLogin());

        Dispatcher.Register("logout", (_) => _session.RequestSignOut("Signed out."));

        Dispatcher.Register("__friendAdd", (args) =>
        {
            if (args.Length >= 1 && args[0].ValueKind == JsonValueKind.String)
                social.AddFriend(args[0].GetString()!);
        });
        Dispatcher.Register("__friendRemove", (args) =>
        {
            if (args.Length >= 1 && args[0].ValueKind == JsonValueKind.String)
                social.RemoveFriend(args[0].GetString()!);
        });
        Dispatcher.Register("sendPM", (args) =>
        {
            if (args.Length < 2 || args[0].ValueKind != JsonValueKind.String || args[1].ValueKind != JsonValueKind.String)
            {
                Console.WriteLine("[system] sendPM needs (account, text); dropped.");
                return;
            }
            social.SendPm(args[0].GetString()!, args[1].GetString()!);
        });

        // These host objects are captured by the script below and then deleted from globalThis, so
        // scripts reach them only through the frozen wrappers.
        Engine.AddHostObject("__sessionHost", new SessionView(_session));
        Engine.AddHostObject("__socialHost", new SocialView(social));
        Engine.AddHostObject("__openPM", (Func<string, string>)(account => _session.Inbox.OpenJson(account)));
        Engine.AddHostObject("__pendingPMs", (Func<string>)(() => _session.Inbox.PendingJson()));

        // This must run after every Register and AddHostObject above, because the script reads the
        // __ globals once and then deletes them.
        Engine.Execute("""
            (function () {
                const sessionHost = globalThis.__sessionHost;
                const social = globalThis.__socialHost;
                const openPM = globalThis.__openPM, pendingPMs = globalThis.__pendingPMs;
                const add = globalThis.__friendAdd, remove = globalThis.__friendRemove;
                const list = globalThis.__serversList, connect = globalThis.__serversConnect;
                const back = globalThis.__serversReturn;
                for (const k of ['__sessionHost', '__socialHost', '__openPM', '__pendingPMs', '__friendAdd',
                                 '__friendRemove', '__serversList', '__serversConnect', '__serversReturn'])
                    delete globalThis[k];

                globalThis.session = Object.freeze({
                    get account() { return sessionHost.account; },
                    get onLoginServer() { return sessionHost.onLoginServer; },
                    get server() { return JSON.parse(sessionHost.serverJson()); },
                });

                const waiting = new Map();
                let nextTicket = 0;
                globalThis.__settleServerList = (ticket, json, error) => {
                    const p = waiting.get(ticket);
                    if (!p) return;
                    waiting.delete(ticket);
                    const servers = JSON.parse(json);
                    if (servers) p.resolve(servers); else p.reject(new Error(error || 'server list unavailable'));
                };
                globalThis.servers = Object.freeze({
                    list() {
                        return new Promise((resolve, reject) => {
                            const ticket = ++nextTicket;
                            waiting.set(ticket, { resolve, reject });
                            list(ticket);
                        });
                    },
                    connect(server) {
                        const host = String(server?.host ?? server?.ip ?? '');
                        const port = Number(server?.port);
                        if (!host || !Number.isInteger(port) || port < 1 || port > 65535)
                            throw new TypeError('servers.connect needs { host, port }');
                        connect(host, port, String(server?.name ?? ''));
                    },
                    returnToLogin() { back(); },
                });

                // The host list only changes between frames; parse once per version.
                let version = -1, cache = [];
                const snapshot = () => {
                    if (social.version !== version) {
                        cache = JSON.parse(social.listJson());
                        version = social.version;
                    }
                    return cache;
                };
                const copy = f => ({ account: f.account, online: f.online, server: f.server && { ...f.server } });
                const find = account => {
                    const key = String(account ?? '').toLowerCase();
                    return snapshot().find(f => f.account.toLowerCase() === key);
                };
                globalThis.friends = Object.freeze({
                    get connected() { return social.connected; },
                    get account() { return social.account; },
                    list() { return snapshot().map(copy); },
                    get(account) { const f = find(account); return f ? copy(f) : null; },
                    has(account) { return find(account) !== undefined; },
                    add(account) { add(String(account ?? '')); },
                    remove(account) { remove(String(account ?? '')); },
                });

                const senderOf = s => typeof s === 'string' ? s : String(s?.account ?? '');
                globalThis.openPM = sender => JSON.parse(openPM(senderOf(sender)));
                globalThis.pendingPMs = () => JSON.parse(pendingPMs());
            })();
        """);
    }

    /// <summary>
    /// Camel case makes C# property names such as Players reach scripts as players, matching the
    /// anonymous objects built by hand.
    /// </summary>
    private static readonly JsonSerializerOptions EventJson =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// The session's state, handed to the system scripts as a frozen global.
    /// </summary>
    public sealed class SessionView
    {
        private readonly ClientSession _session;

        public SessionView(ClientSession session) => _session = session;

        /// The account this session was entered with.
        [Microsoft.ClearScript.ScriptMember("account")]
        public string Account => _session.Account;

        /// True while connected to the login server.
        [Microsoft.ClearScript.ScriptMember("onLoginServer")]
        public bool OnLoginServer => _session.IsOnLoginServer;

        /// The server this client is on, as JSON.
        [Microsoft.ClearScript.ScriptMember("serverJson")]
        public string ServerJson() => JsonSerializer.Serialize(_session.CurrentServerScript());
    }

    /// <summary>
    /// The friends list. A host object, so
    /// sync: <c>version</c> bumps on every list change.
    /// </summary>
    public sealed class SocialView
    {
        private readonly SocialClient _social;

        public SocialView(SocialClient social) => _social = social;

        /// Bumps with every list change. Parse once per change.
        [Microsoft.ClearScript.ScriptMember("version")]
        public double Version => _social.Version;

        [Microsoft.ClearScript.ScriptMember("connected")]
        public bool Connected => _social.Connected;

        [Microsoft.ClearScript.ScriptMember("account")]
        public string Account => _social.Account;

        /// The list as friend objects (account, online, server), online first then alphabetically.
        [Microsoft.ClearScript.ScriptMember("listJson")]
        public string ListJson()
        {
            var ordered = new List<FriendInfo>(_social.Friends);
            // Online friends sort first, then by account ignoring case; for example, an online
            // "zed" comes before an offline "Amy".
            ordered.Sort((a, b) => a.Online != b.Online
                ? (a.Online ? -1 : 1)
                : string.Compare(a.Account, b.Account, StringComparison.OrdinalIgnoreCase));
            return JsonSerializer.Serialize(ordered.ConvertAll(SystemRuntime.FriendJson));
        }
    }
}

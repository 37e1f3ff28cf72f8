/*
 * Hosts client-side weapon, NPC and GANI scripts in the base host's JavaScript engine and connects
 * them to client state through the delegates passed to the constructor, host objects and named
 * dispatcher commands. Script writes to images, particle emitters, NPCs and client flags do not
 * reach the client directly: JS proxies check and buffer them, flush hooks turn the buffers into
 * queued commands, and Dispatcher.Flush runs those commands against the managers wired in by the
 * constructor and the Attach methods. Class modules from the attached ClassStore are imported by
 * content hash. Joiners wait until a class declaration arrives and are rebound when the
 * declaration changes. Flag and collection packets enter through public methods that push them
 * into script-side mirrors, and most collection entry points flush afterwards so commands queued
 * by listeners get applied.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.ClearScript;
using Microsoft.ClearScript.JavaScript;
using GClient.Npcs;
using GClient.Players;
using GClient.Rendering;
using GClient.UI;
using GScripting;
using Microsoft.Xna.Framework;
using GShared.Networking;
using GShared.Networking.Packets;
using System.Diagnostics.CodeAnalysis;
using GClient.Particles;

namespace GClient.Scripting;

/// <summary>
/// The client-side weapon-script host: the JS API (player, camera,
/// images, gettile, onwall, ...) bound over the client's own state.
/// </summary>
public sealed class WeaponRuntime : ClientScriptHost
{
    /// <summary>
    /// Used for the default-movement toggle, the local animation, animation replacement and the
    /// live player lookups behind GANI player views.
    /// </summary>
    private readonly PlayerManager    _players;
    private readonly ScriptImageManager _images;
    private readonly Camera           _camera;
    /// <summary>
    /// Outgoing packet sink shared by TriggerServer packets and the client-side NPC 'triggerAction'
    /// packets.
    /// </summary>
    private readonly Action<IPacket>  _send;
    /// <summary>
    /// Runs with no arguments when a script queues 'updatelevel'.
    /// </summary>
    private readonly Action           _updateLevel;
    private readonly Func<int, int, int, double>                  _getTile;   // (layer, tileX, tileY) → tile id
    /// <summary>
    /// Called as (x, y, w, h). The JS onwall wrapper installed in RegisterHostApi fills in 0 for a
    /// width or height the script leaves out.
    /// </summary>
    private readonly Func<double, double, double, double, bool>   _onWall;
    private readonly Func<double, double, double>                 _tileType;  // (tileX, tileY) → blocking kind
    private readonly Func<string, double, double, string>         _gmapToLevel;  // gmap mapping → {level,x,y} JSON | null
    private readonly Func<string, double, double, string>         _levelToGmap;  // {gmap,x,y} JSON | null
    // Account flags the client holds, and the seam for writing into them.
    private readonly Func<string, string>                         _flagSnapshot;  // scope → JSON object
    private readonly Action<string, string>                       _setClientFlag;  // (name, json|null)
    private readonly Func<IEnumerable<(string Collection, string Scope)>> _collectionMirrors;  // applied mirror scopes, for JS re-seeding
    private readonly Func<string, string, string>                 _collectionSnapshot;  // (name, scope) → records JSON object
    private readonly Action<IPacket>                              _collectionQuerySend;  // query/fetch out-pipe
    /// <summary>
    /// Stays null until AttachParticles runs. UnloadScript and the 'imgdestroy' command reach it
    /// through ?., so images still work without particles.
    /// </summary>
    private ParticleEmitterManager?   _particles;
    /// <summary>
    /// Stays null until AttachClasses runs. Until then ResolveClassModule reports Unknown and
    /// HasClientClass returns false for every name.
    /// </summary>
    private ClassStore?               _classStore;

    // Keeps each NPC script load's document name unique, even when
    // the same source is loaded again.
    private int _npcLoadCounter;

    // Imported class modules by class name: (content hash, module namespace).
    private readonly Dictionary<string, (string hash, object module)> _loadedClassModules
        = new(StringComparer.OrdinalIgnoreCase);

    // Joiners parked per class until its declaration arrives.
    private readonly Dictionary<string, List<string>> _pendingJoins
        = new(StringComparer.OrdinalIgnoreCase);

    // Class memberships the server assigned, per weapon name, so
    // OnWeaponLoaded can join a script that loads later.
    private readonly Dictionary<string, List<string>> _weaponJoinState
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The local player is captured in a lambda for the base host, and hasWeapon is passed straight
    /// through. Every other delegate is stored here for the command handlers and host objects that
    /// RegisterHostApi installs.
    /// </summary>
    public WeaponRuntime(PlayerManager players, ILocalPlayer localPlayer, GuiManager gui,
        ScriptImageManager images, Camera camera, Action<IPacket> send,
        Action updateLevel, Func<int, int, int, double> getTile,
        Func<double, double, double, double, bool> onWall,
        Func<double, double, double> tileType,
        Func<string, double, double, string> gmapToLevel,
        Func<string, double, double, string> levelToGmap,
        Func<string, string> flagSnapshot,
        Action<string, string> setClientFlag,
        Func<string, bool> hasWeapon,
        Func<IEnumerable<(string Collection, string Scope)>> collectionMirrors,
        Func<string, string, string> collectionSnapshot,
        Action<IPacket> collectionQuerySend)
        : base(gui, () => localPlayer, hasWeapon)
    {
        _players     = players;
        _images      = images;
        _camera      = camera;
        _send        = send;
        _updateLevel = updateLevel;
        _getTile     = getTile;
        _onWall      = onWall;
        _tileType    = tileType;
        _gmapToLevel = gmapToLevel;
        _levelToGmap = levelToGmap;
        _flagSnapshot = flagSnapshot;
        _setClientFlag = setClientFlag;
        _collectionMirrors = collectionMirrors;
        _collectionSnapshot = collectionSnapshot;
        _collectionQuerySend = collectionQuerySend;

        // Must come after every field assignment above. It installs the flag and collection APIs,
        // and those immediately call _flagSnapshot, _collectionMirrors and _collectionSnapshot to
        // seed the script side.
        RegisterHostApi();
    }

    /// <summary>
    /// Attach the client's class store and follow its ready, changed
    /// and removed events.
    /// </summary>
    public void AttachClasses(ClassStore store)
    {
        // The store is recorded before subscribing because OnClassChanged reads _classStore
        // through a null-forgiving access and Dispose unsubscribes from whatever store is held
        // here.
        _classStore = store;
        store.ClassReady   += OnClassReady;
        store.ClassChanged += OnClassChanged;
        store.ClassRemoved += OnClassRemoved;
    }

    /// <summary>
    /// Only parked joiners are discarded. A module already imported for the class stays in
    /// _loadedClassModules, and scripts that already joined are left as they are.
    /// </summary>
    private void OnClassRemoved(string name) => _pendingJoins.Remove(name);

    /// <summary>
    /// The class store outlives the runtime, so its events are left before the engine goes.
    /// </summary>
    public override void Dispose()
    {
        // Null when AttachClasses never ran, in which case there are no handlers to remove.
        if (_classStore is not null)
        {
            _classStore.ClassReady -= OnClassReady;
            _classStore.ClassChanged -= OnClassChanged;
            _classStore.ClassRemoved -= OnClassRemoved;
        }
        base.Dispose();
    }

    /// <summary>
    /// Yields one of three outcomes. Unknown means there is no store or the class is not listed.
    /// Pending means the class is listed but its JS has not arrived, so the joiner is parked. Ready
    /// means the class module is available, and its hash and namespace are returned.
    /// </summary>
    protected override ClassResolution ResolveClassModule(
        string className, string joinerKey,
        out string? hashHex, out object? module)
    {
        hashHex = null;
        module = null;
        if (_classStore is null || !_classStore.IsListed(className))
            return ClassResolution.Unknown;
        if (!_classStore.TryGetJs(className, out string? js))
        {
            // Listed but the declaration is not here yet. Park the
            // joiner; OnClassReady joins it.
            if (!_pendingJoins.TryGetValue(className, out List<string>? waiters))
                _pendingJoins[className] = waiters = new List<string>();
            // A joiner that asks twice before the declaration arrives is stored once, so
            // OnClassReady joins it at most once.
            if (!waiters.Contains(joinerKey)) waiters.Add(joinerKey);
            return ClassResolution.Pending;
        }
        (hashHex, module) = EnsureClassModule(className, js!);
        // Ready means the module was either imported just now or reused because its hash matched.
        return ClassResolution.Ready;
    }

    /// <summary>
    /// Import a class module only when its hash changed; return the
    /// existing namespace otherwise.
    /// </summary>
    private (string hash, object module) EnsureClassModule(string className, string js)
    {
        // SHA-256 of the UTF-8 bytes, as a 64-character uppercase hex string. The same JS text
        // always gives the same hash, which drives both reuse and the document name.
        string hashHex = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(js)));

        // On a hash match the cached namespace is returned unchanged, so re-resolving an unchanged
        // class keeps every joiner on the same module object.
        if (_loadedClassModules.TryGetValue(className, out (string hash, object module) loaded)
            && loaded.hash == hashHex)
        {
            return loaded;
        }

        // Only the first eight hex characters are used, lowercased. A class named Door whose hash
        // starts 9F3A12BC becomes document "class:Door@9f3a12bc", so changed source registers
        // under a new document name.
        string docName = $"class:{className}@{hashHex[..8].ToLowerInvariant()}";
        Engine.DocumentSettings.AddSystemDocument(
            docName,
            ModuleCategory.Standard,
            js);
        // The cache is keyed case-insensitively (see the dictionary's comparer), so "Door" and
        // "door" share one entry.
        object module = ImportClassModule(className, docName);
        _loadedClassModules[className] = (hashHex, module);
        return (hashHex, module);
    }

    /// <summary>
    /// While a class's creation code runs, __currentWeapon names the joiner, so images and
    /// listeners it creates are owned by that script. Disposing the scope sets the global to null;
    /// it does not restore an earlier value.
    /// </summary>
    protected override IDisposable BeginClassCreatedScope(string joinerKey)
    {
        Engine.Script.__currentWeapon = joinerKey;
        return new CurrentWeaponScope(this);
    }

    /// <summary>
    /// Existing joiners are rebound first, so the module is current before any parked joiners join
    /// it.
    /// </summary>
    private void OnClassReady(string className, string js)
    {
        RefreshJoiners(className, js);
        // Join any parked joiners now that the module exists.
        if (_pendingJoins.Remove(className, out List<string>? waiters))
        {
            foreach (string key in waiters)
            {
                // A parked joiner whose script was unloaded while waiting is skipped. Because the
                // list was already removed, it will not be retried either.
                if (IsScriptLoaded(key)) JoinClass(key, className);
            }
        }
    }

    /// <summary>
    /// Parked joiners are not handled here; only scripts that already joined get rebound.
    /// </summary>
    private void OnClassChanged(string className)
    {
        if (!AnyScriptJoined(className)) return;
        // When the store has no JS for the class, nothing happens, and joiners keep their current
        // module.
        if (_classStore!.TryGetJs(className, out string? js))
            RefreshJoiners(className, js!);
    }

    /// <summary>
    /// Computes the hash itself so it can return before EnsureClassModule when nothing changed.
    /// Otherwise EnsureClassModule imports the new namespace and RebindJoinedClass moves every
    /// current joiner onto it.
    /// </summary>
    private void RefreshJoiners(string className, string js)
    {
        string hashHex = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(js)));

        // A blob change forces a fresh namespace (hashHex seeds the
        // module name). Hash-match skips the byte-identical case.
        if (_loadedClassModules.TryGetValue(className, out (string hash, object module) loaded)
            && loaded.hash == hashHex)
        {
            return;
        }

        (string hash, object module) reloaded = EnsureClassModule(className, js);

        // The returned list holds the joiners that were moved. An empty list means no running
        // script had joined, and nothing is logged.
        var rebound = RebindJoinedClass(className, reloaded.hash, reloaded.module);
        if (rebound.Count > 0)
            Console.WriteLine($"[class] '{className}' updated; rebound {rebound.Count} joiner(s).");
    }

    /// <summary>
    /// Apply a class join/leave the server just delivered for a weapon.
    /// If the weapon is already loaded, join or leave directly; otherwise
    /// remember the join so OnWeaponLoaded can apply it later.
    /// </summary>
    public void HandleWeaponClassMembership(string weaponName, string className, bool joined)
    {
        // Joins are recorded even when they cannot be applied yet, because OnWeaponLoaded replays
        // this list every time the weapon loads.
        if (joined)
        {
            // Track desired state. If the script isn't running yet, the
            // join is applied when OnWeaponLoaded fires.
            if (!_weaponJoinState.TryGetValue(weaponName, out List<string>? classes))
                _weaponJoinState[weaponName] = classes = new List<string>();

            // A repeated join message adds no duplicate, so the join is replayed once per load.
            if (!classes.Contains(className))
                classes.Add(className);

            // The join is applied now only if the class is listed and the weapon's script is
            // running. Otherwise it waits for OnWeaponLoaded.
            if (HasClientClass(className) && IsScriptLoaded(weaponName))
                JoinClass(weaponName, className);
        }
        else
        {
            // The class is removed from the tracked list even if the script is not loaded, so a
            // later load will not rejoin it.
            if (_weaponJoinState.TryGetValue(weaponName, out List<string>? classes))
                classes.Remove(className);

            // LeaveClass is called only for a loaded script, since there is nothing to leave
            // otherwise.
            if (IsScriptLoaded(weaponName))
                LeaveClass(weaponName, className);
        }
    }

    /// <summary>
    /// Drop tracked join state for a weapon, so a later reload doesn't
    /// resurrect stale memberships.
    /// </summary>
    public void ForgetWeaponClassState(string weaponName)
        => _weaponJoinState.Remove(weaponName);

    /// <summary>
    /// The null-conditional result is compared with true, so a missing store gives false instead of
    /// null.
    /// </summary>
    public bool HasClientClass(string className)
        => _classStore?.IsListed(className) == true;

    // ---- NPC class joins ----

    public void JoinNpcClass(uint npcId, string className)
    {
        // Unlisted classes are ignored here without a log. LeaveNpcClass, by contrast, forwards
        // every leave.
        if (!HasClientClass(className)) return;
        JoinClass(NpcScriptKey(npcId), className);
    }

    public void LeaveNpcClass(uint npcId, string className)
        => LeaveClass(NpcScriptKey(npcId), className);

    /// <summary>
    /// Tag used by the base host in its log lines.
    /// </summary>
    protected override string LogTag => "weapon";

    protected override void SendTriggerServer(TriggerServerPacket packet)
        => _send.Invoke(packet);

    /// <summary>
    /// Fires after a weapon script is loaded. Applies any class join
    /// that arrived before the script existed.
    /// </summary>
    protected override void OnWeaponLoaded(string name)
    {
        // Classes that are not listed yet stay in the tracked list and are tried again the next
        // time this weapon loads.
        if (_weaponJoinState.TryGetValue(name, out List<string>? classes))
            foreach (string cls in classes)
                if (HasClientClass(cls))
                    JoinClass(name, cls);
    }

    /// <summary>
    /// Unloading also removes the script's own images, collection
    /// listeners and particle emitters.
    /// </summary>
    public override bool UnloadScript(string scriptName)
    {
        // The base unload runs first. Then the JS sweeps destroy the script's images, which also
        // flushes and drops their emitters, and remove its collection listeners. The result from
        // the base is returned even when no script was loaded, and the sweeps run either way.
        bool result = base.UnloadScript(scriptName);
        try
        {
            // Each destroyed image enqueues 'imgdestroy'. Those commands sit in the queue until
            // the Flush below.
            Engine.Script.__destroyImagesOwnedBy(scriptName);
            Engine.Script.__removeCollectionListenersOwnedBy(scriptName);
        }
        finally
        {
            // Apply the commands the sweep queued.
            Dispatcher.Flush();
        }
        // After the JS side, the host managers drop whatever they still hold under this key.
        _images.DestroyOwnedBy(scriptName);
        _particles?.DestroyOwnedBy(scriptName);

        return result;
    }

    /// <summary>
    /// Compile and load a GANI script for one player.
    /// `player` is bound to the specific player, never the local one.
    /// Reloading an already-playing GANI replaces its script.
    /// Compile/runtime failures are logged and contained.
    /// </summary>
    public void LoadGaniScript(uint playerId, string aniName, string script)
    {
        // One GANI script slot per player, so loading a new GANI for a player first unloads that
        // player's previous one.
        string scriptKey = GaniScriptKey(playerId);
        UnloadScript(scriptKey);

        // Prepends a `player` binding to the player's view, so the script reads that player
        // instead of the local one. The hash covers this full program text.
        string programText = $"const player = __ganiPlayer({playerId});\n{script}";
        string hashHex = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(programText)))[..8];
        // Example: ani "walk" for player 7 gives "gani:walk@" plus the first eight uppercase hash
        // characters plus ":7". Unlike class documents, the hash is not lowercased.
        string docName = $"gani:{aniName}@{hashHex}:{playerId}";
        Engine.DocumentSettings.AddSystemDocument(
            docName, ModuleCategory.Standard, programText);

        // Lets images and listeners created during onCreated register under this player's GANI
        // key, so unloading the GANI sweeps them.
        Engine.Script.__currentWeapon = scriptKey;
        try
        {
            // Display name is the ani name, the group is empty and there is no `this` object.
            // onCreated is invoked only if the module defines it.
            LoadModule(scriptKey, docName, aniName, string.Empty, null)
                .TryInvoke("onCreated");
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[gani] script of '{aniName}' (player {playerId}) failed: {ex.Message}");
            // A failed load is unloaded again, so a half-run onCreated leaves no images or
            // listeners behind.
            UnloadScript(scriptKey);
        }
        finally
        {
            // Cleared to null, not restored, on success or failure. Flush then applies whatever
            // the script queued before it finished or threw.
            Engine.Script.__currentWeapon = null!;
            Dispatcher.Flush();
        }
    }

    public void UnloadGaniScript(uint playerId)
        => UnloadScript(GaniScriptKey(playerId));

    /// <summary>
    /// Player 7 maps to "gani:7". The key has no ani name or hash, so it stays the same across
    /// reloads and the next load replaces the current script.
    /// </summary>
    private static string GaniScriptKey(uint playerId)
        => $"gani:{playerId}";

    /// <summary>
    /// Script key of the script bound to an NPC.
    /// </summary>
    public static string NpcScriptKey(uint npcId) => $"npc:{npcId}";

    /// <summary>
    /// Wire the NPC manager in: the 'npcset' command that applies
    /// batched NPC writes, the client-local 'triggerAction' command,
    /// and the JS `__makeNpcSelf` proxy factory NPC scripts get as `this`.
    /// </summary>
    public void AttachNpcs(NpcClientManager npcs)
    {
        // Applies the batch the NPC proxy's flush hook built: [id, props]. Props can hold number
        // and string props, a five-slot `colors` array with null in slots not written, `moves`
        // entries [dx, dy, time, options] in call order, `shape`, `blocking`, and the flags
        // showCharacter and drawaslight. Malformed batches are dropped without a log.
        Dispatcher.Register("npcset", (JsonElement[] args) =>
        {
            if (args.Length >= 2 && args[0].ValueKind == JsonValueKind.Number
                && args[1].ValueKind == JsonValueKind.Object)
                npcs.ApplyLocalSet((uint)args[0].GetDouble(), args[1]);
        });

        // Client triggers: validated here, params serialized back into
        // an array literal for the server.
        Dispatcher.Register("triggerAction", (JsonElement[] args) =>
        {
            // Needs x, y and an action string. Anything shorter or wrongly typed is logged and
            // dropped before any packet is built.
            if (args.Length < 3
                || args[0].ValueKind != JsonValueKind.Number
                || args[1].ValueKind != JsonValueKind.Number
                || args[2].ValueKind != JsonValueKind.String)
            {
                Console.WriteLine("[npc] triggerAction needs (x, y, action, ...params); dropped.");
                return;
            }
            // Params are rebuilt as a JSON array from the raw text of args 3 onward. For args [3,
            // 4, "open", 5, "a"] this gives [5,"a"]; with no extra args it gives [].
            var ps = new System.Text.StringBuilder("[");
            for (int i = 3; i < args.Length; i++)
            {
                if (i > 3) ps.Append(',');
                // GetRawText: each param reaches the server as the JSON
                // it was sent as.
                ps.Append(args[i].GetRawText());
            }
            ps.Append(']');
            // JSON numbers are finite, but narrowing to float can overflow. An x of 1e39 becomes
            // float infinity and the trigger is dropped here without a log.
            float x = (float)args[0].GetDouble();
            float y = (float)args[1].GetDouble();
            if (!float.IsFinite(x) || !float.IsFinite(y)) return;
            // GetString cannot return null for a String-kind element, so the ?? "" fallback only
            // guards the nullable signature.
            _send(new NpcTriggerActionPacket
            {
                X = x, Y = y,
                Action = args[2].GetString() ?? "",
                ParamsJson = ps.ToString(),
            });
        });

        // The NPC proxy reads through this one host view.
        Engine.AddHostObject("__npcHost", new NpcHostView(npcs));
        // Installs `__makeNpcSelf` once per AttachNpcs. Each proxy keeps script-assigned state in
        // a private bag and routes known NPC props into a per-id pending object in `dirty`. Reads
        // of those props return the pending value first, so a script sees its own write before the
        // flush. Number props must be finite, string props are coerced with String, and id, name,
        // blocking and the class props throw on write. Colors accept 'r,g,b' with each part 0-255:
        // ' 01 ,2, 3' is stored as '1,2,3' and '10,20,300' is ignored. The flush hook sends one
        // 'npcset' per pending NPC.
        Engine.Execute(
            """
            (function () {
                const host = globalThis.__npcHost;
                delete globalThis.__npcHost;

                const dirty = new Map();   // npcId -> pending props object
                const NUMBER_PROPS = new Set(['x', 'y', 'dir', 'lightintensity', 'lightradius', 'lightdir', 'lightarc', 'lightmode']);
                const STRING_PROPS = new Set(['image', 'chat', 'head', 'body', 'ani', 'lightcolor', 'lightshape']);

                function pendingFor(id) {
                    let p = dirty.get(id);
                    if (!p) { p = Object.create(null); dirty.set(id, p); }
                    return p;
                }

                // this.colors: the NPC's five body colors (0 skin, 1 coat,
                // 2 sleeves, 3 shoes, 4 belt) as 'r,g,b'. Index writes are
                // validated here and batched with the NPC's other props;
                // invalid indices or values are ignored.
                const COLOR_COUNT = 5;
                const COLOR_RE = /^\s*\d{1,3}\s*,\s*\d{1,3}\s*,\s*\d{1,3}\s*$/;
                function normalizeColor(value) {
                    if (value == null) return null;
                    const text = String(value);
                    if (!COLOR_RE.test(text)) return null;
                    const parts = text.split(',').map(Number);
                    return parts.some(n => n > 255) ? null : parts.join(',');
                }
                function readColors(id) {
                    const stored = String(host.read(id, 'colors') || '').split(';');
                    const pending = dirty.get(id)?.colors;
                    return Array.from({ length: COLOR_COUNT }, (_, i) => pending?.[i] ?? stored[i] ?? '');
                }
                function writeColor(id, i, value) {
                    const color = normalizeColor(value);
                    if (i < 0 || i >= COLOR_COUNT || color === null) return;
                    const p = pendingFor(id);
                    p.colors ??= new Array(COLOR_COUNT).fill(null);
                    p.colors[i] = color;
                }
                function colorsArray(id) {
                    const index = name => typeof name === 'string' && /^\d+$/.test(name) ? Number(name) : -1;
                    return new Proxy([], {
                        get(_, name) {
                            const i = index(name);
                            if (i >= 0) return i < COLOR_COUNT ? readColors(id)[i] : undefined;
                            if (name === 'length') return COLOR_COUNT;
                            const arr = readColors(id);
                            const v = arr[name];
                            return typeof v === 'function' ? v.bind(arr) : v;
                        },
                        set(_, name, value) {
                            writeColor(id, index(name), value);
                            return true;
                        },
                        has(_, name) { const i = index(name); return (i >= 0 && i < COLOR_COUNT) || name === 'length'; },
                        ownKeys() { return ['0', '1', '2', '3', '4', 'length']; },
                        getOwnPropertyDescriptor(_, name) {
                            if (name === 'length')
                                return { value: COLOR_COUNT, writable: true, enumerable: false, configurable: false };
                            const i = index(name);
                            if (i < 0 || i >= COLOR_COUNT) return undefined;
                            return { value: readColors(id)[i], writable: true, enumerable: true, configurable: true };
                        },
                    });
                }

                globalThis.__makeNpcSelf = function (id) {
                    const bag = {};
                    const key = 'npc:' + id;
                    const CLASS_PROPS = new Set(['join', 'leave', 'joinedclasses']);
                    let colors;
                    return new Proxy({}, {
                        get(_, prop) {
                            if (typeof prop !== 'string') return bag[prop];
                            if (prop === 'id') return id;
                            if (prop === 'colors') return colors ??= colorsArray(id);
                            if (prop === 'name') return 'npc-' + id;
                            if (prop === 'showCharacter') return () => { pendingFor(id).showCharacter = true; };
                            if (prop === 'drawaslight') return () => { pendingFor(id).drawaslight = true; };
                            // Graal dontblock()/blockagain(): client-local like the other writes.
                            if (prop === 'dontblock') return () => { pendingFor(id).blocking = false; };
                            if (prop === 'blockagain') return () => { pendingFor(id).blocking = true; };
                            if (prop === 'blocking') {
                                const p = dirty.get(id);
                                return p && 'blocking' in p ? p.blocking : host.read(id, 'blocking');
                            }
                            if (prop === 'setAni') return name => { pendingFor(id).ani = String(name); };
                            // Graal move(dx, dy, time, options): client-local
                            // animation, applied in call order at flush.
                            if (prop === 'move') return (dx, dy, time, options) => {
                                const m = [Number(dx), Number(dy), Number(time ?? 0), Number(options ?? 0) | 0];
                                if (!m.every(Number.isFinite))
                                    throw new TypeError('move needs finite dx, dy, time');
                                (pendingFor(id).moves ??= []).push(m);
                            };
                            if (prop === 'setShape') return (x, y, w, h) => {
                                const shape = [Number(x), Number(y), Number(w), Number(h)];
                                if (!shape.every(Number.isFinite))
                                    throw new TypeError('setShape needs four finite numbers');
                                pendingFor(id).shape = shape;
                            };
                            if (prop === 'join') return c => __classApi.joinClass(key, String(c));
                            if (prop === 'leave') return c => __classApi.leaveClass(key, String(c));
                            if (prop === 'joinedclasses')
                                return JSON.parse(__classApi.joinedClasses(key));
                            if (NUMBER_PROPS.has(prop) || STRING_PROPS.has(prop)) {
                                const p = dirty.get(id);
                                if (p && prop in p) return p[prop];   // read-your-writes
                                return host.read(id, prop);
                            }
                            // State the script assigned wins over joined class
                            // and own exports; helpers are callable otherwise.
                            if (prop in bag) return bag[prop];
                            const joinedFn = __resolveSelfFn(key, prop);
                            if (joinedFn) return joinedFn;
                            return bag[prop];
                        },
                        set(_, prop, value) {
                            if (typeof prop !== 'string') { bag[prop] = value; return true; }
                            if (NUMBER_PROPS.has(prop)) {
                                const n = Number(value);
                                if (!Number.isFinite(n))
                                    throw new TypeError('this.' + prop + ' must be a finite number');
                                pendingFor(id)[prop] = n;
                                return true;
                            }
                            if (STRING_PROPS.has(prop)) {
                                pendingFor(id)[prop] = String(value ?? '');
                                return true;
                            }
                            if (prop === 'colors') {
                                // this.colors = [...] sets each slot given.
                                if (value != null && typeof value === 'object')
                                    for (let i = 0; i < COLOR_COUNT && i < value.length; i++)
                                        writeColor(id, i, value[i]);
                                return true;
                            }
                            if (prop === 'id' || prop === 'name' || prop === 'blocking' || CLASS_PROPS.has(prop))
                                throw new TypeError('this.' + prop + ' is read-only');
                            bag[prop] = value;
                            return true;
                        },
                        has(_, prop) {
                            return prop === 'id' || prop === 'name' || prop === 'colors' || CLASS_PROPS.has(prop)
                                || NUMBER_PROPS.has(prop) || STRING_PROPS.has(prop) || prop in bag;
                        },
                    });
                };

                __registerFlushHook(function () {
                    for (const [id, p] of dirty)
                        __enqueueCommand('npcset', [id, p]);
                    dirty.clear();
                });
            })();
        """);
    }

    /// <summary>
    /// Wire the level-lighting system in: the ambient color commands
    /// 'setambient' (r, g, b 0-255) and 'resetambient'.
    /// </summary>
    public void AttachLighting(LightingSystem lighting)
    {
        // Needs three numbers. Malformed input is logged and ignored, and the current ambient is
        // left as it is.
        Dispatcher.Register("setambient", (JsonElement[] args) =>
        {
            if (args.Length < 3
                || args[0].ValueKind != JsonValueKind.Number
                || args[1].ValueKind != JsonValueKind.Number
                || args[2].ValueKind != JsonValueKind.Number)
            {
                Console.WriteLine("[weapon] setambient needs (r, g, b) 0-255; dropped.");
                return;
            }
            // Each channel is clamped to 0-255 and then cast, which truncates: 300 becomes 255, -5
            // becomes 0, 12.7 becomes 12.
            lighting.SetAmbient(ToByte(args[0]), ToByte(args[1]), ToByte(args[2]));
        });
        // Takes no arguments; anything a script passes is ignored.
        Dispatcher.Register("resetambient", (JsonElement[] _) => lighting.ResetAmbient());
    }

    /// <summary>
    /// Wire the particle-emitter manager in: the set/emit/clear and
    /// modifier commands, and the JS emitter proxies images expose as
    /// `emitter`, which validate writes and batch them as commands.
    /// </summary>
    public void AttachParticles(ParticleEmitterManager particles)
    {
        // Kept so UnloadScript and the 'imgdestroy' command can reach the manager.
        _particles = particles;

        // Body is [owner, imageId, path, props]. Path is '' for an image's root emitter or 'drop'
        // for its drop emitter. Props holds only the fields changed since the last flush, with
        // particle, emissionoffset and clippingbox as nested objects.
        Dispatcher.Register("ptcset", (JsonElement[] args) =>
        {
            if (args.Length >= 4
                && args[0].ValueKind == JsonValueKind.String
                && args[1].ValueKind == JsonValueKind.Number
                && args[2].ValueKind == JsonValueKind.String
                && args[3].ValueKind == JsonValueKind.Object)
            {
                // The image id arrives as a JS double and is truncated to int here; the JS side
                // already truncated it in findimg.
                particles.Set(
                    args[0].GetString()!,
                    (int)args[1].GetDouble(),
                    args[2].GetString()!,
                    args[3]);
            }
        });
        // Emits now. The JS proxy flushed the emitter's pending writes just before this command,
        // so they are already applied.
        Dispatcher.Register("ptcemit", (JsonElement[] args) =>
        {
            if (IsEmitterRef(args))
                particles.Emit(args[0].GetString()!, (int)args[1].GetDouble(), args[2].GetString()!);
        });
        // Clears live particles of one emitter. Pending writes were flushed first, as with emit.
        Dispatcher.Register("ptcclear", (JsonElement[] args) =>
        {
            if (IsEmitterRef(args))
                particles.RemoveParticles(
                    args[0].GetString()!, (int)args[1].GetDouble(), args[2].GetString()!);
        });
        // Removes every modifier of one emitter. Modifier ids keep counting up on the JS side
        // after a clear.
        Dispatcher.Register("ptcmodclear", (JsonElement[] args) =>
        {
            if (IsEmitterRef(args))
                particles.RemoveModifiers(
                    args[0].GetString()!, (int)args[1].GetDouble(), args[2].GetString()!);
        });
        // Body = [owner, id, path, modId, scope, schedule, rangemin,
        // rangemax, entries]; the JS side validates the values.
        Dispatcher.Register("ptcmodadd", (JsonElement[] args) =>
        {
            // Each add*modifier call checks that the type is once, impulse or range, that the
            // range is finite, that the variable is in MOD_VARS and that the modtype is replace,
            // add or multiply; range with multiply throws. modId comes from a per-emitter counter
            // starting at 0, so an emitter's first modifier is 0 and its second is 1.
            if (args.Length >= 9
                && IsEmitterRef(args)
                && args[3].ValueKind == JsonValueKind.Number
                && args[4].ValueKind == JsonValueKind.String
                && args[5].ValueKind == JsonValueKind.String
                && args[6].ValueKind == JsonValueKind.Number
                && args[7].ValueKind == JsonValueKind.Number
                && args[8].ValueKind == JsonValueKind.Array)
            {
                particles.AddModifier(
                    args[0].GetString()!, (int)args[1].GetDouble(), args[2].GetString()!,
                    (int)args[3].GetDouble(),
                    args[4].GetString()!, args[5].GetString()!,
                    (float)args[6].GetDouble(), (float)args[7].GetDouble(),
                    args[8]);
            }
        });
        // Sent by addmod on the object each add*modifier call returns. It appends one entry to the
        // modifier with the same modId, checked by the same rules as the first entry.
        Dispatcher.Register("ptcmodextend", (JsonElement[] args) =>
        {
            if (args.Length >= 5
                && IsEmitterRef(args)
                && args[3].ValueKind == JsonValueKind.Number
                && args[4].ValueKind == JsonValueKind.Array)
            {
                particles.ExtendModifier(
                    args[0].GetString()!, (int)args[1].GetDouble(), args[2].GetString()!,
                    (int)args[3].GetDouble(), args[4]);
            }
        });

        Engine.AddHostObject("__particleHost", new ParticleHostView(particles));
        // Installs `__emitterFor`, which keeps one emitter state per owner and image id, created
        // on first access. Writes are type-checked against EMITTER_PROPS or the particle,
        // emissionoffset and clippingbox sub-proxies, kept in `applied` for reads and in `pending`
        // for sending. Unknown names return false, which throws in strict module code. Methods
        // flush the emitter's pending writes before enqueuing their own command. A root emitter
        // can have one 'drop' child. The flush hook sends each dirty emitter's pending writes as
        // one 'ptcset'; counters are read live through the host view.
        Engine.Execute(
            """
            (function () {
                const host = globalThis.__particleHost;
                delete globalThis.__particleHost;

                const registry = new Map();   // 'owner\0id' -> root emitter state
                const dirty = new Set();

                const EMITTER_PROPS = {
                    delaymin: 'number', delaymax: 'number', nrofparticles: 'number',
                    maxparticles: 'number',
                    emitautomatically: 'boolean', isfrozen: 'boolean',
                    continueafterdestroy: 'boolean', attachposition: 'boolean',
                    firstinfront: 'boolean', autorotation: 'boolean',
                    cliptoscreen: 'boolean', wraptoclippingbox: 'boolean',
                };
                const EMITTER_DEFAULTS = {
                    delaymin: 0.5, delaymax: 0.5, nrofparticles: 1, maxparticles: 100,
                    emitautomatically: true, isfrozen: false, continueafterdestroy: false,
                    attachposition: false, firstinfront: true, autorotation: false,
                    cliptoscreen: false, wraptoclippingbox: false,
                };
                // zangle/zd/zd1/zd2 are accepted for Graal script compatibility
                // and ignored (no 3D axis here).
                const PARTICLE_PROPS = {
                    x: 'number', y: 'number', movex: 'number', movey: 'number',
                    angle: 'number', zangle: 'number', speed: 'number', spin: 'number',
                    lifetime: 'number', alpha: 'number', rotation: 'number', zoom: 'number',
                    stretchx: 'number', stretchy: 'number',
                    red: 'number', green: 'number', blue: 'number',
                    mode: 'number', image: 'string',
                };
                const PARTICLE_DEFAULTS = {
                    x: 0, y: 0, movex: 0, movey: 0, angle: 0, zangle: 0, speed: 0, spin: 0,
                    lifetime: 1, alpha: 1, rotation: 0, zoom: 1, stretchx: 1, stretchy: 1,
                    red: 1, green: 1, blue: 1, mode: 1, image: '',
                };
                const OFFSET_DEFAULTS = { xd: 0, yd: 0, zd: 0 };
                const CLIP_DEFAULTS = { xd1: 0, yd1: 0, zd1: 0, xd2: 0, yd2: 0, zd2: 0 };
                const MOD_VARS = new Set(['x', 'y', 'movex', 'movey', 'angle', 'speed',
                    'rotation', 'spin', 'stretchx', 'stretchy', 'red', 'green', 'blue',
                    'alpha', 'zoom']);

                function numbersOnly(defaults) {
                    const map = Object.create(null);
                    for (const key of Object.keys(defaults)) map[key] = 'number';
                    return map;
                }
                const OFFSET_PROPS = numbersOnly(OFFSET_DEFAULTS);
                const CLIP_PROPS = numbersOnly(CLIP_DEFAULTS);

                function checkType(prop, value, type) {
                    if (typeof value !== type)
                        throw new TypeError(String(prop) + ' must be a ' + type);
                    if (type === 'number' && !Number.isFinite(value))
                        throw new TypeError(String(prop) + ' must be finite');
                }

                // Method calls enqueue directly, but buffered property writes
                // travel via the flush hook and would otherwise land AFTER
                // them in the same batch. Flushing the emitter's buffer here
                // keeps program order.
                function flushPendingNow(st) {
                    if (Object.keys(st.pending).length > 0) {
                        __enqueueCommand('ptcset', [st.owner, st.id, st.path, st.pending]);
                        st.pending = Object.create(null);
                    }
                    dirty.delete(st);
                }

                function makeSubProxy(st, key, props, defaults) {
                    const applied = Object.assign(Object.create(null), defaults);
                    return new Proxy({}, {
                        get(_, prop) {
                            if (typeof prop !== 'string') return undefined;
                            return applied[prop];
                        },
                        set(_, prop, value) {
                            const type = props[prop];
                            if (type === undefined)
                                return false;   // unknown prop: TypeError in module code
                            checkType(prop, value, type);
                            applied[prop] = value;
                            let sub = st.pending[key];
                            if (!sub) sub = st.pending[key] = Object.create(null);
                            sub[prop] = value;
                            dirty.add(st);
                            return true;
                        },
                    });
                }

                function makeEntry(schedule, variable, modtype, valuemin, valuemax) {
                    const v = String(variable), mt = String(modtype);
                    if (!MOD_VARS.has(v))
                        throw new TypeError("'" + v + "' is not a modifiable particle variable");
                    if (mt !== 'replace' && mt !== 'add' && mt !== 'multiply')
                        throw new TypeError("modification type must be 'replace', 'add' or 'multiply'");
                    if (schedule === 'range' && mt === 'multiply')
                        throw new TypeError("range modifiers only allow 'replace' or 'add'");
                    const lo = Number(valuemin), hi = Number(valuemax);
                    if (!Number.isFinite(lo) || !Number.isFinite(hi))
                        throw new TypeError('valuemin/valuemax must be finite numbers');
                    return [v, mt, lo, hi];
                }

                function makeModifierApi(st, scope) {
                    return function (type, rangemin, rangemax, variable, modtype, valuemin, valuemax) {
                        const schedule = String(type);
                        if (schedule !== 'once' && schedule !== 'impulse' && schedule !== 'range')
                            throw new TypeError("modifier type must be 'once', 'impulse' or 'range'");
                        const rmin = Number(rangemin), rmax = Number(rangemax);
                        if (!Number.isFinite(rmin) || !Number.isFinite(rmax))
                            throw new TypeError('rangemin/rangemax must be finite numbers');
                        const entry = makeEntry(schedule, variable, modtype, valuemin, valuemax);
                        flushPendingNow(st);
                        const modId = st.nextModId++;
                        __enqueueCommand('ptcmodadd',
                            [st.owner, st.id, st.path, modId, scope, schedule, rmin, rmax, [entry]]);
                        return {
                            addmod(v, mt, lo, hi) {
                                __enqueueCommand('ptcmodextend', [st.owner, st.id, st.path, modId,
                                    makeEntry(schedule, v, mt, lo, hi)]);
                                return this;
                            },
                        };
                    };
                }

                function makeEmitter(owner, id, path) {
                    const st = {
                        owner, id, path,
                        pending: Object.create(null),
                        applied: Object.assign(Object.create(null), EMITTER_DEFAULTS),
                        nextModId: 0,
                        dropState: null,
                        proxy: null,
                    };
                    const particleProxy = makeSubProxy(st, 'particle', PARTICLE_PROPS, PARTICLE_DEFAULTS);
                    const offsetProxy = makeSubProxy(st, 'emissionoffset', OFFSET_PROPS, OFFSET_DEFAULTS);
                    const clipProxy = makeSubProxy(st, 'clippingbox', CLIP_PROPS, CLIP_DEFAULTS);
                    const addLocal = makeModifierApi(st, 'local');
                    const addGlobal = makeModifierApi(st, 'global');
                    const addEmit = makeModifierApi(st, 'emit');

                    st.proxy = new Proxy({}, {
                        get(_, prop) {
                            if (typeof prop !== 'string') return undefined;
                            if (prop === 'particle') return particleProxy;
                            if (prop === 'emissionoffset') return offsetProxy;
                            if (prop === 'clippingbox') return clipProxy;
                            if (prop === 'dropemitter') {
                                if (st.path !== '')
                                    throw new Error('nested dropemitter is not supported');
                                if (!st.dropState) st.dropState = makeEmitter(owner, id, 'drop');
                                return st.dropState.proxy;
                            }
                            if (prop === 'currentparticlecount' || prop === 'emittedparticles')
                                return host.read(owner, id, st.path, prop);
                            if (prop === 'emit') return () => {
                                flushPendingNow(st);
                                __enqueueCommand('ptcemit', [owner, id, st.path]);
                            };
                            if (prop === 'removeparticles') return () => {
                                flushPendingNow(st);
                                __enqueueCommand('ptcclear', [owner, id, st.path]);
                            };
                            if (prop === 'removemodifiers') return () => {
                                flushPendingNow(st);
                                __enqueueCommand('ptcmodclear', [owner, id, st.path]);
                            };
                            if (prop === 'addlocalmodifier') return addLocal;
                            if (prop === 'addglobalmodifier') return addGlobal;
                            if (prop === 'addemitmodifier') return addEmit;
                            return st.applied[prop];
                        },
                        set(_, prop, value) {
                            if (prop === 'emissionoffset' || prop === 'clippingbox') {
                                if (value === null || typeof value !== 'object')
                                    throw new TypeError(String(prop) + ' must be an object');
                                const target = prop === 'emissionoffset' ? offsetProxy : clipProxy;
                                for (const key of Object.keys(value)) target[key] = value[key];
                                return true;
                            }
                            const type = EMITTER_PROPS[prop];
                            if (type === undefined) return false;
                            checkType(prop, value, type);
                            st.applied[prop] = value;
                            st.pending[prop] = value;
                            dirty.add(st);
                            return true;
                        },
                    });
                    return st;
                }

                globalThis.__emitterFor = function (owner, id) {
                    const key = owner + '\0' + id;
                    let st = registry.get(key);
                    if (!st) { st = makeEmitter(owner, id, ''); registry.set(key, st); }
                    return st.proxy;
                };

                // Runs from destroyImage BEFORE it enqueues imgdestroy, so
                // flushing here (not discarding) lands buffered writes like
                // continueafterdestroy=true ahead of the destroy command.
                globalThis.__destroyEmitterFor = function (owner, id) {
                    const st = registry.get(owner + '\0' + id);
                    if (st) {
                        flushPendingNow(st);
                        if (st.dropState) flushPendingNow(st.dropState);
                        registry.delete(owner + '\0' + id);
                    }
                };

                __registerFlushHook(function () {
                    for (const st of dirty) {
                        if (Object.keys(st.pending).length > 0) {
                            __enqueueCommand('ptcset', [st.owner, st.id, st.path, st.pending]);
                            st.pending = Object.create(null);
                        }
                    }
                    dirty.clear();
                });
            })();
            """);
    }

    /// <summary>
    /// Checks only the first three arguments, [owner string, id number, path string]. Longer arrays
    /// pass, so callers check any extra slots themselves.
    /// </summary>
    private static bool IsEmitterRef(JsonElement[] args)
        => args.Length >= 3
        && args[0].ValueKind == JsonValueKind.String
        && args[1].ValueKind == JsonValueKind.Number
        && args[2].ValueKind == JsonValueKind.String;

    /// <summary>
    /// Compile and run a script bound to one NPC, with the NPC's proxy
    /// as `this`. Its onCreated runs right away; failures are logged
    /// and the script is unloaded.
    /// </summary>
    public void LoadNpcScript(uint npcId, string js)
    {
        // One script per NPC id. A reload replaces the current script, and the unload also sweeps
        // that script's images, listeners and emitters.
        string scriptKey = NpcScriptKey(npcId);
        UnloadScript(scriptKey);

        // Unlike the GANI document, only the raw source is hashed. The `this` binding is passed to
        // LoadModule rather than written into the text.
        string hashHex = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(js)))[..8];
        // Loading the same source twice for NPC 12 gives "npc:12@" plus the hash prefix, with #1
        // and then #2 appended, so each load registers a new document.
        string docName = $"npc:{npcId}@{hashHex}#{++_npcLoadCounter}";
        Engine.DocumentSettings.AddSystemDocument(
            docName,
            ModuleCategory.Standard,
            js);

        // Lets images and listeners created by the NPC script during load be owned by
        // "npc:12"-style keys, so UnloadScript sweeps them.
        Engine.Script.__currentWeapon = scriptKey;
        try
        {
            // `__makeNpcSelf` exists only after AttachNpcs. The id is passed as a double because
            // the proxy compares and sends it as a JS number.
            ScriptObject self = (ScriptObject)Engine.Script.__makeNpcSelf((double)npcId);
            // Display name "npc-<id>" and group "npc". TriggerPmNotification also raises events
            // for the "npc" group.
            LoadModule(scriptKey, docName, $"npc-{npcId}", "npc", self)
                .TryInvoke("onCreated");
        }
        catch (Exception ex)
        {
            // Compile and runtime errors alike are logged and the script is unloaded, so a failing
            // NPC script does not stay half-registered.
            Console.WriteLine($"[npc] clientside script of NPC {npcId} failed: {ex.Message}");
            UnloadScript(scriptKey);
        }
        finally
        {
            // Reset to null rather than restored. The Flush that follows runs even after a
            // failure, so writes queued before the throw are still applied.
            Engine.Script.__currentWeapon = null!;
            // Apply the commands the script queued while loading.
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// Registers commands and host objects, then installs the image, flag and collection APIs in
    /// that order. It runs once, from the constructor.
    /// </summary>
    private void RegisterHostApi()
    {
        // Both toggles ignore their arguments and just set the flag on PlayerManager.
        Dispatcher.Register("disabledefmovement",
            (JsonElement[] _) => { _players.DefaultMovementEnabled = false; });
        Dispatcher.Register("enabledefmovement",
            (JsonElement[] _) => { _players.DefaultMovementEnabled = true; });
        // A missing or non-string name is logged and dropped; the local animation is unchanged.
        Dispatcher.Register("setAni", (JsonElement[] args) =>
        {
            if (args.Length < 1 || args[0].ValueKind != JsonValueKind.String)
            {
                Console.WriteLine("[weapon] setAni needs an animation name; dropped.");
                return;
            }
            _players.SetLocalAni(args[0].GetString()!);
        });
        // Takes tile coordinates. Malformed arguments are logged and dropped.
        Dispatcher.Register("setfocus", (JsonElement[] args) =>
        {
            if (args.Length < 2
                || args[0].ValueKind != JsonValueKind.Number
                || args[1].ValueKind != JsonValueKind.Number)
            {
                Console.WriteLine("[weapon] setfocus needs (x, y) in tiles; dropped.");
                return;
            }
            // As with triggerAction, a double that overflows float becomes infinity and is dropped
            // here without a log.
            float x = (float)args[0].GetDouble(), y = (float)args[1].GetDouble();
            if (!float.IsFinite(x) || !float.IsFinite(y))
                return;
            _camera.SetFocus(x, y);
        });
        Dispatcher.Register("resetfocus",
            (JsonElement[] _) => _camera.ResetFocus());
        // Called with no arguments; the script's arguments are ignored.
        Dispatcher.Register("updatelevel",
            (JsonElement[] _) => _updateLevel());
        // Image API: the JS image proxies batch their writes into these
        // commands.
        Dispatcher.Register("imgset", (JsonElement[] args) =>
        {
            // Body is [owner, imageId, pendingProps], built by the image flush hook. It holds only
            // the properties written since the last flush, plus red/green/blue when tint was
            // written.
            if (args.Length >= 3
                && args[0].ValueKind == JsonValueKind.String
                && args[1].ValueKind == JsonValueKind.Number
                && args[2].ValueKind == JsonValueKind.Object)
            {
                _images.Set(
                    args[0].GetString()!,
                    (int)args[1].GetDouble(),
                    args[2]);
            }
        });
        // Destroying an image also stops its attached emitter.
        Dispatcher.Register("imgdestroy", (JsonElement[] args) =>
        {
            // The destroy command from destroyImage or the owner sweep. The emitter is told first,
            // so it can act on the image before the image is removed.
            if (args.Length >= 2
                && args[0].ValueKind == JsonValueKind.String
                && args[1].ValueKind == JsonValueKind.Number)
            {
                string owner = args[0].GetString()!;
                int id = (int)args[1].GetDouble();
                _particles?.OnImageDestroyed(owner, id);
                _images.Destroy(owner, id);
            }
        });

        // ---- camera and level collision ----
        Engine.AddHostObject("camerax", new Func<double>(() => _camera.OffsetPx.X));
        // Camera offsets are exposed as zero-argument functions, so scripts call camerax() and get
        // the live value each time.
        Engine.AddHostObject("cameray", new Func<double>(() => _camera.OffsetPx.Y));
        // Layer and tile coordinates are truncated by the int cast: gettile(0, 3.9, -0.5) asks for
        // tile (3, 0).
        Engine.AddHostObject("gettile", new Func<double, double, double, double>(
            (layer, x, y) => _getTile((int)layer, (int)x, (int)y)));
        // Raw entry point for the `onwall` wrapper below, which coerces each argument with Number.
        Engine.AddHostObject("__onwall", new Func<double, double, double, double, bool>(
            (x, y, w, h) => _onWall(x, y, w, h)));
        Engine.AddHostObject("tiletype", new Func<double, double, double>(
            (x, y) => _tileType(x, y)));
        // Width and height default to 0 only when omitted. A non-numeric argument becomes NaN
        // through Number and is passed on as NaN.
        Engine.Execute("globalThis.onwall = (x, y, w = 0, h = 0) => __onwall(Number(x), Number(y), Number(w), Number(h));");
        // Returns a JSON string or null. The JS wrapper below turns null or empty into null and
        // parses anything else.
        Engine.AddHostObject("__gmaptolevel", new Func<string, double, double, string>(
            (gmapName, gx, gy) => _gmapToLevel(gmapName, gx, gy)));
        Engine.AddHostObject("__leveltogmap", new Func<string, double, double, string>(
            (levelName, x, y) => _levelToGmap(levelName, x, y)));
        // Null or undefined names become the empty string before reaching the host. A falsy JSON
        // result, null or '', is returned to the script as null.
        Engine.Execute(
            """
            globalThis.gmaptolevel = (gmapName, gx, gy) => {
                const json = __gmaptolevel(String(gmapName ?? ''), Number(gx), Number(gy));
                return json ? JSON.parse(json) : null;
            };
            globalThis.leveltogmap = (levelName, x, y) => {
                const json = __leveltogmap(String(levelName ?? ''), Number(x), Number(y));
                return json ? JSON.parse(json) : null;
            };
        """);

        // replaceAni/clearAnis: an invalid replaceAni is reported and
        // ignored rather than thrown.
        Engine.AddHostObject("__replaceani", new Func<string, string, bool>(
            (from, to) => _players.ReplaceAni(from, to)));
        // Receives null when the script names no animations, or else a JSON array of strings
        // deserialized into string[].
        Engine.AddHostObject("__clearanis", new Action<string?>(
            json => _players.ClearAnis(json is null
                ? null
                : JsonSerializer.Deserialize<string[]>(json))));
        // replaceAni reports a rejected replacement through echo instead of throwing. clearAnis()
        // with no names sends null rather than an empty array.
        Engine.Execute("""
            globalThis.replaceAni = (from, to) => {
                if (!__replaceani(String(from ?? ''), String(to ?? '')))
                    echo('replaceAni: invalid animation name (' + from + ' -> ' + to + '); ignored.');
            };
            globalThis.clearAnis = (...names) =>
                __clearanis(names.length ? JSON.stringify(names.map(String)) : null);
        """);

        // GANI scripts only: a player view by wire id.
        Engine.AddHostObject("__ganiPlayer", new Func<double, object>(
            id => new GaniPlayerView(_players, (uint)id)));

        // Client flag writes batched by the `client` proxy: a value,
        // or null to delete.
        Dispatcher.Register("setclientflag", (JsonElement[] args) =>
        {
            // Written by the `client` flag proxy's flush hook. A missing name or a non-string name
            // drops the command without a log.
            if (args.Length < 2 || args[0].ValueKind != JsonValueKind.String)
                return;
            string? json = args[1].ValueKind == JsonValueKind.String
                ? args[1].GetString()
                : null;   // JS null = delete
            // Any value kind other than String is treated as a delete, not only JSON null.
            _setClientFlag(args[0].GetString()!, json);
        });

        // The image API goes first. The particle API installed later is reached lazily through
        // globalThis.__emitterFor, so the order of AttachParticles does not matter.
        InstallImageApi();
        InstallFlagApi();
        InstallCollectionApi();
    }

    /// <summary>
    /// The `client` (writable), `clientr` and `serverr` (read-only)
    /// flag bags, seeded from the flags the client holds.
    /// </summary>
    private void InstallFlagApi()
    {
        // Builds three flag bags. `client` is writable: a value is round-tripped through JSON, so
        // reads return a copy. Values that stringify to undefined, such as functions, throw. Names
        // must be 1-128 characters and the JSON at most 8192 characters. Null, undefined or delete
        // records a deletion. Each name keeps only its latest write in `dirty`, and the flush hook
        // sends one 'setclientflag' per name. `clientr` and `serverr` hold deep-frozen values, and
        // writes or deletes on them are echoed and ignored.
        Engine.Execute(
            """
            (function () {
                const state = { client: {}, clientr: {}, serverr: {} };
                const dirty = new Map();   // name -> raw JSON string | null (delete)

                function deepFreeze(value) {
                    if (value && typeof value === 'object') {
                        for (const key of Object.keys(value))
                            deepFreeze(value[key]);
                        Object.freeze(value);
                    }
                    return value;
                }

                globalThis.__seedFlags = function (scope, json) {
                    const obj = JSON.parse(json);
                    if (scope !== 'client')
                        for (const key of Object.keys(obj))
                            deepFreeze(obj[key]);
                    state[scope] = obj;
                };
                globalThis.__applyFlagDelta = function (scope, name, json) {
                    if (json === null || json === undefined)
                        delete state[scope][name];
                    else
                        state[scope][name] = scope === 'client'
                            ? JSON.parse(json) : deepFreeze(JSON.parse(json));
                };

                globalThis.client = new Proxy({}, {
                    get(_, name) {
                        return typeof name === 'string' ? state.client[name] : undefined;
                    },
                    set(_, name, value) {
                        if (typeof name !== 'string') return false;
                        if (name.length === 0 || name.length > 128)
                            throw new TypeError('flag name must be 1-128 characters');
                        if (value === null || value === undefined) {
                            delete state.client[name];
                            dirty.set(name, null);
                            return true;
                        }
                        const json = JSON.stringify(value);
                        if (json === undefined)
                            throw new TypeError('client.' + name + ' must be JSON-serializable');
                        if (json.length > 8192)
                            throw new TypeError('client.' + name + ' exceeds 8192 characters of JSON');
                        state.client[name] = JSON.parse(json);
                        dirty.set(name, json);
                        return true;
                    },
                    deleteProperty(_, name) {
                        if (typeof name === 'string') {
                            delete state.client[name];
                            dirty.set(name, null);
                        }
                        return true;
                    },
                    has(_, name) { return name in state.client; },
                    ownKeys(_) { return Reflect.ownKeys(state.client); },
                    getOwnPropertyDescriptor(_, name) {
                        if (!(name in state.client)) return undefined;
                        return { value: state.client[name], writable: true,
                                 enumerable: true, configurable: true };
                    },
                });

                function readonlyBag(scope) {
                    return new Proxy({}, {
                        get(_, name) {
                            return typeof name === 'string' ? state[scope][name] : undefined;
                        },
                        set(_, name, value) {
                            echo('[weapon] ' + scope + '.' + String(name)
                                + ' is read-only on the client; write ignored.');
                            return true;   // swallow rather than crash the script
                        },
                        deleteProperty(_, name) {
                            echo('[weapon] ' + scope + '.' + String(name)
                                + ' is read-only on the client; delete ignored.');
                            return true;
                        },
                        has(_, name) { return name in state[scope]; },
                        ownKeys(_) { return Reflect.ownKeys(state[scope]); },
                        getOwnPropertyDescriptor(_, name) {
                            if (!(name in state[scope])) return undefined;
                            return { value: state[scope][name], writable: false,
                                     enumerable: true, configurable: true };
                        },
                    });
                }
                globalThis.clientr = readonlyBag('clientr');
                globalThis.serverr = readonlyBag('serverr');

                __registerFlushHook(function () {
                    for (const [name, json] of dirty)
                        __enqueueCommand('setclientflag', [name, json]);
                    dirty.clear();
                });
            })();
        """);
        // Seeds all three bags right after installation, so scripts see the current flags before
        // any delta arrives.
        ReseedFlags();
    }

    /// <summary>
    /// Apply one flag change (json null = delete) to the script-side bags.
    /// </summary>
    public void ApplyFlagDelta(string scope, string name, string json)
    {
        // Null or undefined json deletes the name. A value is frozen only for clientr and serverr.
        // Unlike the collection entry points, no Flush follows.
        Engine.Script.__applyFlagDelta(scope, name, json);
    }

    /// <summary>
    /// Replace all three script-side flag bags with the client's current flags.
    /// </summary>
    public void ReseedFlags()
    {
        // Each scope's snapshot is a JSON object of name to value and replaces that bag outright.
        // Pending client writes in `dirty` are not touched.
        Engine.Script.__seedFlags("client", _flagSnapshot("client"));
        Engine.Script.__seedFlags("clientr", _flagSnapshot("clientr"));
        Engine.Script.__seedFlags("serverr", _flagSnapshot("serverr"));
    }

    /// <summary>
    /// The `collection(name)` API over the client's collection mirrors:
    /// reads, change/reset listeners, server queries and cached fetches.
    /// </summary>
    private void InstallCollectionApi()
    {
        // `query` and `fetch` on a collection handle call run and fetch on this view. The returned
        // ticket keys a pending promise in __collQueryPending or __collFetchPending, which
        // SettleCollectionQuery or SettleCollectionFetch settles later.
        Engine.AddHostObject("__collQueryHost", new CollectionQueryHostView(this));
        // Keeps one state per collection, created on first use, holding records per scope, change
        // and reset listeners, fetch misses in `negatives` and in-flight fetch promises. An op of
        // kind 2 deletes and fires change(key, null) only if the key existed. Kind 1
        // shallow-merges a plain object into an existing plain object. Other kinds replace.
        // Records are deep-frozen. Listeners run with the registering owner set as current script,
        // and a listener that throws is echoed without stopping the rest. get returns the first
        // scope holding the key; keys merges all scopes into one sorted list.
        Engine.Execute(
            """
            (function () {
                const colls = new Map();   // name -> { scopes: Map<scope, records>, listeners }

                function deepFreeze(value) {
                    if (value && typeof value === 'object') {
                        for (const key of Object.keys(value))
                            deepFreeze(value[key]);
                        Object.freeze(value);
                    }
                    return value;
                }

                function stateOf(name) {
                    let state = colls.get(name);
                    if (!state)
                        colls.set(name, state = {
                            scopes: new Map(),
                            listeners: { change: [], reset: [] },
                            // Replicate-'cache' fetch state: keys the server
                            // confirmed missing (fetch resolves null without a
                            // round trip) and keys with a fetch in flight
                            // (coalesced onto one promise). Session-only.
                            negatives: new Set(),
                            inflight: new Map(),
                        });
                    return state;
                }

                function fire(state, event, args) {
                    const listeners = state.listeners[event];
                    if (!listeners || listeners.length === 0)
                        return;
                    // Copy: a listener may add/remove listeners while running.
                    for (const entry of [...listeners]) {
                        const prevOwner = globalThis.__currentWeapon;
                        const prevKey = globalThis.__currentScriptKey;
                        globalThis.__currentWeapon = entry.owner;
                        globalThis.__currentScriptKey = entry.owner;
                        try { entry.fn(...args); }
                        catch (e) {
                            echo('[collection] ' + event + " listener failed: "
                                + (e && e.message ? e.message : String(e)));
                        }
                        finally {
                            globalThis.__currentWeapon = prevOwner;
                            globalThis.__currentScriptKey = prevKey;
                        }
                    }
                }

                globalThis.__seedCollection = function (name, scope, json) {
                    const state = stateOf(name);
                    const records = JSON.parse(json);
                    for (const key of Object.keys(records))
                        deepFreeze(records[key]);
                    state.scopes.set(scope, records);
                    fire(state, 'reset', []);
                };
                globalThis.__applyCollectionOps = function (name, scope, opsJson) {
                    const state = stateOf(name);
                    let records = state.scopes.get(scope);
                    if (!records)
                        state.scopes.set(scope, records = Object.create(null));
                    for (const op of JSON.parse(opsJson)) {
                        const key = op.key;
                        if (op.kind === 2) {
                            if (key in records) {
                                delete records[key];
                                fire(state, 'change', [key, null]);
                            }
                            continue;
                        }
                        // The host embeds the record JSON raw inside the ops
                        // array, so it arrives here already parsed.
                        let record = typeof op.json === 'string' ? JSON.parse(op.json) : op.json;
                        if (op.kind === 1) {
                            const existing = records[key];
                            if (existing && typeof existing === 'object' && !Array.isArray(existing)
                                && record && typeof record === 'object' && !Array.isArray(record))
                                record = Object.assign({}, existing, record);
                        }
                        deepFreeze(record);
                        records[key] = record;
                        // A record appearing invalidates a cached fetch miss.
                        state.negatives.delete(key);
                        fire(state, 'change', [key, record]);
                    }
                };
                globalThis.__dropCollection = function (name, scope) {
                    const state = colls.get(name);
                    if (!state || !state.scopes.delete(scope))
                        return;
                    fire(state, 'reset', []);
                };
                globalThis.__removeCollectionListenersOwnedBy = function (owner) {
                    for (const state of colls.values()) {
                        for (const event of Object.keys(state.listeners))
                            state.listeners[event] =
                                state.listeners[event].filter(l => l.owner !== owner);
                    }
                };

                globalThis.__collQueryPending = new Map();
                globalThis.__collSettleQuery = function (ticket, ok, payload) {
                    const pending = __collQueryPending.get(ticket);
                    if (!pending)
                        return;
                    __collQueryPending.delete(ticket);
                    if (ok) pending.resolve(JSON.parse(payload));
                    else pending.reject(new Error(payload));
                };

                globalThis.__collFetchPending = new Map();
                globalThis.__collSettleFetch = function (ticket, ok, payload) {
                    const pending = __collFetchPending.get(ticket);
                    if (!pending)
                        return;
                    __collFetchPending.delete(ticket);
                    const state = stateOf(pending.name);
                    for (const key of pending.keys)
                        state.inflight.delete(key);
                    if (ok) {
                        // Fetched records were already applied through
                        // __applyCollectionOps; only the misses remain.
                        for (const key of JSON.parse(payload).missing)
                            state.negatives.add(key);
                        pending.resolve();
                    } else {
                        pending.reject(new Error(payload));
                    }
                };

                globalThis.collection = function (name) {
                    name = String(name);
                    const handle = {
                        name,
                        get(key) {
                            key = String(key);
                            for (const records of stateOf(name).scopes.values()) {
                                if (key in records)
                                    return records[key];
                            }
                            return undefined;
                        },
                        keys() {
                            const all = new Set();
                            for (const records of stateOf(name).scopes.values())
                                for (const key of Object.keys(records))
                                    all.add(key);
                            return [...all].sort();
                        },
                        forEach(fn) {
                            for (const key of handle.keys())
                                fn(key, handle.get(key));
                        },
                        on(event, fn) {
                            if (event !== 'change' && event !== 'reset')
                                throw new TypeError("unknown collection event '" + String(event) + "'");
                            if (typeof fn !== 'function')
                                throw new TypeError('listener must be a function');
                            stateOf(name).listeners[event].push({
                                fn,
                                owner: globalThis.__currentScriptKey ?? globalThis.__currentWeapon ?? null,
                            });
                            return handle;
                        },
                        off(event, fn) {
                            const state = colls.get(name);
                            if (!state || !state.listeners[event])
                                return;
                            state.listeners[event] = fn
                                ? state.listeners[event].filter(l => l.fn !== fn)
                                : [];
                        },
                        async query(opts) {
                            opts = opts ?? {};
                            const ticket = __collQueryHost.run(name,
                                opts.scope === undefined || opts.scope === null ? '' : String(opts.scope),
                                opts.where === undefined ? '' : String(opts.where),
                                JSON.stringify(opts.params ?? []),
                                Number(opts.limit ?? 0), Number(opts.offset ?? 0));
                            return await new Promise((resolve, reject) =>
                                __collQueryPending.set(ticket, { resolve, reject }));
                        },
                        async fetch(keyOrKeys) {
                            // Replicate-'cache' collections only: resolves the
                            // record (null when it doesn't exist) from the local
                            // mirror when cached, otherwise round-trips to the
                            // server — which registers this client for pushed
                            // updates to exactly the fetched keys. Concurrent
                            // fetches of one key coalesce onto one request.
                            const single = !Array.isArray(keyOrKeys);
                            const keys = (single ? [keyOrKeys] : keyOrKeys).map(String);
                            const state = stateOf(name);
                            const waits = new Set();
                            const toFetch = new Set();
                            for (const key of keys) {
                                if (handle.get(key) !== undefined || state.negatives.has(key))
                                    continue;
                                const pending = state.inflight.get(key);
                                if (pending) waits.add(pending);
                                else toFetch.add(key);
                            }
                            if (toFetch.size > 0) {
                                const wanted = [...toFetch];
                                const promise = new Promise((resolve, reject) => {
                                    const ticket = __collQueryHost.fetch(name, JSON.stringify(wanted));
                                    __collFetchPending.set(ticket,
                                        { name, keys: wanted, resolve, reject });
                                });
                                for (const key of wanted)
                                    state.inflight.set(key, promise);
                                waits.add(promise);
                            }
                            await Promise.all([...waits]);
                            const found = keys.map(key => {
                                const record = handle.get(key);
                                return record === undefined ? null : record;
                            });
                            return single ? found[0] : found;
                        },
                    };
                    return handle;
                };
            })();
        """);
        // Seeds every mirror scope the client already holds. No listener can be registered yet, so
        // the reset events this fires reach no one.
        ReseedCollections();
    }

    /// <summary>
    /// Resolve (or reject) the script promise waiting on a collection query.
    /// </summary>
    public void SettleCollectionQuery(CollectionQueryResultPacket result)
    {
        // On success the payload is a JSON array of {key, record}. Records [("a", "{\"hp\":3}")]
        // become [{"key":"a","record":{"hp":3}}], and the script's promise resolves with that
        // parsed array.
        string? payload;
        if (result.Ok)
        {
            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartArray();
                foreach ((string key, string record) in result.Records)
                {
                    writer.WriteStartObject();
                    writer.WriteString("key", key);
                    writer.WritePropertyName("record");
                    // Record text is embedded without re-encoding. WriteRawValue validates it by
                    // default, so an invalid record throws here, before the try below, and reaches
                    // the caller.
                    writer.WriteRawValue(record);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            // Read after the writer's using block has ended, so everything it wrote is already
            // flushed into the buffer.
            payload = System.Text.Encoding.UTF8.GetString(buffer.ToArray());
        }
        else
        {
            // On failure the error text becomes the message of the Error the script's promise
            // rejects with.
            payload = result.Error;
        }

        try
        {
            // A ticket with no pending entry, for example one already settled, is ignored on the
            // JS side.
            Engine.Script.__collSettleQuery((double)result.RequestId, result.Ok, payload);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[collection] settling query #{result.RequestId} failed: {ex.Message}");
        }
        finally
        {
            // Applies any commands queued by the code that ran when the promise settled.
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// Apply the records a fetch returned, then settle the waiting
    /// script promise with the keys the server reported missing.
    /// </summary>
    public void SettleCollectionFetch(CollectionFetchResultPacket result)
    {
        // Example: with 'a' cached, fetch(['a','b']) requests only 'b'. If the server lists 'b' as
        // missing, a later fetch('b') resolves null without a round trip until an op delivers a
        // record for 'b'.
        try
        {
            string? payload;
            if (result.Ok)
            {
                // Fetched records go through the same op path as deltas, with kind Put (set), before
                // the promise settles. This lets the awaiting fetch read them from the mirror.
                if (result.Records.Count > 0)
                {
                    // Built only when records came back. A fetch that found nothing skips the op
                    // step and only reports misses.
                    using var opsBuffer = new MemoryStream();
                    using (var opsWriter = new Utf8JsonWriter(opsBuffer))
                    {
                        opsWriter.WriteStartArray();
                        foreach ((string key, string json) in result.Records)
                        {
                            opsWriter.WriteStartObject();
                            // Each fetched record is sent as a Put op through the same path as
                            // server deltas, so change listeners fire for it too.
                            opsWriter.WriteNumber("kind", (int)CollectionOpKind.Put);
                            opsWriter.WriteString("key", key);
                            opsWriter.WritePropertyName("json");
                            opsWriter.WriteRawValue(json);
                            opsWriter.WriteEndObject();
                        }
                        opsWriter.WriteEndArray();
                    }
                    // Applied under the result's scope before the promise settles, so the awaiting
                    // fetch finds each record through handle.get.
                    Engine.Script.__applyCollectionOps(result.Collection, result.Scope,
                        System.Text.Encoding.UTF8.GetString(opsBuffer.ToArray()));
                }

                // Misses are sent as an object: Missing ["x","y"] becomes {"missing":["x","y"]}.
                // The JS side adds each key to the collection's negatives.
                using var missingBuffer = new MemoryStream();
                using (var missingWriter = new Utf8JsonWriter(missingBuffer))
                {
                    missingWriter.WriteStartObject();
                    missingWriter.WriteStartArray("missing");
                    foreach (string key in result.Missing)
                        missingWriter.WriteStringValue(key);
                    missingWriter.WriteEndArray();
                    missingWriter.WriteEndObject();
                }
                payload = System.Text.Encoding.UTF8.GetString(missingBuffer.ToArray());
            }
            else
            {
                payload = result.Error;
            }

            // Settling also clears the in-flight entries for every key of that request, whether it
            // succeeded or failed, so a failed key can be fetched again.
            Engine.Script.__collSettleFetch((double)result.RequestId, result.Ok, payload);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[collection] settling fetch #{result.RequestId} failed: {ex.Message}");
        }
        finally
        {
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// Apply a server collection delta to the script-side mirror.
    /// </summary>
    public void ApplyCollectionDelta(CollectionDeltaPacket delta)
    {
        // Ops become a JSON array of {kind, key, json}. Remove ops carry no json because the JS
        // side only needs the key to delete.
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartArray();
            foreach (CollectionOp op in delta.Ops)
            {
                writer.WriteStartObject();
                writer.WriteNumber("kind", (int)op.Kind);
                writer.WriteString("key", op.Key);
                if (op.Kind != CollectionOpKind.Remove)
                {
                    writer.WritePropertyName("json");
                    // Record JSON is embedded raw, so the JS side receives it already parsed; it
                    // only calls JSON.parse on a string.
                    writer.WriteRawValue(op.Json);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        string opsJson = System.Text.Encoding.UTF8.GetString(buffer.ToArray());

        try
        {
            // The whole op batch is applied in order. If one op throws, the rest of the batch is
            // skipped and the failure is logged.
            Engine.Script.__applyCollectionOps(delta.Collection, delta.Scope, opsJson);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[collection] delta to '{delta.Collection}' failed: {ex.Message}");
        }
        finally
        {
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// Replace one collection scope in the script-side mirror with the
    /// client's current snapshot.
    /// </summary>
    public void ReseedCollection(string name, string scope)
    {
        // Replaces the scope's records and fires reset listeners, which then read the new
        // snapshot. Flush applies whatever those listeners queued.
        try
        {
            Engine.Script.__seedCollection(name, scope, _collectionSnapshot(name, scope));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[collection] reseeding '{name}' failed: {ex.Message}");
        }
        finally
        {
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// Remove one collection scope from the script-side mirror.
    /// </summary>
    public void DropCollection(string name, string scope)
    {
        // Unlike the other collection calls there is no catch, so a script error reaches the
        // caller, though Flush still runs. An unknown name or scope fires nothing.
        try
        {
            Engine.Script.__dropCollection(name, scope);
        }
        finally
        {
            Dispatcher.Flush();
        }
    }

    /// <summary>
    /// Seed every applied collection mirror scope into the script side.
    /// </summary>
    public void ReseedCollections()
    {
        // No try or Flush here. Seeding fires reset listeners, and any commands they queue wait
        // for the next flush.
        foreach ((string collection, string scope) in _collectionMirrors())
            Engine.Script.__seedCollection(collection, scope, _collectionSnapshot(collection, scope));
    }

    /// <summary>
    /// The findimg/hideimg image API: per-script image proxies that
    /// validate writes and batch them into 'imgset'/'imgdestroy'.
    /// </summary>
    private void InstallImageApi()
    {
        // findimg truncates the id and reuses or creates one state per current script key and id.
        // Writes are type-checked, kept in `applied` for reads and `pending` for the flush hook,
        // which sends one 'imgset' per dirty image. Writing to a destroyed image throws. A polygon
        // must be empty or 3 to 1024 finite x,y pairs and is stored as a frozen copy. Tint and
        // channels track each other: red 1.5, green 0.5, blue 0 reads back as tint '255,128,0'.
        // Destroy flushes the emitter before enqueuing 'imgdestroy'. hideimg on an unknown id does
        // nothing.
        Engine.Execute(
            """
            (function () {
                const registry = new Map();   // 'owner\0id' -> state
                const dirty = new Set();

                const PROPS = {
                    x: 'number', y: 'number', zoom: 'number', alpha: 'number',
                    red: 'number', green: 'number', blue: 'number',
                    width: 'number', height: 'number', layer: 'number',
                    fontsize: 'number',
                    visible: 'boolean', screen: 'boolean', textshadow: 'boolean',
                    image: 'string', imagerect: 'string', tint: 'string',
                    text: 'string', style: 'string', font: 'string',
                    shadowoffset: 'string', shadowcolor: 'string',
                    polygon: 'polygon',
                };
                const DEFAULTS = {
                    x: 0, y: 0, zoom: 1, alpha: 1, red: 1, green: 1, blue: 1,
                    width: -1, height: -1,
                    layer: 4, fontsize: 16, screen: false, textshadow: false,
                    visible: true, image: '', imagerect: '', tint: '255,255,255',
                    text: '', style: '', font: '',
                    shadowoffset: '1,1', shadowcolor: '0,0,0',
                    polygon: Object.freeze([]),
                };

                // red/green/blue (0-1 floats) and tint ('r,g,b' 0-255) are two
                // views of ONE color: writing either keeps the other readable
                // and consistent. Only the channels travel to the host, so a
                // mixed sequence of tint/channel writes in one flush window
                // applies in write order (a pending 'tint' could otherwise
                // outrank a later channel write).
                const CHANNELS = ['red', 'green', 'blue'];
                function parseTint(tint) {
                    const parts = tint.split(',');
                    const rgb = parts.map(p => Number(p.trim()));
                    if (parts.length !== 3 || rgb.some(v => !Number.isInteger(v) || v < 0 || v > 255))
                        throw new TypeError("tint must be 'r,g,b' (0-255), got '" + tint + "'");
                    return rgb.map(v => v / 255);
                }
                function tintOf(applied) {
                    return CHANNELS.map(c => Math.round(Math.min(1, Math.max(0, applied[c])) * 255)).join(',');
                }

                function currentOwner() {
                    // The registration key, matching what UnloadScript sweeps by
                    // (not __currentScript, which holds the display name).
                    const owner = globalThis.__currentScriptKey ?? globalThis.__currentWeapon;
                    if (typeof owner !== 'string')
                        throw new Error('findimg/hideimg need a script context');
                    return owner;
                }

                function makeImage(owner, id) {
                    const state = {
                        owner, id,
                        applied: Object.assign(Object.create(null), DEFAULTS),
                        pending: Object.create(null),
                        destroyed: false,
                        proxy: null,
                    };

                    state.proxy = new Proxy({}, {
                        get(_, prop) {
                            if (prop === 'id') return id;
                            if (prop === 'emitter')
                                return globalThis.__emitterFor ? globalThis.__emitterFor(owner, id) : undefined;
                            if (prop === 'show') return () => { state.proxy.visible = true; };
                            if (prop === 'hide') return () => { state.proxy.visible = false; };
                            if (prop === 'destroy') return () => destroyImage(state);
                            if (typeof prop !== 'string') return undefined;
                            return state.applied[prop];
                        },
                        set(_, prop, value) {
                            if (state.destroyed)
                                throw new Error('image ' + owner + ':' + id + ' was destroyed');
                            const type = PROPS[prop];
                            if (type === undefined)
                                return false;   // unknown prop: TypeError in module code
                            if (type === 'polygon') {
                                if (!Array.isArray(value))
                                    throw new TypeError('polygon must be an array of numbers (x,y pairs)');
                                if (value.length !== 0 && (value.length < 6 || value.length % 2 !== 0))
                                    throw new TypeError('polygon needs at least 3 x,y pairs (an even count of numbers), got ' + value.length);
                                if (value.length > 2048)
                                    throw new TypeError('polygon is limited to 1024 vertices');
                                for (let i = 0; i < value.length; i++)
                                    if (typeof value[i] !== 'number' || !Number.isFinite(value[i]))
                                        throw new TypeError('polygon[' + i + '] must be a finite number');
                                // Frozen defensive copy: later mutation of the
                                // caller's array never leaks into what was
                                // applied, and reads hand back this snapshot.
                                const copy = Object.freeze(value.slice());
                                state.applied.polygon = copy;
                                state.pending.polygon = copy;
                                dirty.add(state);
                                return true;
                            }
                            if (typeof value !== type)
                                throw new TypeError(String(prop) + ' must be a ' + type);
                            if (type === 'number' && !Number.isFinite(value))
                                throw new TypeError(String(prop) + ' must be finite');
                            if (prop === 'tint') {
                                const rgb = parseTint(value);
                                CHANNELS.forEach((c, i) => { state.applied[c] = rgb[i]; state.pending[c] = rgb[i]; });
                                state.applied.tint = value;
                                dirty.add(state);
                                return true;
                            }
                            state.applied[prop] = value;
                            state.pending[prop] = value;
                            if (CHANNELS.includes(prop))
                                state.applied.tint = tintOf(state.applied);
                            dirty.add(state);
                            return true;
                        },
                    });

                    registry.set(owner + '\0' + id, state);
                    return state;
                }

                function destroyImage(state) {
                    if (state.destroyed) return;
                    state.destroyed = true;
                    dirty.delete(state);
                    registry.delete(state.owner + '\0' + state.id);
                    if (globalThis.__destroyEmitterFor)
                        globalThis.__destroyEmitterFor(state.owner, state.id);
                    __enqueueCommand('imgdestroy', [state.owner, state.id]);
                }

                globalThis.findimg = function (id) {
                    id = Math.trunc(Number(id));
                    if (!Number.isFinite(id))
                        throw new TypeError('findimg needs a numeric id');
                    const owner = currentOwner();
                    const state = registry.get(owner + '\0' + id) ?? makeImage(owner, id);
                    return state.proxy;
                };

                globalThis.hideimg = function (id) {
                    id = Math.trunc(Number(id));
                    const state = registry.get(currentOwner() + '\0' + id);
                    if (state) destroyImage(state);
                };

                globalThis.__destroyImagesOwnedBy = function (owner) {
                    for (const state of [...registry.values()])
                        if (state.owner === owner) destroyImage(state);
                };

                __registerFlushHook(function () {
                    for (const state of dirty) {
                        if (Object.keys(state.pending).length > 0)
                            __enqueueCommand('imgset', [state.owner, state.id, state.pending]);
                        state.pending = Object.create(null);
                    }
                    dirty.clear();
                });
            })();
        """);
    }

    /// <summary>
    /// Raise onPMReceived(sender) in weapon and NPC scripts.
    /// </summary>
    public void TriggerPmNotification(object sender)
    {
        // The sender is serialized as a one-element JSON array, so a sender string "x1" becomes
        // ["x1"], matching the argument list the event receives.
        string argsJson = JsonSerializer.Serialize(new object[] { sender });
        // Weapon scripts use the empty group name and NPC scripts the "npc" group, the same groups
        // LoadGaniScript and LoadNpcScript pass to LoadModule.
        TriggerGroupAction("", "onPMReceived", argsJson);
        TriggerGroupAction("npc", "onPMReceived", argsJson);
    }

    /// <summary>
    /// Clamp a 0-255 JS number to the byte the lighting commands carry.
    /// </summary>
    internal static byte ToByte(JsonElement e)
        => (byte)Math.Clamp(e.GetDouble(), 0, 255);

    /// <summary>
    /// Returned by BeginClassCreatedScope. It holds nothing but the runtime, and disposing it
    /// clears __currentWeapon.
    /// </summary>
    private sealed class CurrentWeaponScope : IDisposable
    {
        private readonly WeaponRuntime _runtime;

        public CurrentWeaponScope(WeaponRuntime runtime)
        {
            _runtime = runtime;
        }

        public void Dispose()
        {
            // Sets the global to null rather than to any earlier value, the same as the finally
            // blocks of the script loaders.
            _runtime.Engine.Script.__currentWeapon = null!;
        }
    }

    /// <summary>
    /// Host view the JS emitter proxies read live counters through.
    /// </summary>
    public sealed class ParticleHostView
    {
        /// <summary>
        /// Wraps the manager so scripts can reach only the read-only counter lookup below.
        /// </summary>
        private readonly ParticleEmitterManager _particles;

        public ParticleHostView(ParticleEmitterManager particles)
        {
            _particles = particles;
        }

        /// <summary>
        /// Reached from JS for currentparticlecount and emittedparticles. The id is truncated to
        /// int as in the commands.
        /// </summary>
        [ScriptMember("read")]
        public double Read(string owner, double id, string path, string prop)
            => _particles.Read(owner, (int)id, path, prop);
    }

    /// <summary>
    /// Host view that sends collection queries and fetches for scripts;
    /// each returns the ticket the result settles.
    /// </summary>
    public sealed class CollectionQueryHostView
    {
        /// <summary>
        /// Keeps its own counters, so ticket numbers stay unique within queries and within fetches.
        /// The two series can overlap, but they settle through separate JS maps.
        /// </summary>
        private readonly WeaponRuntime _runtime;
        /// <summary>
        /// Starts at 1. Post-increment hands out 1, 2, 3 and so on, and in the default unchecked
        /// context it wraps after uint.MaxValue.
        /// </summary>
        private uint _nextRequestId = 1;
        private uint _nextFetchId = 1;

        public CollectionQueryHostView(WeaponRuntime runtime)
        {
            _runtime = runtime;
        }

        [ScriptMember("run")]
        public double Run(string name, string scope, string where, string paramsJson, double limit, double offset)
        {
            // The ticket goes into the packet and is also returned, so the later result packet's
            // RequestId finds the promise waiting under the same number.
            uint requestId = _nextRequestId++;
            _runtime._collectionQuerySend(new CollectionQueryPacket
            {
                RequestId = requestId,
                Collection = name,
                Scope = scope,
                Where = where,
                ParamsJson = paramsJson,
                Limit = (int)limit,
                Offset = (int)offset,
            });
            // Any uint converts to double exactly, so the ticket the script holds matches the
            // RequestId passed back to __collSettleQuery.
            return requestId;
        }

        [ScriptMember("fetch")]
        public double Fetch(string name, string keysJson)
        {
            uint requestId = _nextFetchId++;
            var packet = new CollectionFetchPacket { RequestId = requestId, Collection = name };
            // The JS side maps every key through String before sending, so each element is a
            // string. A JSON null element would become "".
            using (JsonDocument keys = JsonDocument.Parse(keysJson))
            {
                foreach (JsonElement key in keys.RootElement.EnumerateArray())
                    packet.Keys.Add(key.GetString() ?? "");
            }
            _runtime._collectionQuerySend(packet);
            return requestId;
        }
    }

    /// <summary>
    /// Read-only view of one player for GANI scripts, looked up live by id.
    /// </summary>
    public sealed class GaniPlayerView
    {
        /// <summary>
        /// Holds only the id and re-reads the player on each access, so a script keeps working
        /// after the player changes, moves or leaves.
        /// </summary>
        private readonly PlayerManager _players;
        private readonly uint _playerId;

        public GaniPlayerView(PlayerManager players, uint playerId)
        {
            _players = players;
            _playerId = playerId;
        }

        /// <summary>
        /// Looked up again on every property read. A missing player gives empty strings, 0
        /// coordinates and direction Down.
        /// </summary>
        private Player? Owner => _players.Find(_playerId);

        /// <summary>
        /// The id is returned even when the player is no longer found, unlike the other properties,
        /// which fall back to defaults.
        /// </summary>
        [ScriptMember("id")]    public double Id => _playerId;
        [ScriptMember("name")]  public string Name => Owner?.Name ?? "";
        [ScriptMember("nick")]  public string Nick => Owner?.Nick ?? "";
        [ScriptMember("x")]     public double X => Owner?.Position.X ?? 0;
        [ScriptMember("y")]     public double Y => Owner?.Position.Y ?? 0;
        /// <summary>
        /// Falls back to Down when the player is gone, then maps through the base host's DirName.
        /// </summary>
        [ScriptMember("dir")]
        public string Dir => DirName(Owner?.Direction ?? GShared.Players.Direction.Down);
        [ScriptMember("chat")]  public string Chat => Owner?.Chat ?? "";
        [ScriptMember("ani")]   public string Ani => Owner?.Ani ?? "";
    }

    /// <summary>
    /// The one host entry the NPC proxy reads through.
    /// </summary>
    public sealed class NpcHostView
    {
        private readonly NpcClientManager _npcs;

        public NpcHostView(NpcClientManager npcs) => _npcs = npcs;

        [ScriptMember("read")]
        public object? Read(double npcId, string prop)
            => _npcs.ReadProp((uint)npcId, prop);
    }

    /// <summary>
    /// Adapts the client's local player to the script host's ILocalPlayer.
    /// </summary>
    public sealed class LocalPlayerAdapter : ILocalPlayer
    {
        /// <summary>
        /// Reads PlayerManager.Local on every access, so it always reflects the current local
        /// player.
        /// </summary>
        private readonly PlayerManager    _players;
        private readonly Func<string>     _level;

        public LocalPlayerAdapter(PlayerManager players, Func<string>? level = null)
        {
            _players = players;
            // Without a level callback, Level reads as the empty string.
            _level   = level ?? (() => "");
        }

        public uint   PlayerId => _players.Local.PlayerId;
        public string Account  => _players.Local.Name;
        public string Nick     => _players.Local.Nick;
        public float  X        => _players.Local.Position.X;
        public float  Y        => _players.Local.Position.Y;
        public string Chat     => _players.Local.Chat;
        public GShared.Players.Direction Direction => _players.Local.Direction;
        public string Ani      => _players.Local.Ani;
        /// <summary>Current ani replacements as JSON.</summary>
        public string ReplacedAnisJson => _players.ReplacedAnisJson();
        public string Level    => _level();
        public string Head     => _players.Local.Head;
        public string Body     => _players.Local.Body;
        public GShared.Players.PlayerColors Colors => _players.Local.Colors;

        public void MoveTo(float x, float y)                 => _players.MoveLocalTo(x, y);
        public void SetDirection(GShared.Players.Direction direction)
        {
            _players.SetLocalDirection(direction);
        }
        /// <summary>
        /// Passes true as the second argument of SetLocalChat on every call.
        /// </summary>
        public void SetChat(string text)                     => _players.SetLocalChat(text, true);
        public void SetHead(string head)                     => _players.SetLocalHead(head);
        public void SetBody(string body)                     => _players.SetLocalBody(body);
        public void SetColors(GShared.Players.PlayerColors colors) => _players.SetLocalColors(colors);
    }

    /// <summary>
    /// Read-only snapshot of a player for weapon scripts, exposed as
    /// host-object properties.
    /// </summary>
    public sealed class PlayerSnapshot
    {
        /// <summary>
        /// Values are copied once in the constructor. The snapshot does not follow the player
        /// afterwards, unlike GaniPlayerView.
        /// </summary>
        [ScriptMember("id")]    public double Id    { get; }
        [ScriptMember("name")]  public string Name  { get; }
        [ScriptMember("nick")]  public string Nick  { get; }
        [ScriptMember("x")]     public double X     { get; }
        [ScriptMember("y")]     public double Y     { get; }
        [ScriptMember("dir")]   public string Dir   { get; }
        [ScriptMember("chat")]  public string Chat  { get; }

        /// <summary>
        /// Direction is mapped to the same name form that GaniPlayerView exposes through DirName.
        /// </summary>
        public PlayerSnapshot(Player player)
        {
            Id   = player.PlayerId;
            Name = player.Name;
            Nick = player.Nick;
            X    = player.Position.X;
            Y    = player.Position.Y;
            Dir  = DirName(player.Direction);
            Chat = player.Chat;
        }
    }
}

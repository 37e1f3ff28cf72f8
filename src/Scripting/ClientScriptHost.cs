/*
 * Connects a JavaScript engine to the client: it registers host commands, reached through the
 * dispatcher, that act on the local player, the GUI and the server link, and exposes input, screen
 * size and player data to scripts. Weapon bodies are loaded as modules under a content-hashed name
 * and run their onCreated with __currentWeapon set. Script writes to the player go into a
 * JavaScript buffer and turn into setlook, setcolors and setplayer commands when the dispatcher
 * flushes. Keyboard and mouse state come from snapshots the caller pushes each frame, and GUI
 * events are drained and sent to script handlers.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.ClearScript;
using Microsoft.ClearScript.JavaScript;
using Microsoft.Xna.Framework.Input;
using GClient.UI;
using GScripting;
using GShared.Networking.Packets;
using GShared.Players;

namespace GClient.Scripting;

/// <summary>
/// Base class for client-side script hosts. A client hosts every <c>normal</c> script plus
/// weapon bodies. Subclasses provide the transport to the server.
/// </summary>
public abstract class ClientScriptHost : ScriptHost
{
    /// <summary>
    /// Shared with the gui* command handlers, DispatchGuiEvents and the __guiHost view, so scripts
    /// and the host act on the same set of controls.
    /// </summary>
    protected readonly GuiManager Gui;
    /// <summary>
    /// Called on every use rather than cached, so handlers and PlayerView always see the current
    /// local player; when it returns null, player commands do nothing and PlayerView falls back to
    /// defaults.
    /// </summary>
    private readonly Func<ILocalPlayer?> _localPlayer;
    /// <summary>
    /// Keyboard and mouse snapshots read by keydown, mousedown and mousex/mousey; until SetInput or
    /// SetMouseInput is called they hold default, all-released states.
    /// </summary>
    private KeyboardState _keys;
    private MouseState _mouse;

    /// <summary>
    /// Prefix for this host's console lines; it is read only when a handler or load runs, not
    /// during registration.
    /// </summary>
    protected abstract string LogTag { get; }

    /// <summary>
    /// Called by the triggerServer command once the script type, name and params JSON have been
    /// checked and built.
    /// </summary>
    protected abstract void SendTriggerServer(TriggerServerPacket packet);

    /// <summary>
    /// The engine and dispatcher come from the base class, so the whole script API is registered
    /// here before any weapon can load.
    /// </summary>
    protected ClientScriptHost(GuiManager gui, Func<ILocalPlayer?> localPlayer, Func<string, bool> hasWeapon)
    {
        Gui = gui;
        _localPlayer = localPlayer;
        RegisterBaseApi(hasWeapon);
    }

    /// <summary>
    /// Replaces the snapshot that keydown reads; call it each frame before scripts run so they see
    /// current keys.
    /// </summary>
    public void SetInput(KeyboardState keys) => _keys = keys;

    /// <summary>
    /// Replaces the snapshot behind mousex, mousey and mousedown.
    /// </summary>
    public void SetMouseInput(MouseState mouse) => _mouse = mouse;

    /// <summary>Activates a loaded weapon and runs its <c>onCreated</c>.</summary>
    public virtual void LoadWeapon(string name, string js)
    {
        // Unloading first means reloading a name drops the old module and its GUI controls before
        // the new body runs.
        UnloadScript(name);
        // First 8 hex characters of the SHA-256 of the UTF-8 source, so the document name changes
        // whenever the body changes and stays the same for identical source, giving a URL such as
        // weapon:name@ followed by those 8 characters.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(js)))[..8];
        var url = $"weapon:{name}@{hash}";
        // Registers the source under that URL as a standard module so LoadModule can resolve it.
        Engine.DocumentSettings.AddSystemDocument(url, ModuleCategory.Standard, js);
        // Set while onCreated runs so code in it can tell which weapon is loading; the finally
        // clears it and flushes queued commands even if loading or onCreated throws.
        Engine.Script.__currentWeapon = name;
        try
        {
            // If this throws, the exception passes through the finally, so OnWeaponLoaded and the
            // running log line are skipped.
            LoadModule(name, url).TryInvoke("onCreated");
        }
        finally
        {
            Engine.Script.__currentWeapon = null;
            Dispatcher.Flush();
        }
        // Runs only after the module loaded and onCreated returned without throwing, and after the
        // flush.
        OnWeaponLoaded(name);
        Console.WriteLine($"[{LogTag}] '{name}' running.");
    }

    /// <summary>
    /// Empty hook for subclasses; it is called after the flush, so commands from onCreated have
    /// already been sent.
    /// </summary>
    protected virtual void OnWeaponLoaded(string name) { }

    /// <summary>
    /// Unloading a script also frees the GUI controls it owns (<c>__destroyGuiOwnedBy</c>),
    /// then flushes the commands queued by that cleanup.
    /// </summary>
    public override bool UnloadScript(string scriptName)
    {
        // The base unload runs first; Flush sits in finally so commands queued by
        // __destroyGuiOwnedBy go out even when cleanup fails.
        var result = base.UnloadScript(scriptName);
        try
        {
            // Runs even when the base unload reports failure, so controls tagged with this script
            // name are removed either way.
            Engine.Script.__destroyGuiOwnedBy(scriptName);
        }
        finally
        {
            Dispatcher.Flush();
        }
        // Reflects only the base unload; the GUI cleanup does not change it.
        return result;
    }

    /// <summary>
    /// Calls the weapon's onActionClientSide with the raw params JSON; a false result, which covers
    /// a weapon that is not loaded, is only logged.
    /// </summary>
    public void TriggerClientAction(string weaponName, string paramsJson)
    {
        if (!TriggerScriptAction(weaponName, "onActionClientSide", paramsJson))
            Console.WriteLine($"[{LogTag}] triggerClient: '{weaponName}' is not loaded.");
    }

    /// <summary>
    /// Delivers pending GUI control events to the listening scripts. A failing handler is
    /// logged and does not stop the others. Call once per frame.
    /// </summary>
    public void DispatchGuiEvents()
    {
        // Takes every pending event at once; returning on an empty list skips the dispatcher flush
        // on quiet frames.
        var events = Gui.DrainEvents();
        if (events.Count == 0) return;
        try
        {
            foreach (var e in events)
            {
                try
                {
                    // Each event goes to the JavaScript dispatcher as control name, event name and
                    // argument; the inner catch keeps one bad handler from stopping the loop.
                    Engine.Script.__dispatchGuiEvent(e.Control, e.Event, e.Arg);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[gui] '{e.Control}' {e.Event} handler failed: {ex.Message}");
                }
            }
        }
        finally
        {
            // One flush after all events sends the commands queued by every handler in this frame
            // together.
            Dispatcher.Flush();
        }
    }

    /// <summary>Registers the host:* functions reachable everywhere, using <paramref name="hasWeapon"/> for client:hasWeapon.</summary>
    private void RegisterBaseApi(Func<string, bool> hasWeapon)
    {
        // Prints the first argument's JsonElement text, or an empty line when no argument is
        // given.
        Dispatcher.Register("echo", args =>
            Console.WriteLine(args.Length > 0 ? args[0].ToString() : ""));

        // The first two arguments must be strings, the script type and name; anything else drops
        // the call with a log line and no packet.
        Dispatcher.Register("triggerServer", args =>
        {
            if (args.Length < 2 || args[0].ValueKind != JsonValueKind.String ||
                args[1].ValueKind != JsonValueKind.String)
            {
                Console.WriteLine($"[{LogTag}] triggerServer needs (scriptType, scriptName, ...params); dropped.");
                return;
            }

            // Copies the remaining arguments verbatim as raw JSON into an array, so ("weapon",
            // "Bow", 1, "a") gives ParamsJson [1,"a"] and two arguments alone give [].
            var extra = new StringBuilder("[");
            for (var i = 2; i < args.Length; i++)
            {
                if (i > 2)
                    extra.Append(',');
                extra.Append(args[i].GetRawText());
            }

            extra.Append(']');
            SendTriggerServer(new TriggerServerPacket
            {
                ScriptType = args[0].GetString()!,
                Name = args[1].GetString()!,
                ParamsJson = extra.ToString()
            });
        });

        // Matches the four-slot array the player proxy flushes; a null slot keeps the current
        // value, and fewer than four arguments or no local player drop the command.
        Dispatcher.Register("setplayer", args =>
        {
            var local = _localPlayer();
            if (args.Length < 4 || local == null)
                return;
            // A non-number keeps the current coordinate, so [null, 12.5, null, null] moves to
            // (current X, 12.5) and leaves direction and chat unchanged.
            var x = args[0].ValueKind == JsonValueKind.Number ? (float)args[0].GetDouble() : local.X;
            var y = args[1].ValueKind == JsonValueKind.Number ? (float)args[1].GetDouble() : local.Y;
            local.MoveTo(x, y);
            // An unknown direction name is ignored rather than reset, because TryParseDirection
            // returns false.
            if (args[2].ValueKind == JsonValueKind.String && TryParseDirection(args[2].GetString(), out var dir))
                local.SetDirection(dir);
            if (args[3].ValueKind == JsonValueKind.String)
                local.SetChat(args[3].GetString()!);
        });

        // A null head or body, as the proxy sends for an unwritten part, leaves that part
        // unchanged.
        Dispatcher.Register("setlook", args =>
        {
            var local = _localPlayer();
            if (args.Length < 2 || local == null) return;
            if (args[0].ValueKind == JsonValueKind.String)
                local.SetHead(args[0].GetString()!);
            if (args[1].ValueKind == JsonValueKind.String)
                local.SetBody(args[1].GetString()!);
        });

        // Starts from the current colors and replaces only slots whose argument is a parseable
        // color string, so the proxy's null slots keep their colors; for example [null, "255,0,0",
        // null, null, null] changes only slot 1.
        Dispatcher.Register("setcolors", args =>
        {
            var local = _localPlayer();
            if (local == null) return;
            // Slots applied in order; invalid values are skipped.
            var colors = local.Colors;
            for (var i = 0; i < PlayerColors.SlotCount && i < args.Length; i++)
            {
                if (args[i].ValueKind == JsonValueKind.String &&
                    PlayerColors.TryParseColor(args[i].GetString(), out var rgb))
                    colors = colors.With(i, rgb);
            }

            // The merged set is applied in one call, even if no slot changed.
            local.SetColors(colors);
        });

        // --- gui.*: controls created, updated and destroyed by scripts ----------
        Dispatcher.Register("guicreate", args =>
        {
            if (args.Length >= 2 && args[0].ValueKind == JsonValueKind.String &&
                args[1].ValueKind == JsonValueKind.String)
                Gui.Create(args[0].GetString()!, args[1].GetString()!);
        });
        // The second argument must be a JSON object, which is passed on whole as the property set.
        Dispatcher.Register("guiset", args =>
        {
            if (args.Length >= 2 && args[0].ValueKind == JsonValueKind.String &&
                args[1].ValueKind == JsonValueKind.Object)
                Gui.Set(args[0].GetString()!, args[1]);
        });
        // Needs only the control name; non-string or missing names are ignored.
        Dispatcher.Register("guidestroy", args =>
        {
            if (args.Length >= 1 && args[0].ValueKind == JsonValueKind.String)
                Gui.Destroy(args[0].GetString()!);
        });

        // Exposed as a plain function returning whether the named key is down in the last keyboard
        // snapshot.
        Engine.AddHostObject("keydown", (Func<string, bool>)KeyDown);
        // Mouse state for scripts; mouseonui reports whether the cursor is over a GUI element.
        Engine.AddHostObject("mousex", (Func<double>)(() => _mouse.X));
        Engine.AddHostObject("mousey", (Func<double>)(() => _mouse.Y));
        Engine.AddHostObject("mousedown", (Func<string, bool>)MouseDown);
        // Asks the Gum cursor whether it is over any visual, independent of the mouse snapshot.
        Engine.AddHostObject("mouseonui", (Func<bool>)(() => Gum.GumService.Default.Cursor.VisualOver != null));
        // Viewport size in pixels.
        Engine.AddHostObject("__screenw", (Func<double>)(() => Game1.Instance.GraphicsDevice.Viewport.Width));
        Engine.AddHostObject("__screenh", (Func<double>)(() => Game1.Instance.GraphicsDevice.Viewport.Height));
        // Getters rather than values, so ScreenWidth and ScreenHeight call the host functions on
        // each read and never go stale.
        Engine.Execute(@"
            Object.defineProperty(globalThis, 'ScreenWidth', { get: () => __screenw() });
            Object.defineProperty(globalThis, 'ScreenHeight', { get: () => __screenh() });
        ");

        // Must exist before InstallPlayerProxy, which captures it into its closure and then
        // deletes the global name.
        Engine.AddHostObject("__playerHost", new PlayerView(_localPlayer));
        // Backs player.hasWeapon in the proxy.
        Engine.AddHostObject("__hasweapon", hasWeapon);
        // findweapon() returns a handle to a loaded script whose trigger() runs with
        // __currentWeapon cleared for the duration of the call.
        Engine.Execute(@"
            globalThis.findweapon = function (name) {
                const key = String(name ?? '');
                if (!key || !__scriptTrigger.has(key)) return null;
                return {
                    name: key,
                    trigger(event, ...params) {
                        const prevWeapon = globalThis.__currentWeapon;
                        globalThis.__currentWeapon = null;
                        try { return __scriptTrigger.trigger(key, String(event ?? ''), params); }
                        finally { globalThis.__currentWeapon = prevWeapon; }
                    },
                };
            };
            globalThis.findWeapon = globalThis.findweapon;
        ");
        // Registered before the GUI bindings are installed.
        Engine.AddHostObject("__guiHost", new GuiManager.GuiHostView(Gui));
        // Must follow the __playerHost and __hasweapon registrations, since the proxy script reads
        // both.
        InstallPlayerProxy();
        GuiScriptBindings.Install(Engine);
    }

    /// <summary>
    /// Replaces the static <c>player</c> data proxy with one backed by the local player view:
    /// writes to id, name, nick and account are rejected (TypeError under strict mode, ignored
    /// in callbacks); x/y/dir/chat, head/body and colors are buffered and sent as ordered
    /// commands when the script window is flushed.
    /// </summary>
    private void InstallPlayerProxy()
    {
        // Reads return the buffered write first, so a script sees its own change before the flush.
        // x and y must be finite numbers, dir one of the four names, chat, head and body strings,
        // or a TypeError is thrown. Color writes must be three comma-separated numbers of up to
        // 255 each, which are normalized: "255, 0,0" becomes "255,0,0", while "300,0,0" or index 5
        // is ignored. The flush hook queues setlook, then setcolors, then setplayer, with null for
        // unset slots, so player.x = 10 followed by player.dir = 'left' queues setplayer [10,
        // null, 'left', null].
        Engine.Execute(@"
            (function () {
                const host = globalThis.__playerHost;
                delete globalThis.__playerHost;

                const pending = { x: undefined, y: undefined, dir: undefined, chat: undefined,
                                  head: undefined, body: undefined };
                let dirty = false;

                // player.colors: the five body colors (0 skin, 1 coat,
                // 2 sleeves, 3 shoes, 4 belt) as 'r,g,b'. Index writes buffer
                // into one setcolors command per flush window.
                const COLOR_COUNT = 5;
                const COLOR_RE = /^\s*\d{1,3}\s*,\s*\d{1,3}\s*,\s*\d{1,3}\s*$/;
                let pendingColors = null;
                const colorIndex = name => {
                    if (typeof name !== 'string' || !/^\d+$/.test(name)) return -1;
                    const i = Number(name);
                    return i < COLOR_COUNT ? i : -1;
                };
                const readColor = i => pendingColors?.[i] ?? host.getColor(i);
                const colorSnapshot = () => Array.from({ length: COLOR_COUNT }, (_, i) => readColor(i));
                function writeColor(i, value) {
                    if (i < 0 || value == null) return;
                    const text = String(value);
                    // Invalid values are ignored, like on the server.
                    if (!COLOR_RE.test(text) || text.split(',').some(n => Number(n) > 255)) return;
                    pendingColors ??= new Array(COLOR_COUNT).fill(null);
                    pendingColors[i] = text.split(',').map(Number).join(',');
                    dirty = true;
                }
                const colors = new Proxy([], {
                    get(_, name) {
                        const i = colorIndex(name);
                        if (i >= 0) return readColor(i);
                        if (name === 'length') return COLOR_COUNT;
                        const arr = colorSnapshot();
                        const v = arr[name];
                        return typeof v === 'function' ? v.bind(arr) : v;
                    },
                    set(_, name, value) {
                        writeColor(colorIndex(name), value);
                        return true;
                    },
                    has(_, name) { return colorIndex(name) >= 0 || name === 'length'; },
                    ownKeys() { return ['0', '1', '2', '3', '4', 'length']; },
                    getOwnPropertyDescriptor(_, name) {
                        if (name === 'length')
                            return { value: COLOR_COUNT, writable: true, enumerable: false, configurable: false };
                        const i = colorIndex(name);
                        if (i < 0) return undefined;
                        return { value: readColor(i), writable: true, enumerable: true, configurable: true };
                    },
                });

                globalThis.player = new Proxy({}, {
                    get(_, prop) {
                        if (prop === 'hasWeapon')
                            return name => __hasweapon(String(name ?? ''));
                        if (prop === 'colors') return colors;
                        if (prop === 'replacedAnis') return JSON.parse(host.replacedAnisJson);
                        if (pending[prop] !== undefined) return pending[prop];
                        return host[prop];
                    },
                    set(_, prop, value) {
                        if (prop === 'x' || prop === 'y') {
                            if (typeof value !== 'number' || !Number.isFinite(value))
                                throw new TypeError('player.' + prop + ' must be a finite number');
                            pending[prop] = value;
                            dirty = true;
                            return true;
                        }
                        if (prop === 'dir') {
                            if (value !== 'up' && value !== 'down' && value !== 'left' && value !== 'right')
                                throw new TypeError(""player.dir must be 'up', 'down', 'left' or 'right'"");
                            pending.dir = value;
                            dirty = true;
                            return true;
                        }
                        if (prop === 'chat') {
                            if (typeof value !== 'string')
                                throw new TypeError('player.chat must be a string');
                            pending.chat = value;
                            dirty = true;
                            return true;
                        }
                        if (prop === 'head' || prop === 'body') {
                            if (typeof value !== 'string')
                                throw new TypeError('player.' + prop + ' must be a string');
                            pending[prop] = value;
                            dirty = true;
                            return true;
                        }
                        if (prop === 'colors') {
                            // player.colors = [...] sets each slot given.
                            if (value != null && typeof value === 'object')
                                for (let i = 0; i < COLOR_COUNT && i < value.length; i++)
                                    writeColor(i, value[i]);
                            return true;
                        }
                        return false;   // id, name, anything else: read-only (TypeError in module code)
                    },
                });

                __registerFlushHook(function () {
                    if (!dirty) return;
                    dirty = false;
                    if (pending.head !== undefined || pending.body !== undefined) {
                        __enqueueCommand('setlook', [
                            pending.head === undefined ? null : pending.head,
                            pending.body === undefined ? null : pending.body,
                        ]);
                        pending.head = pending.body = undefined;
                    }
                    if (pendingColors) {
                        __enqueueCommand('setcolors', pendingColors);
                        pendingColors = null;
                    }
                    if (pending.x === undefined && pending.y === undefined
                        && pending.dir === undefined && pending.chat === undefined)
                        return;
                    __enqueueCommand('setplayer', [
                        pending.x === undefined ? null : pending.x,
                        pending.y === undefined ? null : pending.y,
                        pending.dir === undefined ? null : pending.dir,
                        pending.chat === undefined ? null : pending.chat,
                    ]);
                    pending.x = pending.y = pending.dir = pending.chat = undefined;
                    dirty = false;
                });
            })();
        ");
    }

    /// <summary>
    /// Returns false for empty names, unknown names and parsed values that are not defined Keys
    /// members.
    /// </summary>
    private bool KeyDown(string key)
    {
        if (string.IsNullOrEmpty(key))
            return false;
        Keys keys;
        // A single digit maps to the top-row key, so "7" gives Keys.D7 rather than being parsed as
        // the numeric enum value 7.
        if (key.Length == 1 && char.IsAsciiDigit(key[0]))
            keys = Keys.D0 + (key[0] - '0');
        else if (!Enum.TryParse(key, ignoreCase: true, out keys) || !Enum.IsDefined(keys))
            return false;
        // Checked against the last snapshot from SetInput.
        return _keys.IsKeyDown(keys);
    }

    /// <summary>
    /// Only the exact lowercase names match, unlike KeyDown; "Left" or any other string returns
    /// false.
    /// </summary>
    private bool MouseDown(string button) => button switch
    {
        "left" => _mouse.LeftButton == ButtonState.Pressed,
        "right" => _mouse.RightButton == ButtonState.Pressed,
        "middle" => _mouse.MiddleButton == ButtonState.Pressed,
        _ => false,
    };

    /// <summary>Direction name for scripts: up, down, left or right.</summary>
    internal static string DirName(Direction dir) => dir switch
    {
        Direction.Up => "up",
        Direction.Left => "left",
        Direction.Right => "right",
        _ => "down",
    };

    /// <summary>
    /// Case-insensitive, so "UP" parses; null or an unknown name sets Down and returns false, and
    /// callers then ignore the result.
    /// </summary>
    internal static bool TryParseDirection(string? name, out Direction dir)
    {
        // The null-conditional makes a null name fall through to the default case.
        switch (name?.ToLowerInvariant())
        {
            case "up": dir = Direction.Up; return true;
            case "down": dir = Direction.Down; return true;
            case "left": dir = Direction.Left; return true;
            case "right": dir = Direction.Right; return true;
            default: dir = Direction.Down; return false;
        }
    }

    /// <summary>Read-only scripting view of the local character.</summary>
    public sealed class PlayerView(Func<ILocalPlayer?> local)
    {
        /// <summary>
        /// Each property calls the player function when read, so scripts see live values; with no
        /// local player, numbers read 0 and strings read empty.
        /// </summary>
        [ScriptMember("id")] public double Id => local()?.PlayerId ?? 0;
        /// <summary>
        /// Returns the account, so name and account always read the same.
        /// </summary>
        [ScriptMember("name")] public string Name => local()?.Account ?? "";
        [ScriptMember("account")] public string Account => local()?.Account ?? "";
        [ScriptMember("nick")] public string Nick => local()?.Nick ?? "";
        [ScriptMember("x")] public double X => local()?.X ?? 0;
        [ScriptMember("y")] public double Y => local()?.Y ?? 0;
        [ScriptMember("chat")] public string Chat => local()?.Chat ?? "";
        /// <summary>
        /// Falls back to Down, so dir reads "down" when there is no local player.
        /// </summary>
        [ScriptMember("dir")] public string Dir => DirName(local()?.Direction ?? Direction.Down);
        [ScriptMember("ani")] public string Ani => local()?.Ani ?? "";
        /// <summary>
        /// Defaults to "{}" so the proxy's JSON.parse of replacedAnis gives an empty object instead
        /// of failing.
        /// </summary>
        [ScriptMember("replacedAnisJson")] public string ReplacedAnisJson => local()?.ReplacedAnisJson ?? "{}";
        [ScriptMember("level")] public string Level => local()?.Level ?? "";
        /// <summary>
        /// Read by the proxy only when no head write is waiting to be flushed.
        /// </summary>
        [ScriptMember("head")] public string Head => local()?.Head ?? "";
        [ScriptMember("body")] public string Body => local()?.Body ?? "";

        // player.colors: the five body colors (0 skin, 1 coat, 2 sleeves, 3 shoes, 4 belt)
        // for sprite recoloring; the proxy in ClientScriptHost wraps them in an
        // array-like view with set-validation.
        [ScriptMember("getColor")]
        public string GetColor(int slot) => (local()?.Colors ?? PlayerColors.Default).Format(slot);
    }
}

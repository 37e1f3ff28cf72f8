/*
 * Installs into a V8 engine a JavaScript layer that lets scripts build GUI controls as global
 * proxy objects. The layer checks each property write and buffers it per control until a
 * registered flush hook turns the buffers into guicreate, guiset and guidestroy commands. The C#
 * side only runs the script text, splicing in the default player colors as a JSON array. Inside
 * the script, the constructors, the proxies and the flush hook share a name-keyed registry, a
 * creation list and a dirty set. The hook enqueues every pending creation before any property
 * batch. Host events come back through __dispatchGuiEvent, which runs handlers under the control's
 * owner.
 */
using System;
using System.Text.Json;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;

namespace GClient.Scripting;

/// <summary>
/// Script-GUI facade: a faithful subset of Graal Online's gui*
/// controls, backed by MonoGameGum.
///
/// <para><b>Model.</b> Controls are global JS objects of concrete classes
/// (<c>GuiWindowCtrl</c>, <c>GuiButtonCtrl</c>, <c>GuiTextCtrl</c>,
/// <c>GuiTextEditCtrl</c>) with Graal-style global-name addressing:
/// <c>Login_Window.hide()</c> works without <c>findobj</c>. Assigning a
/// property writes the control directly (Graal uses
/// <c>ctrl.position = "x,y"</c>, scripts use <c>image.x = mouse.x</c>);
/// reads return the last-set value, falling back to the live Gum value once
/// the control exists host-side.</para>
///
/// <para><b>Batching.</b> Writes buffer per control and ride the common
/// command buffer through the registered flush hook: a control flushes as
/// one <c>guicreate(name, kind)</c> followed by all its pending props in a
/// single <c>guiset(name, props)</c>, with every create ordered before every
/// set. Event handlers are the exception: they live in the JS registry and
/// fire live when the host delivers Gum's queued events.</para>
///
/// <para>Ownership: controls belong to the script running when they were
/// created (the current weapon or script key) and are destroyed together
/// through <c>__destroyGuiOwnedBy</c>.</para>
/// </summary>
internal static class GuiScriptBindings
{
    /// <summary>
    /// The engine must already expose __guiHost and __registerFlushHook as globals, because the
    /// prelude uses both while it runs. It captures __guiHost into its closure and deletes the
    /// global, so a later Install on the same engine would capture undefined. __enqueueCommand,
    /// __screenw and __screenh are looked up only later: when flushing, when destroying a flushed
    /// control, or when reading GameControl's size.
    /// </summary>
    public static void Install(V8ScriptEngine engine)
    {
        // Executing the immediately invoked function keeps the registry, the created list, the
        // dirty set and every helper private to its closure. Only the Gui*Ctrl constructors,
        // GameControl, findGuiControl/findobj, measuretext, __dispatchGuiEvent and
        // __destroyGuiOwnedBy become reachable globals.
        engine.Execute(Prelude);
    }

    /// <summary>
    /// The result is concatenated straight into the prelude source, so DEFAULT_COLORS is an
    /// ordinary JS array literal there. actorValue and currentColors copy it with slice() and
    /// overwrite indexes 0 to 4. Because Prelude is a static readonly field, this serialization
    /// runs once, when the type initializes, not on each Install.
    /// </summary>
    private static string DefaultColorsJs() =>
        JsonSerializer.Serialize(GShared.Players.PlayerColors.Default.ToStrings());

    /// <summary>
    /// Reads prefer the buffered pending value and fall back to a live host.get only after
    /// guicreate was enqueued, so a write is readable in the same tick. Writes are type-checked
    /// against PROPS. position, extent, clientextent and a stretch control's virtualextent are
    /// split by parsePair, so ctrl.position = ' 10, -4.5 ' buffers x 10 and y -4.5. An actor write
    /// after a clear (pending null) restarts from {reset: true}, and pic.actor = {dir: 1} buffers
    /// {reset: true, dir: 'left'}. Re-creating a name destroys the older control first. A control
    /// destroyed before flushing is never created, because the hook skips it.
    /// </summary>
    private static readonly string Prelude = @"
        (function () {
            const host = globalThis.__guiHost;
            delete globalThis.__guiHost;

            const registry = new Map();   // name -> state
            const created = [];           // states awaiting guicreate, in ctor order
            const dirty = new Set();      // states with buffered property writes

            const EVENTS = new Set(['onAction', 'onTextChanged', 'onClick']);
            // on()-style events, synthesized host-side from Gum's cursor each
            // frame (GuiManager.PollPointerEvents). Args arrive as JSON:
            // button events {button,x,y}, moves {x,y}, wheel {delta,x,y} —
            // x/y relative to the control's top-left.
            const MOUSE_EVENTS = new Set([
                'click', 'doubleclick', 'mousedown', 'mouseup',
                'mousemove', 'mouseenter', 'mouseleave', 'mousewheel',
            ]);
            // Keyboard events fire on the focused control (and bubble to its
            // script-control ancestors). Args arrive as JSON: {key, shift,
            // control} — key uses the same names as the keydown() global.
            const KEY_EVENTS = new Set(['keydown', 'keyup']);
            const PROPS = {
                x: 'number', y: 'number', width: 'number', height: 'number',
                alpha: 'number', fontsize: 'number', scale: 'number',
                bordersize: 'number', borderradius: 'number', skinborder: 'number',
                visible: 'boolean', canmove: 'boolean', canresize: 'boolean',
                password: 'boolean',
                text: 'string', placeholder: 'string', profile: 'string',
                image: 'string', imagerect: 'string', tint: 'string',
                color: 'string', bordercolor: 'string',
                font: 'string', style: 'string',
                skin: 'string', skinrect: 'string',
                skinrecthover: 'string', skinrectpressed: 'string',
                virtualwidth: 'number', virtualheight: 'number', stretchmode: 'string',
            };
            const STRETCH_MODES = new Set(['stretch', 'fit', 'fill']);

            // GuiImageCtrl.actor fields: the control draws this gani instead
            // of its image once any is set. dir takes a name or Graal's 0-3.
            const ACTOR_PROPS = {
                ani: 'string', head: 'string', body: 'string',
                colors: 'colors', dir: 'dir', x: 'number', y: 'number',
            };
            const DIR_NAMES = ['up', 'left', 'down', 'right'];
            // Same defaults and slot order as player.colors (skin, coat,
            // sleeves, shoes, belt).
            const DEFAULT_COLORS = " + DefaultColorsJs() + @";
            const COLOR_RE = /^\s*\d{1,3}\s*,\s*\d{1,3}\s*,\s*\d{1,3}\s*$/;

            function isColor(value) {
                return typeof value === 'string' && COLOR_RE.test(value)
                    && value.split(',').every(n => Number(n) <= 255);
            }

            function actorValue(prop, value) {
                const type = ACTOR_PROPS[prop];
                if (type === 'colors') {
                    if (!Array.isArray(value) && !(value && typeof value.length === 'number'))
                        throw new TypeError(""actor.colors must be an array of 'r,g,b' strings"");
                    const result = DEFAULT_COLORS.slice();
                    for (let i = 0; i < 5 && i < value.length; i++) {
                        if (value[i] == null) continue;
                        if (!isColor(value[i]))
                            throw new TypeError(""actor.colors["" + i + ""] must be an 'r,g,b' string"");
                        result[i] = value[i];
                    }
                    return result;
                }
                if (type === 'dir') {
                    if (typeof value === 'number' && DIR_NAMES[value] !== undefined) return DIR_NAMES[value];
                    if (DIR_NAMES.includes(value)) return value;
                    throw new TypeError(""actor.dir must be 'up', 'left', 'down', 'right' or 0-3"");
                }
                if (typeof value !== type)
                    throw new TypeError('actor.' + prop + ' must be a ' + type);
                return value;
            }

            // The ctrl.actor sub-object. Writes merge into one pending
            // 'actor' object so they ride the control's guiset batch; a
            // write after a same-tick clear (pending null) starts over from
            // the defaults via reset.
            function makeActorProxy(state) {
                // actor.colors reads as an array whose index writes update
                // the actor (pic.actor.colors[1] = '255,0,0').
                function colorsArray(current) {
                    return new Proxy(current, {
                        set(target, index, value) {
                            if (typeof index !== 'string' || !/^[0-4]$/.test(index))
                                return false;
                            if (!isColor(value))
                                throw new TypeError(""actor.colors["" + index + ""] must be an 'r,g,b' string"");
                            target[index] = value;
                            actor.colors = target.slice();
                            return true;
                        },
                    });
                }
                function currentColors() {
                    const pending = state.pending.actor;
                    if (pending && pending.colors) return pending.colors.slice();
                    if (pending !== null && !pending?.reset && state.flushed && !state.destroyed) {
                        const value = host.get(state.name, 'actor.colors');
                        if (value !== null) return String(value).split(';');
                    }
                    return DEFAULT_COLORS.slice();
                }
                const actor = new Proxy({}, {
                    get(_, prop) {
                        if (typeof prop !== 'string' || !(prop in ACTOR_PROPS)) return undefined;
                        if (prop === 'colors') return colorsArray(currentColors());
                        const pending = state.pending.actor;
                        if (pending === null) return undefined;
                        if (pending && prop in pending) return pending[prop];
                        if (!pending?.reset && state.flushed && !state.destroyed) {
                            const value = host.get(state.name, 'actor.' + prop);
                            if (value !== null) return value;
                        }
                        // Not created yet (or not flushed, or reset by a
                        // whole new actor): the defaults a write would start from.
                        if (prop === 'ani') return 'idle';
                        if (prop === 'dir') return 'down';
                        if (prop === 'x' || prop === 'y') return 0;
                        return '';
                    },
                    set(_, prop, value) {
                        if (typeof prop !== 'string' || !(prop in ACTOR_PROPS))
                            return false;   // unknown prop: TypeError in module code
                        const v = actorValue(prop, value);
                        const prev = state.pending.actor;
                        const base = prev === null ? { reset: true } : (prev ?? {});
                        setPending(state, 'actor', { ...base, [prop]: v });
                        return true;
                    },
                });
                return actor;
            }

            function parsePair(prop, value) {
                const m = /^\s*(-?\d+(?:\.\d+)?)\s*,\s*(-?\d+(?:\.\d+)?)\s*$/.exec(String(value));
                if (!m) throw new TypeError(prop + "" must be an 'a,b' string"");
                return [Number(m[1]), Number(m[2])];
            }

            function setPending(state, prop, value) {
                if (state.destroyed)
                    throw new Error(""gui control '"" + state.name + ""' was destroyed"");
                state.pending[prop] = value;
                dirty.add(state);
            }

            function destroyCtrl(state) {
                if (state.destroyed) return;
                state.destroyed = true;
                dirty.delete(state);
                if (registry.get(state.name) === state) registry.delete(state.name);
                if (globalThis[state.name] === state.proxy) delete globalThis[state.name];
                if (state.flushed) __enqueueCommand('guidestroy', [state.name]);
                // Not flushed yet: the pending creation is simply skipped by the hook.
            }

            function makeCtrl(name, kind) {
                if (typeof name !== 'string' || name.length === 0)
                    throw new TypeError('control name must be a non-empty string');
                if (name === 'GameControl')
                    throw new TypeError(""'GameControl' is a reserved name"");

                // Graal semantics: re-creating a name replaces the old control.
                const prev = registry.get(name);
                if (prev) destroyCtrl(prev);

                const state = {
                    name, kind,
                    pending: Object.create(null),   // buffered writes (read-your-writes)
                    handlers: Object.create(null),
                    listeners: Object.create(null), // event -> [fn, ...] (on/off)
                    listened: new Set(),            // events announced to the host
                    proxy: null,
                    destroyed: false,
                    flushed: false,                 // guicreate delivered to the host?
                    // __currentWeapon only exists around module loads; event
                    // handlers (onUpdate etc.) run under the script invoker,
                    // which sets __currentScriptKey instead. For weapons,
                    // ganis and NPCs the two hold the same registration key,
                    // so either one is the owner for unload sweeps and for
                    // restoring context in __dispatchGuiEvent.
                    owner: globalThis.__currentWeapon ?? globalThis.__currentScriptKey ?? null,
                };
                registry.set(name, state);
                created.push(state);

                const proxy = new Proxy({}, {
                    get(_, prop) {
                        if (prop === 'name') return name;
                        if (prop === 'show') return () => setPending(state, 'visible', true);
                        if (prop === 'hide') return () => setPending(state, 'visible', false);
                        // Rides the guiset batch as a flag; the host applies
                        // it after every other write so it always follows a
                        // same-tick parent change.
                        if (prop === 'bringtofront') return () => setPending(state, 'bringtofront', true);
                        if (prop === 'destroy') return () => destroyCtrl(state);
                        if (prop === 'on') return (event, fn) => {
                            if (!MOUSE_EVENTS.has(event) && !KEY_EVENTS.has(event))
                                throw new TypeError(""unknown gui event '"" + String(event) + ""'"");
                            if (typeof fn !== 'function')
                                throw new TypeError('listener must be a function');
                            (state.listeners[event] ??= []).push(fn);
                            if (!state.listened.has(event)) {
                                state.listened.add(event);
                                // The host only synthesizes events a control
                                // asked for; piggybacks on the guiset batch so
                                // it always lands after the guicreate.
                                setPending(state, 'listen', [...state.listened]);
                            }
                            return state.proxy;
                        };
                        if (prop === 'off') return (event, fn) => {
                            const arr = state.listeners[event];
                            if (arr) state.listeners[event] = fn ? arr.filter(f => f !== fn) : [];
                        };
                        if (prop === 'addControl') return (child) => {
                            const childState = child ? registry.get(child.name) : undefined;
                            if (!childState) throw new TypeError('addControl expects a Gui*Ctrl');
                            setPending(childState, 'parent', name);
                        };
                        if (EVENTS.has(prop)) return state.handlers[prop];
                        if (prop === 'actor' && kind === 'image')
                            return state.actorProxy ??= makeActorProxy(state);
                        if (typeof prop !== 'string') return undefined;
                        if (prop in state.pending) return state.pending[prop];
                        if (state.flushed && !state.destroyed) {
                            const value = host.get(name, prop);   // live read from Gum
                            return value === null ? undefined : value;
                        }
                        return undefined;
                    },
                    set(_, prop, value) {
                        if (state.destroyed)
                            throw new Error(""gui control '"" + name + ""' was destroyed"");
                        if (EVENTS.has(prop)) {
                            if (value != null && typeof value !== 'function')
                                throw new TypeError(String(prop) + ' must be a function');
                            state.handlers[prop] = value;
                            return true;
                        }
                        if (prop === 'position') {
                            const [x, y] = parsePair(prop, value);
                            setPending(state, 'x', x);
                            setPending(state, 'y', y);
                            return true;
                        }
                        if (prop === 'actor' && kind === 'image') {
                            // null: back to the plain image. An object sets
                            // the whole actor; unspecified fields default.
                            if (value === null || value === undefined) {
                                setPending(state, 'actor', null);
                                return true;
                            }
                            if (typeof value !== 'object')
                                throw new TypeError('actor must be an object or null');
                            const next = { reset: true };
                            for (const [k, v] of Object.entries(value)) {
                                if (!(k in ACTOR_PROPS))
                                    throw new TypeError(""unknown actor property '"" + k + ""'"");
                                next[k] = actorValue(k, v);
                            }
                            setPending(state, 'actor', next);
                            return true;
                        }
                        if (prop === 'virtualextent' && kind === 'stretch') {
                            const [w, h] = parsePair(prop, value);
                            setPending(state, 'virtualwidth', w);
                            setPending(state, 'virtualheight', h);
                            return true;
                        }
                        if (prop === 'stretchmode' && !STRETCH_MODES.has(value))
                            throw new TypeError(""stretchmode must be 'stretch', 'fit' or 'fill'"");
                        if (prop === 'extent' || prop === 'clientextent') {
                            const [w, h] = parsePair(prop, value);
                            setPending(state, 'width', w);
                            setPending(state, 'height', h);
                            return true;
                        }
                        const type = PROPS[prop];
                        if (type === undefined)
                            return false;   // unknown prop: TypeError in module code
                        if (typeof value !== type)
                            throw new TypeError(String(prop) + ' must be a ' + type);
                        setPending(state, prop, value);
                        return true;
                    },
                });

                state.proxy = proxy;
                // Graal-style global addressing (Login_Window.hide()); never
                // shadow an existing global like `player`.
                if (!(name in globalThis)) globalThis[name] = proxy;
                return proxy;
            }

            globalThis.GuiWindowCtrl   = class GuiWindowCtrl   { constructor(name) { return makeCtrl(name, 'window'); } };
            globalThis.GuiButtonCtrl   = class GuiButtonCtrl   { constructor(name) { return makeCtrl(name, 'button'); } };
            globalThis.GuiTextCtrl     = class GuiTextCtrl     { constructor(name) { return makeCtrl(name, 'label'); } };
            globalThis.GuiTextEditCtrl = class GuiTextEditCtrl { constructor(name) { return makeCtrl(name, 'textedit'); } };
            globalThis.GuiPanelCtrl    = class GuiPanelCtrl    { constructor(name) { return makeCtrl(name, 'panel'); } };
            globalThis.GuiImageCtrl    = class GuiImageCtrl    { constructor(name) { return makeCtrl(name, 'image'); } };
            globalThis.GuiScrollCtrl   = class GuiScrollCtrl   { constructor(name) { return makeCtrl(name, 'scroll'); } };
            globalThis.GuiStretchCtrl  = class GuiStretchCtrl  { constructor(name) { return makeCtrl(name, 'stretch'); } };

            // The game screen itself, addressable as findobj('GameControl').
            // A pseudo-control with no registry entry and no host object:
            // addControl clears the child's parent, which the host resolves
            // to the Gum root — screen-level UI with no window chrome.
            const gameControl = new Proxy({}, {
                get(_, prop) {
                    if (prop === 'name') return 'GameControl';
                    if (prop === 'addControl') return (child) => {
                        const childState = child ? registry.get(child.name) : undefined;
                        if (!childState) throw new TypeError('addControl expects a Gui*Ctrl');
                        setPending(childState, 'parent', null);
                    };
                    // Live viewport size, for positioning bottom/right-anchored UI.
                    if (prop === 'width') return __screenw();
                    if (prop === 'height') return __screenh();
                    if (prop === 'extent') return __screenw() + ',' + __screenh();
                    if (prop === 'x' || prop === 'y' || prop === 'absx' || prop === 'absy') return 0;
                    if (prop === 'visible') return true;
                    if (prop === 'show' || prop === 'hide' || prop === 'bringtofront') return () => {};
                    if (prop === 'destroy') return () => {
                        throw new Error('GameControl cannot be destroyed');
                    };
                    if (prop === 'on' || prop === 'off') return () => {
                        throw new TypeError('GameControl does not support events');
                    };
                    return undefined;
                },
                set() { return false; },   // read-only: writes throw in module code
            });
            globalThis.GameControl = gameControl;

            globalThis.findGuiControl = function (name) {
                if (name === 'GameControl') return gameControl;
                const state = registry.get(name);
                return state ? state.proxy : undefined;
            };
            // Graal-style alias.
            globalThis.findobj = globalThis.findGuiControl;

            // measuretext(text, {font, fontsize, style, width}) -> {width,
            // height, lineheight, lines}: what a GuiTextCtrl with those props
            // would draw. width > 0 wraps like a label with that width set,
            // and lines are the wrapped lines. Returns a value, so it is a
            // direct host call (no batching).
            globalThis.measuretext = function (text, opts) {
                const o = opts ?? {};
                const json = host.measure(
                    String(text ?? ''), String(o.font ?? ''), Number(o.fontsize ?? 0),
                    String(o.style ?? ''), Number(o.width ?? 0));
                return JSON.parse(json);
            };

            // C# -> JS: Game1 drains Gum's event queue after GumService.Update
            // and WeaponRuntime.DispatchGuiEvents delivers each one here.
            globalThis.__dispatchGuiEvent = function (name, eventName, arg) {
                const state = registry.get(name);
                if (!state) return;
                const legacy = state.handlers[eventName];
                const listeners = state.listeners[eventName];
                if (!legacy && !(listeners && listeners.length)) return;
                const payload = MOUSE_EVENTS.has(eventName) || KEY_EVENTS.has(eventName)
                    ? JSON.parse(arg)
                    : (arg === null ? undefined : arg);
                // Restore the owning script's context: controls created in the
                // handler inherit ownership, and key-consuming APIs (findimg,
                // emitters) resolve to the owner instead of throwing.
                const prevOwner = globalThis.__currentWeapon;
                const prevKey = globalThis.__currentScriptKey;
                globalThis.__currentWeapon = state.owner;
                globalThis.__currentScriptKey = state.owner;
                try {
                    if (legacy) legacy(payload);
                    // Copy: a listener may add/remove listeners while running.
                    if (listeners) for (const fn of [...listeners]) fn(payload);
                }
                finally {
                    globalThis.__currentWeapon = prevOwner;
                    globalThis.__currentScriptKey = prevKey;
                }
            };

            globalThis.__destroyGuiOwnedBy = function (weaponName) {
                for (const state of [...registry.values()])
                    if (state.owner === weaponName) destroyCtrl(state);
            };

            __registerFlushHook(function () {
                for (const state of created) {
                    if (state.destroyed) continue;
                    // password picks the host control, so it must resolve at
                    // creation; it is meaningless afterwards.
                    let kind = state.kind;
                    if (kind === 'textedit' && state.pending.password === true) kind = 'password';
                    delete state.pending.password;
                    __enqueueCommand('guicreate', [state.name, kind]);
                    state.flushed = true;
                }
                created.length = 0;

                // All creates precede all sets within a batch, so parent
                // references between same-tick controls always resolve.
                for (const state of dirty) {
                    if (Object.keys(state.pending).length > 0)
                        __enqueueCommand('guiset', [state.name, state.pending]);
                    state.pending = Object.create(null);
                }
                dirty.clear();
            });
        })();
    ";
}

using System.Text.Json;
using Microsoft.ClearScript;
using Microsoft.ClearScript.JavaScript;
using Microsoft.ClearScript.V8;

namespace GScripting;

/// <summary>How a subclass answers a class join: not a class, not here yet, or imported.</summary>
public enum ClassResolution
{
    Unknown,
    Pending,
    Ready,
}

/// <summary>
/// One V8 engine and the scripts it runs. Scripts are ES modules registered as documents and
/// loaded under a key, a display name and a group ("" for weapons and ganis, "npc" for NPCs);
/// their handlers are exports, called with the script's <c>this</c> object and with
/// <c>__currentScriptKey</c>/<c>__currentScript</c> set to its key and display name. Scripts may
/// join classes: a class module's exports then serve as the script's handlers where it has none
/// of its own. Every script of a host shares the engine's globals.
/// </summary>
public abstract class ScriptHost : IDisposable
{
    protected V8ScriptEngine Engine { get; } = new();

    protected CommandDispatcher Dispatcher { get; }

    /// <summary>The script registry, kept in script (module namespaces and selves live there).</summary>
    private readonly ScriptObject _scripts;

    private int _imports;

    protected ScriptHost()
    {
        Dispatcher = new CommandDispatcher(Engine);
        var install = (ScriptObject)Engine.Evaluate(Prelude);
        _scripts = (ScriptObject)install.Invoke(false,
            (Action<string>)(message => Console.WriteLine($"[script] {message}")),
            (Action<string, string>)JoinClass,
            (Action<string, string>)LeaveClass);
    }

    /// <summary>
    /// Imports the module registered under <paramref name="documentName"/> and loads it as
    /// <paramref name="scriptKey"/>, replacing a script loaded under that key. Compile and
    /// evaluation errors are thrown, and nothing is loaded then.
    /// </summary>
    protected ScriptModule LoadModule(string scriptKey, string documentName, string? scriptName = null,
        string group = "", ScriptObject? self = null)
    {
        _scripts.InvokeMethod("add", scriptKey, scriptName ?? scriptKey, group, Import(documentName), self);
        return new ScriptModule(_scripts, scriptKey);
    }

    /// <summary>Imports a class module and returns its namespace; errors are thrown.</summary>
    protected object ImportClassModule(string className, string documentName) => Import(documentName);

    private ScriptObject Import(string documentName)
    {
        // Each import runs a loader module under a new name, so it is never served from the module
        // cache, and hands the namespace over through a global it then loses. The imported
        // document itself is cached: the same name gives the same namespace.
        Engine.Execute(new DocumentInfo($"loader#{++_imports}") { Category = ModuleCategory.Standard },
            $"import * as ns from {JsonSerializer.Serialize(documentName)}; globalThis.__lastModule = ns;");
        var ns = (ScriptObject)Engine.Global.GetProperty("__lastModule");
        Engine.Global.DeleteProperty("__lastModule");
        return ns;
    }

    /// <summary>Removes a script and its class memberships; true only when it was loaded.</summary>
    public virtual bool UnloadScript(string scriptName) => _scripts.InvokeMethod("remove", scriptName) is true;

    protected bool IsScriptLoaded(string scriptKey) => _scripts.InvokeMethod("has", scriptKey) is true;

    /// <summary>Raises an event in every script of the default group "".</summary>
    public void TriggerEvent(string eventName, params object[] args) => TriggerGroupEvent("", eventName, args);

    public void TriggerGroupEvent(string group, string eventName, params object[] args)
        => Fire("fireGroup", group, eventName, null, args);

    /// <summary>Raises an event in one script; an unknown key does nothing.</summary>
    public void TriggerScriptEvent(string scriptKey, string eventName, params object[] args)
        => Fire("fireScript", scriptKey, eventName, null, args);

    /// <summary>Raises an event whose arguments are the elements of a JSON array.</summary>
    public void TriggerGroupAction(string group, string eventName, string argsJson)
        => Fire("fireGroup", group, eventName, argsJson, []);

    /// <summary>As <see cref="TriggerGroupAction"/> for one script; false when it is not loaded.</summary>
    public bool TriggerScriptAction(string scriptKey, string eventName, string argsJson)
        => Fire("fireScript", scriptKey, eventName, argsJson, []);

    /// <summary>
    /// A failing handler is logged in script and the next one still runs; the commands queued by
    /// the handlers go out before this returns.
    /// </summary>
    private bool Fire(string method, string target, string eventName, string? argsJson, object[] args)
    {
        try
        {
            return _scripts.InvokeMethod(method, [target, eventName, argsJson, .. args]) is true;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[script] {eventName} for '{target}' failed: {e.Message}");
            return false;
        }
        finally
        {
            Dispatcher.Flush();
        }
    }

    /// <summary>Once per frame: sends what scripts queued outside any handler (promise callbacks).</summary>
    public void Tick(float dt) => Dispatcher.Flush();

    /// <summary>
    /// Binds a class to a loaded script and runs the class's <c>onCreated</c> for it. A pending
    /// class is left to the subclass, which joins again when the module arrives; joining a class
    /// already joined only points the script at the current module.
    /// </summary>
    protected void JoinClass(string joinerKey, string className)
    {
        try
        {
            var resolution = ResolveClassModule(className, joinerKey, out _, out var module);
            if (resolution == ClassResolution.Unknown)
                Console.WriteLine($"[class] '{className}' is not a client class; '{joinerKey}' not joined.");
            if (resolution != ClassResolution.Ready ||
                _scripts.InvokeMethod("join", joinerKey, className, module) is not true)
                return;
            using (BeginClassCreatedScope(joinerKey))
                _scripts.InvokeMethod("classCreated", joinerKey, className);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[class] '{joinerKey}' joining '{className}' failed: {e.Message}");
        }
        finally
        {
            Dispatcher.Flush();
        }
    }

    protected void LeaveClass(string joinerKey, string className) => _scripts.InvokeMethod("leave", joinerKey, className);

    protected bool AnyScriptJoined(string className) => _scripts.InvokeMethod("anyJoined", className) is true;

    /// <summary>Points every joiner of a class at its new module; returns their keys. onCreated does not run again.</summary>
    protected IReadOnlyCollection<string> RebindJoinedClass(string className, string hashHex, object module)
        => JsonSerializer.Deserialize<string[]>((string)_scripts.InvokeMethod("rebind", className, module))!;

    /// <summary>Finds the module of a class a script joins; the base knows no classes.</summary>
    protected virtual ClassResolution ResolveClassModule(string className, string joinerKey,
        out string? hashHex, out object? module)
    {
        hashHex = null;
        module = null;
        return ClassResolution.Unknown;
    }

    /// <summary>Surrounds a class's onCreated for one joiner; nothing by default.</summary>
    protected virtual IDisposable BeginClassCreatedScope(string joinerKey) => NoScope.Instance;

    public virtual void Dispose() => Engine.Dispose();

    private sealed class NoScope : IDisposable
    {
        public static readonly NoScope Instance = new();

        public void Dispose() { }
    }

    /// <summary>
    /// Keys compare ignoring case, like the weapon stores. A script's handler is its own export,
    /// else the first joined class (in join order) that exports one. Handlers run with the
    /// script's self as <c>this</c>, and the previous script context is restored after each.
    /// </summary>
    private const string Prelude = """
        (function (log, joinClass, leaveClass) {
            const scripts = new Map();   // lower-case key -> { id, key, name, group, ns, self, classes }
            const lower = s => String(s).toLowerCase();
            const entry = key => scripts.get(lower(key));

            function handler(s, name) {
                const own = s.ns[name];
                if (typeof own === 'function') return own;
                for (const c of s.classes.values())
                    if (typeof c.module[name] === 'function') return c.module[name];
                return undefined;
            }

            function run(s, fn, args) {
                const prevKey = globalThis.__currentScriptKey, prevName = globalThis.__currentScript;
                globalThis.__currentScriptKey = s.key;
                globalThis.__currentScript = s.name;
                try { return fn.apply(s.self ?? undefined, args); }
                finally {
                    globalThis.__currentScriptKey = prevKey;
                    globalThis.__currentScript = prevName;
                }
            }

            // Each handler gets its own parse of the JSON arguments. A script unloaded by an
            // earlier handler of the same event is skipped.
            function fire(list, event, json, args) {
                for (const s of list) {
                    if (scripts.get(s.id) !== s) continue;
                    const fn = handler(s, event);
                    if (!fn) continue;
                    try { run(s, fn, json == null ? args : JSON.parse(json)); }
                    catch (e) { log(`'${s.name}' ${event} failed: ${String(e)}`); }
                }
            }

            globalThis.__scriptTrigger = Object.freeze({
                has: key => scripts.has(lower(key)),
                trigger(key, event, params) {
                    const s = entry(key), fn = s && handler(s, event);
                    return fn ? run(s, fn, [...params]) : undefined;
                },
            });
            globalThis.__classApi = Object.freeze({
                joinClass: (key, cls) => joinClass(String(key), String(cls)),
                leaveClass: (key, cls) => leaveClass(String(key), String(cls)),
                joinedClasses: key => JSON.stringify([...(entry(key)?.classes.values() ?? [])].map(c => c.name)),
            });
            globalThis.__resolveSelfFn = (key, prop) => {
                const s = entry(key), fn = s && handler(s, prop);
                return fn ? fn.bind(s.self ?? undefined) : undefined;
            };

            return {
                add(key, name, group, ns, self) {
                    const id = lower(key);
                    scripts.delete(id);   // a reload goes to the end of the load order
                    scripts.set(id, { id, key, name, group, ns, self, classes: new Map() });
                },
                remove: key => scripts.delete(lower(key)),
                has: key => scripts.has(lower(key)),
                invoke(key, event, ...args) {
                    const s = entry(key), fn = s && handler(s, event);
                    if (fn) run(s, fn, args);
                },
                fireGroup(group, event, json, ...args) {
                    fire([...scripts.values()].filter(s => s.group === group), event, json, args);
                },
                fireScript(key, event, json, ...args) {
                    const s = entry(key);
                    if (s) fire([s], event, json, args);
                    return s !== undefined;
                },
                join(key, cls, module) {
                    const s = entry(key);
                    if (!s) return false;
                    const joined = s.classes.get(lower(cls));
                    if (joined) { joined.module = module; return false; }
                    s.classes.set(lower(cls), { name: cls, module });
                    return true;
                },
                classCreated(key, cls) {
                    const s = entry(key), fn = s?.classes.get(lower(cls))?.module.onCreated;
                    if (typeof fn === 'function') run(s, fn, []);
                },
                leave(key, cls) { entry(key)?.classes.delete(lower(cls)); },
                anyJoined: cls => [...scripts.values()].some(s => s.classes.has(lower(cls))),
                rebind(cls, module) {
                    const keys = [];
                    for (const s of scripts.values()) {
                        const joined = s.classes.get(lower(cls));
                        if (joined) { joined.module = module; keys.push(s.key); }
                    }
                    return JSON.stringify(keys);
                },
            };
        })
        """;
}

/// <summary>A script <see cref="ScriptHost"/> loaded, as its LoadModule returns it.</summary>
public sealed class ScriptModule
{
    private readonly ScriptObject _scripts;
    private readonly string _key;

    internal ScriptModule(ScriptObject scripts, string key)
    {
        _scripts = scripts;
        _key = key;
    }

    /// <summary>
    /// Calls the script's handler of that name, if it has one, in the script's context. Unlike the
    /// Trigger methods, a script error is thrown to the caller.
    /// </summary>
    public void TryInvoke(string exportName, params object[] args)
        => _scripts.InvokeMethod("invoke", [_key, exportName, .. args]);
}

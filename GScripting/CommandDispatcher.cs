using System.Text.Json;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;

namespace GScripting;

/// <summary>
/// Batches what scripts ask of the host. A script call to a registered command only queues it with
/// its arguments as JSON; <see cref="Flush"/> first runs the flush hooks (which queue the writes the
/// preludes buffered), then hands every queued command to its C# handler in order.
/// </summary>
public sealed class CommandDispatcher
{
    private readonly Dictionary<string, Action<JsonElement[]>> _handlers = new();
    private readonly Queue<(string Name, string ArgsJson)> _queue = new();
    private readonly ScriptObject _js;

    internal CommandDispatcher(V8ScriptEngine engine)
    {
        // The enqueue delegate is captured by the closure rather than kept as a global, so a
        // script that deletes or replaces __enqueueCommand does not break the registered commands.
        // JSON.stringify turns undefined and NaN arguments into null.
        var install = (ScriptObject)engine.Evaluate("""
            (function (enqueue, log) {
                const hooks = [];
                globalThis.__registerFlushHook = fn => { hooks.push(fn); };
                globalThis.__enqueueCommand = (name, args) => enqueue(String(name), JSON.stringify(args ?? []));
                return {
                    define(name) { globalThis[name] = (...args) => enqueue(name, JSON.stringify(args)); },
                    runHooks() {
                        for (const hook of hooks) {
                            try { hook(); }
                            catch (e) { log('flush hook failed: ' + String(e)); }
                        }
                    },
                };
            })
            """);
        _js = (ScriptObject)install.Invoke(false,
            (Action<string, string>)((name, argsJson) => _queue.Enqueue((name, argsJson))),
            (Action<string>)(message => Console.WriteLine($"[script] {message}")));
    }

    /// <summary>
    /// Makes <paramref name="name"/> a global script function that queues the command. The
    /// global is a plain, deletable property, so a prelude may capture it and delete it.
    /// </summary>
    public void Register(string name, Action<JsonElement[]> handler)
    {
        _handlers[name] = handler;
        _js.InvokeMethod("define", name);
    }

    /// <summary>
    /// Runs the flush hooks in registration order, then the queued commands first in, first out.
    /// A failing hook, handler or unknown command is logged and the rest still run. A handler
    /// that flushes again simply continues draining the same queue.
    /// </summary>
    public void Flush()
    {
        _js.InvokeMethod("runHooks");
        while (_queue.TryDequeue(out var command))
        {
            try
            {
                // The elements stay valid while the handler runs; the document is freed after.
                using var doc = JsonDocument.Parse(command.ArgsJson);
                if (_handlers.TryGetValue(command.Name, out var handler))
                    handler(doc.RootElement.EnumerateArray().ToArray());
                else
                    Console.WriteLine($"[script] unknown command '{command.Name}'; dropped.");
            }
            catch (Exception e)
            {
                Console.WriteLine($"[script] command '{command.Name}' failed: {e.Message}");
            }
        }
    }
}

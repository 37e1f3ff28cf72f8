/*
 * Drives ScriptHost through a TestHost subclass on a real V8 engine. Modules are loaded from
 * inline JavaScript, events and actions are triggered by script key or by group, commands are
 * queued and flushed, and class modules are joined, rebound and left. TestHost registers two host
 * commands, echo, which appends to Out, and gone, which does nothing. It also overrides class
 * resolution to return whatever ClassModule holds. Tests that swap Console.Out belong to the
 * non-parallel Console collection.
 */
using System.Runtime.InteropServices;
using GScripting;
using Microsoft.ClearScript;
using Microsoft.ClearScript.JavaScript;

namespace GClient.Tests;

/// <summary>A fact that starts V8: the native library is served for linux-x64 only.</summary>
public sealed class V8FactAttribute : FactAttribute
{
    public V8FactAttribute()
    {
        // Skip is set at construction, so on a non-x64 process the test is reported as skipped
        // instead of failing to load the native library.
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            Skip = $"V8 is served for x64 only; this machine is {RuntimeInformation.ProcessArchitecture}.";
    }
}

/// <summary>Tests that read the console run alone.</summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public sealed class ConsoleCollection;

/// <summary>
/// Console.SetOut affects the whole process, which is why this class joins the non-parallel
/// collection.
/// </summary>
[Collection("Console")]
public class ScriptHostTests
{
    /// <summary>
    /// A .NET record passed as an event argument, whose Name property the script reads.
    /// </summary>
    public sealed record Probe(string Name);

    private sealed class TestHost : ScriptHost
    {
        public readonly List<string> Out = [];
        public readonly List<string> Scopes = [];
        public object? ClassModule;

        public TestHost()
        {
            // echo joins its arguments with spaces into one entry of Out, so the assertions
            // compare whole lines.
            Dispatcher.Register("echo", args => Out.Add(string.Join(" ", args.Select(a => a.ToString()))));
            // gone does nothing; a script tests typeof and delete on it.
            Dispatcher.Register("gone", _ => { });
        }

        private string Add(string js)
        {
            // A fresh GUID name for each call keeps every added module a distinct document, so
            // imported modules never share a name.
            var doc = $"test:{Guid.NewGuid():N}";
            Engine.DocumentSettings.AddSystemDocument(doc, ModuleCategory.Standard, js);
            return doc;
        }

        public void Load(string key, string js, string group = "", string? self = null)
        {
            try
            {
                // The key is upper-cased into the display name, so "npc:1" becomes "NPC:1", which
                // is seen as __currentScript. The self expression becomes this for the exports,
                // onCreated runs right after the load, and Flush runs even when loading throws.
                LoadModule(key, Add(js), key.ToUpperInvariant(), group,
                    self == null ? null : (ScriptObject)Engine.Evaluate(self)).TryInvoke("onCreated");
            }
            finally
            {
                Dispatcher.Flush();
            }
        }

        public object Eval(string js) => Engine.Evaluate(js);
        public object Import(string js) => ImportClassModule("door", Add(js));
        public void Join(string key, string className) => JoinClass(key, className);
        public bool Joined(string className) => AnyScriptJoined(className);
        public IReadOnlyCollection<string> Rebind(object module) => RebindJoinedClass("door", "", module);

        protected override ClassResolution ResolveClassModule(string className, string joinerKey,
            out string? hashHex, out object? module)
        {
            // Every class name resolves to the same ClassModule with an empty hash. While
            // ClassModule is null the class is Unknown, so a join at that point does nothing.
            hashHex = "";
            module = ClassModule;
            return module == null ? ClassResolution.Unknown : ClassResolution.Ready;
        }

        protected override IDisposable BeginClassCreatedScope(string joinerKey)
        {
            // Records each joiner key whose onCreated scope opens, so the test can check that each
            // joiner triggers it only once.
            Scopes.Add(joinerKey);
            return base.BeginClassCreatedScope(joinerKey);
        }
    }

    [V8Fact]
    public void ModuleRunsOnCreatedAndItsExportReceivesHostAndJsonArguments()
    {
        using var host = new TestHost();
        host.Load("npc:1", """
            export function onCreated() { echo('created', this.id, __currentScriptKey, __currentScript); }
            export function onHit(who, n) { echo(who.Name, n); }
            """, "npc", "({ id: 7 })");
        // TriggerScriptEvent passes .NET objects through as they are, while TriggerScriptAction
        // parses a JSON array into the handler's arguments.
        host.TriggerScriptEvent("npc:1", "onHit", new Probe("bob"), 2.5);
        Assert.True(host.TriggerScriptAction("npc:1", "onHit", """[{"Name":"ann"},3]"""));

        Assert.Equal(["created 7 npc:1 NPC:1", "bob 2.5", "ann 3"], host.Out);
        // __currentScriptKey is defined only while a handler runs.
        Assert.Equal("undefined", host.Eval("typeof __currentScriptKey"));
    }

    [V8Fact]
    public void EventsReachOnlyTheirGroupAndAThrowingHandlerIsLogged()
    {
        using var host = new TestHost();
        host.Load("a", "export function onPing() { throw new Error('boom'); }");
        host.Load("b", "export function onPing(n) { echo('b', n); }");
        host.Load("npc:1", "export function onPing(n) { echo('npc', n); }", "npc");
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            // With no group given, the event reaches a and b but not npc. The throw in a is logged
            // with the upper-cased key and does not stop b.
            host.TriggerEvent("onPing", 1.0);
        }
        finally
        {
            Console.SetOut(console);
        }
        // The group action reaches only scripts in group npc.
        host.TriggerGroupAction("npc", "onPing", "[2]");

        Assert.Equal(["b 1", "npc 2"], host.Out);
        Assert.Contains("'A' onPing failed: Error: boom", log.ToString());
    }

    [V8Fact]
    public void CommandsQueuedByAHandlerRunInOrderAtFlushAfterTheFlushHooks()
    {
        using var host = new TestHost();
        host.Load("a", """
            let buffered = [];
            __registerFlushHook(() => { for (const b of buffered) echo(b); buffered = []; });
            __registerFlushHook(() => echo('second hook'));
            export function onGo() {
                buffered.push('hook');
                echo(1);
                __enqueueCommand('echo', [2]);
                echo(typeof gone + ' ' + delete globalThis.gone + ' ' + typeof gone);
            }
            """);
        host.Out.Clear();
        host.TriggerEvent("onGo");

        // Every echo is queued, whether called directly or through __enqueueCommand, and runs in
        // call order at flush. The flush hooks run first, in registration order, but their own
        // echoes queue behind the handler's. Inside the handler, typeof sees gone as a function,
        // and delete returns true.
        Assert.Equal(["1", "2", "function true undefined", "hook", "second hook"], host.Out);
    }

    [V8Fact]
    public void AClassJoinedByTwoScriptsIsReboundOnChangeAndLeftOnUnload()
    {
        using var host = new TestHost();
        host.Load("npc:1", "", "npc", "({ id: 1 })");
        host.Load("npc:2", "", "npc", "({ id: 2 })");
        host.Join("npc:1", "door");
        // While ClassModule is null the class resolves as Unknown, so the first join leaves
        // nothing joined.
        Assert.False(host.Joined("door"));

        host.ClassModule = host.Import("""
            export function onCreated() { echo('created', this.id); }
            export function onOpen() { echo('v1', this.id); }
            """);
        host.Join("npc:1", "door");
        host.Join("npc:2", "Door");
        // Class names match regardless of case, and a repeated join by the same script does not
        // run onCreated again, giving one created line and one scope per joiner.
        host.Join("npc:1", "door");
        host.TriggerGroupEvent("npc", "onOpen");
        // Rebind installs the new module for every joiner and returns their keys in join order.
        // The new module has no onCreated, and no created line follows.
        Assert.Equal(["npc:1", "npc:2"], host.Rebind(host.Import("export function onOpen() { echo('v2', this.id); }")));
        host.TriggerGroupEvent("npc", "onOpen");

        Assert.Equal(["created 1", "created 2", "v1 1", "v1 2", "v2 1", "v2 2"], host.Out);
        Assert.Equal(["npc:1", "npc:2"], host.Scopes);
        host.UnloadScript("npc:1");
        // The class stays joined until its last joiner unloads.
        Assert.True(host.Joined("door"));
        host.UnloadScript("npc:2");
        Assert.False(host.Joined("door"));
    }

    [V8Fact]
    public void UnloadScriptIsTrueOnlyForALoadedScript()
    {
        using var host = new TestHost();
        Assert.False(host.UnloadScript("nope"));
        Assert.False(host.TriggerScriptAction("nope", "onPing", "[]"));
        // A module that throws while it is evaluated is never registered, so unloading it returns
        // false.
        Assert.ThrowsAny<ScriptEngineException>(() => host.Load("bad", "throw new Error('at evaluation');"));
        Assert.False(host.UnloadScript("bad"));
        // This throw happens in onCreated, after the module is registered, so the script stays
        // loaded. Unload accepts the key in any case, returning true once and false the second
        // time.
        Assert.ThrowsAny<ScriptEngineException>(() => host.Load("w", "export function onCreated() { null.x; }"));
        Assert.True(host.UnloadScript("W"));
        Assert.False(host.UnloadScript("w"));
    }
}

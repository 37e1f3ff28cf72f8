// Stand-in for the social websocket (ws://.../ws): presence of signed-in accounts and the server each
// is on, friend lists (in memory) and private messages, one JSON object with a "type" per message.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Servers;

internal sealed class Social(Auth auth)
{
    private sealed class Conn(WebSocket ws, string account)
    {
        public readonly WebSocket Ws = ws;
        public readonly string Account = account;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public JsonElement? Server;
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Conn> _online = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _friends = new(StringComparer.OrdinalIgnoreCase);

    public async Task Handle(HttpListenerContext ctx)
    {
        if (ctx.Request.Url!.AbsolutePath != "/ws" || !ctx.Request.IsWebSocketRequest)
        {
            HttpHost.Reply(ctx, 400, new { error = "Websocket expected at /ws." });
            return;
        }
        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        Conn? me = null;
        try
        {
            while (await Receive(ws) is { } msg)
            {
                var type = HttpHost.Str(msg, "type");
                if (me is null)
                {
                    // The first message must be a hello whose token the auth stand-in issued to that account.
                    var account = auth.AccountFor(HttpHost.Str(msg, "token"));
                    if (type != "hello" || account is null
                        || !account.Equals(HttpHost.Str(msg, "account"), StringComparison.OrdinalIgnoreCase))
                    {
                        await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "session rejected", default);
                        return;
                    }
                    me = new Conn(ws, account);
                    List<object> list;
                    lock (_gate)
                    {
                        _online[account] = me;
                        list = [.. FriendsOf(account).Select(Info)];
                    }
                    await Send(me, new { type = "friends", list });
                    await Notify(account);
                    continue;
                }
                await Handle(me, type, msg);
            }
        }
        finally
        {
            var left = false;
            if (me is not null)
                lock (_gate)
                    left = _online.TryGetValue(me.Account, out var c) && c == me && _online.Remove(me.Account);
            if (left)
                await Notify(me!.Account);
            ws.Dispose();
        }
    }

    private async Task Handle(Conn me, string type, JsonElement msg)
    {
        var target = HttpHost.Str(msg, type == "pm" ? "to" : "account");
        var name = auth.NameOf(target);
        switch (type)
        {
            case "presence":
                me.Server = msg.TryGetProperty("server", out var s) && s.ValueKind == JsonValueKind.Object ? s.Clone() : null;
                await Notify(me.Account);
                break;
            case "friendAdd" or "friendRemove" when name is null:
                await Send(me, new { type = "friendError", account = target, reason = "No such account." });
                break;
            case "friendAdd" when name.Equals(me.Account, StringComparison.OrdinalIgnoreCase):
                await Send(me, new { type = "friendError", account = name, reason = "You can't add yourself." });
                break;
            case "friendAdd":
                lock (_gate)
                    FriendsOf(me.Account).Add(name);
                await SendInfo(me, name);
                break;
            case "friendRemove":
                bool removed;
                lock (_gate)
                    removed = FriendsOf(me.Account).Remove(name);
                await Send(me, removed
                    ? new { type = "friendRemoved", account = name }
                    : new { type = "friendError", account = name, reason = "Not on your friends list." });
                break;
            case "pm":
                Conn? to = null;
                lock (_gate)
                    if (name is not null)
                        _online.TryGetValue(name, out to);
                if (to is null)
                {
                    await Send(me, new { type = "pmFailed", to = target, reason = name is null ? "No such account." : $"{name} is not online." });
                    break;
                }
                var server = me.Server is { } sv && sv.TryGetProperty("name", out var n) ? n.GetString() : null;
                await Send(to, new { type = "pm", from = new { account = me.Account, server, system = false }, text = HttpHost.Str(msg, "text") });
                break;
        }
    }

    private HashSet<string> FriendsOf(string account)
    {
        if (!_friends.TryGetValue(account, out var set))
            _friends[account] = set = new(StringComparer.OrdinalIgnoreCase);
        return set;
    }

    /// <summary>A friend entry; called under _gate.</summary>
    private object Info(string account)
    {
        _online.TryGetValue(account, out var c);
        return new { type = "friend", account, online = c is not null, server = c?.Server };
    }

    /// <summary>Tells every online account that lists <paramref name="account"/> as a friend where it is now.</summary>
    private async Task Notify(string account)
    {
        List<Conn> watchers;
        lock (_gate)
            watchers = [.. _online.Values.Where(c => _friends.TryGetValue(c.Account, out var f) && f.Contains(account))];
        foreach (var c in watchers)
            await SendInfo(c, account);
    }

    /// <summary>
    /// Sends a friend entry read at the moment it goes out, in the connection's send order, so the last
    /// entry a client gets is never older than the last change.
    /// </summary>
    private async Task SendInfo(Conn c, string account)
    {
        await c.SendLock.WaitAsync();
        byte[] bytes;
        lock (_gate)
            bytes = JsonSerializer.SerializeToUtf8Bytes(Info(account));
        await SendLocked(c, bytes);
    }

    private static async Task Send(Conn c, object msg)
    {
        await c.SendLock.WaitAsync();
        await SendLocked(c, JsonSerializer.SerializeToUtf8Bytes(msg));
    }

    /// <summary>Sends with the connection's send lock held, and releases it.</summary>
    private static async Task SendLocked(Conn c, byte[] bytes)
    {
        try { await c.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, default); }
        catch (WebSocketException) { }
        catch (ObjectDisposedException) { }
        finally { c.SendLock.Release(); }
    }

    private static async Task<JsonElement?> Receive(WebSocket ws)
    {
        var buffer = new byte[4096];
        using var text = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult r;
            try { r = await ws.ReceiveAsync(buffer, default); }
            catch (WebSocketException) { return null; }
            if (r.MessageType == WebSocketMessageType.Close)
            {
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default); } catch { }
                return null;
            }
            text.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage)
                continue;
            try
            {
                var root = JsonDocument.Parse(Encoding.UTF8.GetString(text.ToArray())).RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                    return root;
            }
            catch (JsonException) { }
            text.SetLength(0);
        }
    }
}

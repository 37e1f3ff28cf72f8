// Stand-in plumbing: one HttpListener on a loopback port, each request handed to a service stand-in.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Servers;

internal sealed class HttpHost : IDisposable
{
    private readonly HttpListener _listener = new();

    public HttpHost(int port, Func<HttpListenerContext, Task> handle)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        _ = Loop(handle);
    }

    private async Task Loop(Func<HttpListenerContext, Task> handle)
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                try { await handle(ctx); }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"{ctx.Request.Url}: {ex.Message}");
                    try { Reply(ctx, 500, new { error = "Internal error." }); } catch { }
                }
                try { ctx.Response.Close(); } catch { }
            });
        }
    }

    /// <summary>The request body as a JSON object, or null when it is not one.</summary>
    public static JsonElement? ReadJson(HttpListenerContext ctx)
    {
        try
        {
            var doc = JsonDocument.Parse(ctx.Request.InputStream);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement : null;
        }
        catch (JsonException) { return null; }
    }

    public static string Str(JsonElement body, string name)
        => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    public static void Reply(HttpListenerContext ctx, int status, object body)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
    }

    public void Dispose() => _listener.Close();
}

// Stand-in for the update service: GET /api/manifest?rid=&version= answers from
// <data>/update/<rid>/manifest.json ({"version","required","package"}) with the package's size and
// SHA-256; GET /packages/<rid>/<file> serves the package. No manifest for the rid: 404, no update.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Servers;

internal sealed class Update(string dataDir)
{
    public async Task Handle(HttpListenerContext ctx)
    {
        var parts = ctx.Request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (ctx.Request.HttpMethod == "GET" && parts is ["api", "manifest"])
        {
            var rid = Path.GetFileName(ctx.Request.QueryString["rid"] ?? "");
            var file = Path.Join(dataDir, rid, "manifest.json");
            if (rid.Length == 0 || !File.Exists(file))
            {
                HttpHost.Reply(ctx, 404, new { error = $"No update for '{rid}'." });
                return;
            }
            var m = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            var package = Path.GetFileName(HttpHost.Str(m, "package"));
            var bytes = await File.ReadAllBytesAsync(Path.Join(dataDir, rid, package));
            HttpHost.Reply(ctx, 200, new
            {
                version = HttpHost.Str(m, "version"),
                required = m.TryGetProperty("required", out var r) && r.ValueKind == JsonValueKind.True,
                url = $"/packages/{rid}/{package}",
                sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                size = bytes.LongLength,
            });
        }
        else if (ctx.Request.HttpMethod == "GET" && parts is ["packages", var r, var f]
            && File.Exists(Path.Join(dataDir, Path.GetFileName(r), Path.GetFileName(f))))
        {
            await using var s = File.OpenRead(Path.Join(dataDir, Path.GetFileName(r), Path.GetFileName(f)));
            ctx.Response.ContentType = "application/zip";
            ctx.Response.ContentLength64 = s.Length;
            await s.CopyToAsync(ctx.Response.OutputStream);
        }
        else
            HttpHost.Reply(ctx, 404, new { error = "Not found." });
    }
}

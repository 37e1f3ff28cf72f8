// Stand-in for the server lister (GET /api/servers): the game servers of this process with their
// current player counts.
using System.Net;

namespace Servers;

internal sealed class Lister(Func<IEnumerable<object>> servers)
{
    public Task Handle(HttpListenerContext ctx)
    {
        if (ctx.Request.HttpMethod == "GET" && ctx.Request.Url!.AbsolutePath == "/api/servers")
            HttpHost.Reply(ctx, 200, servers());
        else
            HttpHost.Reply(ctx, 404, new { error = "Not found." });
        return Task.CompletedTask;
    }
}

// Starts and stops every stand-in of this process: auth, lister, social, update, the Login Server and
// one game server. Tests start them in-process through this class; Program starts it for a person.
using System.Text.Json;
using GShared.Networking;

namespace Servers;

/// <summary>Ports of the stand-ins; the defaults are the client's default settings.</summary>
public sealed record StandInPorts(int Auth = 4000, int Lister = 4001, int Social = 4002, int Update = 4003,
    int Login = 14901, int Game = 14902);

public sealed class StandIns : IAsyncDisposable
{
    /// <summary>The data folder copied next to the program at build.</summary>
    public static string DefaultDataDir => Path.Join(AppContext.BaseDirectory, "data");

    private readonly List<IDisposable> _hosts = [];

    public StandInPorts Ports { get; }
    public Auth Auth { get; } = new();
    public GameServer Login { get; private set; } = null!;
    public GameServer Game { get; private set; } = null!;

    private StandIns(StandInPorts ports) => Ports = ports;

    public static StandIns Start(string dataDir, StandInPorts? ports = null)
    {
        var s = new StandIns(ports ?? new StandInPorts());
        try
        {
            var p = s.Ports;
            s._hosts.Add(new HttpHost(p.Auth, s.Auth.Handle));
            s._hosts.Add(s.Login = new GameServer(Path.Join(dataDir, "login"), p.Login, s.Auth, true, "Login Server"));
            s._hosts.Add(s.Game = new GameServer(Path.Join(dataDir, "game"), p.Game, s.Auth, false, "Game Server"));
            s._hosts.Add(new HttpHost(p.Lister, new Lister(() =>
                [new { name = s.Game.Name, ip = "127.0.0.1", port = p.Game, players = s.Game.PlayerCount }]).Handle));
            s._hosts.Add(new HttpHost(p.Social, new Social(s.Auth).Handle));
            s._hosts.Add(new HttpHost(p.Update, new Update(Path.Join(dataDir, "update")).Handle));
        }
        catch
        {
            s.Stop();
            throw;
        }
        return s;
    }

    /// <summary>Runs one console line, `send <login|game> <PacketName> <json>`; returns what to print.</summary>
    public string Command(string line)
    {
        var parts = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (parts is not ["send", "login" or "game", var name, var json])
            return "usage: send <login|game> <PacketName> <json>";
        var type = PacketRegistry.Types.FirstOrDefault(t =>
            t.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || t.Name.Equals(name + "Packet", StringComparison.OrdinalIgnoreCase));
        if (type is null)
            return $"no packet named '{name}'";
        IPacket packet;
        try { packet = (IPacket?)JsonSerializer.Deserialize(json, type, GameServer.Json) ?? throw new JsonException("null"); }
        catch (JsonException e) { return $"bad {type.Name}: {e.Message}"; }
        var server = parts[1] == "login" ? Login : Game;
        return $"sent {type.Name} to {server.Broadcast(packet)} client(s) of the {server.Name}";
    }

    private void Stop()
    {
        foreach (var h in _hosts)
            h.Dispose();
        _hosts.Clear();
    }

    public ValueTask DisposeAsync()
    {
        Stop();
        return ValueTask.CompletedTask;
    }
}

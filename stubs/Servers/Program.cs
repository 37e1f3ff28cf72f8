// Console front of the stand-ins: starts them all, then reads `send <server> <PacketName> <json>`
// lines from standard input until Ctrl+C.
namespace Servers;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        var dataDir = args.Length > 0 ? args[0] : StandIns.DefaultDataDir;
        await using var standIns = StandIns.Start(dataDir);
        var p = standIns.Ports;
        Console.WriteLine($"Stand-ins on 127.0.0.1 from {dataDir}: auth {p.Auth}, lister {p.Lister}, social {p.Social}/ws, "
            + $"update {p.Update}, Login Server {p.Login} (key {standIns.Login.Identity.Fingerprint}), game server {p.Game}. "
            + "Type `send <login|game> <PacketName> <json>`; Ctrl+C stops.");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        _ = Task.Run(() =>
        {
            while (Console.ReadLine() is { } line)
                if (line.Trim().Length > 0)
                    Console.WriteLine(standIns.Command(line));
        });
        await stop.Task;
    }
}

/*
 * Turns each server entry into an anonymous object with lowercase name, ip, port and players
 * members, which SystemRuntime serializes as JSON to settle the script's servers.list() promise.
 */
using System.Collections.Generic;
using GClient.Networking;

namespace GClient.Scripting;

/// <summary>Script-side list building shared by the runtime's servers.list() promise.</summary>
internal static class ServerEntryScriptExtensions
{
    public static List<object> ConvertAllToScript(this IReadOnlyList<ServerEntry> servers)
    {
        // An empty input gives an empty list, which serializes to an empty array that the script
        // still resolves rather than rejects.
        var entries = new List<object>(servers.Count);
        foreach (var s in servers)
            entries.Add(new { name = s.Name, ip = s.Ip, port = s.Port, players = s.Players });
        return entries;
    }
}

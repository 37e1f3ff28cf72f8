using System.IO;
using System.Text;
using System.Text.Json;

namespace GClient.Networking;

/// <summary>
/// The client's flag views per scope (serverr/clientr/client), each a map of flag name → raw
/// flag JSON.  Wholly reset per session.
/// </summary>
public sealed class FlagCache
{
    public Dictionary<string, string> ServerR { get; } = new();
    public Dictionary<string, string> ClientR { get; } = new();
    public Dictionary<string, string> Client  { get; } = new();

    /// <summary>
    /// Any unrecognised scope name falls through to the serverr map.
    /// </summary>
    private Dictionary<string, string> Scope(string scope) => scope switch
    {
        "client"  => Client,
        "clientr" => ClientR,
        _         => ServerR,
    };

    /// <summary>A scope as a JSON object of name → raw flag JSON.</summary>
    public string JsonFor(string scope)
    {
        var map = Scope(scope);
        if (map.Count == 0) return "{}";
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var (name, json) in map)
            {
                writer.WritePropertyName(name);
                writer.WriteRawValue(json);
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Replace a whole scope from an object of name → flag JSON.</summary>
    public void LoadScope(string scope, string objectJson)
    {
        var map = Scope(scope);
        // Cleared before parsing, so invalid JSON throws and leaves the scope empty rather than
        // unchanged.
        map.Clear();
        using var doc = JsonDocument.Parse(objectJson);
        foreach (var entry in doc.RootElement.EnumerateObject())
            map[entry.Name] = entry.Value.GetRawText();
    }

    /// <summary>Overwrite one flag with its raw JSON, or remove it when the JSON is null.</summary>
    public void Apply(string scope, string name, string? json)
    {
        var map = Scope(scope);
        // A null JSON removes the flag; an absent flag is not an error.
        if (json == null) map.Remove(name);
        else map[name] = json;
    }

    /// <summary>Session start — every scope emptied.</summary>
    public void Reset()
    {
        Client.Clear();
        ClientR.Clear();
        ServerR.Clear();
    }
}

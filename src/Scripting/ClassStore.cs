using System.Security.Cryptography;
using System.Text;
using GShared.Networking;
using GShared.Networking.Packets;

namespace GClient.Scripting;

/// <summary>
/// Client-side store for class scripts the map server pushes (<see cref="ClassListPacket"/>,
/// then individual <see cref="ClassScriptPacket"/>s on demand). Loaded from disk via
/// <see cref="ClassCache"/> when the listed hash still matches, otherwise requested from the
/// server.
/// </summary>
public sealed class ClassStore
{
    /// <summary>
    /// Not readonly because SetRoot swaps in a cache for a different root.
    /// </summary>
    private ClassCache _cache;
    private readonly Action<IPacket> _send;
    /// <summary>
    /// A null Js means listed but not yet loaded; the hash is the server's latest for that name.
    /// </summary>
    private readonly Dictionary<string, (byte[] Hash, string? Js)> _classes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stops repeat requests while a download is pending; cleared when the script or a not-found
    /// reply arrives.
    /// </summary>
    private readonly HashSet<string> _requested = new(StringComparer.OrdinalIgnoreCase);

    public event Action<string, string>? ClassReady;
    public event Action<string>? ClassChanged;
    /// <summary>Fires when a class this client already knows about disappears from the server's list,
    /// or when a <see cref="ClassNotFoundPacket"/> arrives for it.</summary>
    public event Action<string>? ClassRemoved;

    /// <param name="cacheRoot">The resolved cache directory.</param>
    /// <param name="send">Delivers a packet to the currently-connected map server.</param>
    public ClassStore(string cacheRoot, Action<IPacket> send)
    {
        _cache = new ClassCache(cacheRoot);
        _send = send;
    }

    /// <summary>
    /// Re-points the store's cache at <paramref name="cacheRoot"/>'s own classes folder and
    /// forgets anything it had loaded or pending from a previous root.
    /// </summary>
    public void SetRoot(string cacheRoot)
    {
        _cache = new ClassCache(cacheRoot);
        // Entries from the old root are cleared so no hash or script from that server is reused.
        _classes.Clear();
        _requested.Clear();
    }

    /// <summary>
    /// Handles a class-channel packet. Returns false for any other type.
    /// </summary>
    public bool HandlePacket(IPacket packet)
    {
        switch (packet)
        {
            case ClassListPacket list:
                HandleList(list);
                return true;
            case ClassScriptPacket script:
                HandleScript(script);
                return true;
            case ClassNotFoundPacket notFound:
                Drop(notFound.Name);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns the cached- or freshly-downloaded JS for <paramref name="name"/> if it's usable
    /// now; if not, asks the server once and returns false — the consumer waits for
    /// <see cref="ClassReady"/> instead.
    /// </summary>
    public bool TryGetJs(string name, out string js)
    {
        js = "";
        if (!_classes.TryGetValue(name, out var entry)) return false;

        if (entry.Js is not null)
        {
            js = entry.Js;
            return true;
        }

        // The listed hash is passed so a stale disk copy counts as a miss and falls through to a
        // request.
        if (_cache.TryRead(name, entry.Hash, out js))
        {
            Console.WriteLine($"[class] '{name}' loaded from cache.");
            _classes[name] = (entry.Hash, js);
            return true;
        }

        // HashSet.Add returns false if the name is already pending, so only the first miss sends a
        // request.
        if (_requested.Add(name))
        {
            Console.WriteLine($"[class] '{name}' missing or outdated; requesting from server.");
            _send(new ClassRequestPacket { Name = name });
        }
        js = "";
        return false;
    }

    /// <summary>True if the server's class list included this name (whether or not it's downloaded yet).</summary>
    public bool IsListed(string name) => _classes.ContainsKey(name);

    private void HandleList(ClassListPacket list)
    {
        var freshHashes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // A duplicate name in the list keeps the last hash sent.
        foreach (var (name, hash) in list.Classes) freshHashes[name] = hash;

        // Drop cached copies of classes the map server no longer has at all — otherwise the
        // directory grows forever.
        foreach (var cachedName in _cache.CachedNames())
        {
            // Names on disk are compared case-insensitively with the list, the same as _classes.
            if (!freshHashes.ContainsKey(cachedName))
            {
                Console.WriteLine($"[class] '{cachedName}' no longer exists on the server; deleting cached copy.");
                _cache.Delete(cachedName);
            }
        }

        // Also drop known in-memory entries the list no longer includes, announcing each one
        // so a still-running instance of a vanished class can be stopped.
        var gone = _classes.Keys.Where(name => !freshHashes.ContainsKey(name)).ToList();
        foreach (var name in gone)
        {
            _classes.Remove(name);
            ClassRemoved?.Invoke(name);
        }

        // Then the new/changed/unchanged logic for everything still current.
        foreach (var (name, hash) in freshHashes)
        {
            if (_classes.TryGetValue(name, out var existing))
            {
                if (!existing.Hash.AsSpan().SequenceEqual(hash))
                {
                    // Js is reset to null so the next TryGetJs reads the cache under the new hash
                    // or requests the script again.
                    _classes[name] = (hash, null);
                    ClassChanged?.Invoke(name);
                }
            }
            else
            {
                // New names get no event; the script is only fetched when TryGetJs first asks for
                // it.
                _classes[name] = (hash, null);
            }
        }
    }

    private void HandleScript(ClassScriptPacket script)
    {
        // Cleared before verification so a rejected script can be requested again by the next
        // TryGetJs.
        _requested.Remove(script.Name);

        // The script's content must hash to the hash it was sent with before it is stored.
        var actualHash = SHA256.HashData(Encoding.UTF8.GetBytes(script.Js));
        if (!actualHash.AsSpan().SequenceEqual(script.Hash))
        {
            Console.WriteLine($"[class] '{script.Name}' failed hash verification; discarding.");
            return;
        }

        _cache.Write(script.Name, script.Hash, script.Js);
        // Stored in memory as well so later lookups skip decrypting from disk.
        _classes[script.Name] = (script.Hash, script.Js);
        Console.WriteLine($"[class] '{script.Name}' downloaded ({script.Js.Length} chars).");
        ClassReady?.Invoke(script.Name, script.Js);
    }

    private void Drop(string name)
    {
        Console.WriteLine($"[class] '{name}' removed by server; deleting cached copy.");
        _requested.Remove(name);
        _classes.Remove(name);
        _cache.Delete(name);
        ClassRemoved?.Invoke(name);
    }
}

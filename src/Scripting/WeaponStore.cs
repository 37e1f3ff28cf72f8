using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using GShared.Networking;
using GShared.Networking.Packets;

namespace GClient.Scripting;

// Drives the weapon half of the security model.
//   - list: server says exactly which weapon names we may have, with their flags.
//   - cache: verify SHA-256, replace on mismatch, delete when the server drops
//     a weapon so a revoked weapon can't keep firing from disk.
//   - request: only missing or outdated weapons are fetched.
// Yields the weapon's JS source to subscribers.
public sealed class WeaponStore
{
    /// <summary>
    /// Raised with the verified source and the flags left after the trust check, either from cache
    /// or from a fresh download.
    /// </summary>
    public event Action<string, string, WeaponFlags>? WeaponReady;

    public event Action<string, WeaponFlags>? WeaponRemoved;

    // The client adopts exactly the set the server listed — anything extra in
    // the cache is dropped off disk by HandleList.
    public event Action<IReadOnlyDictionary<string, WeaponFlags>>? WeaponListApplied;

    /// <summary>
    /// Case-insensitive, matching the list lookup, so names differing only in case count as one
    /// weapon.
    /// </summary>
    private readonly Dictionary<string, WeaponFlags> _granted = new(StringComparer.OrdinalIgnoreCase);
    private WeaponCache _cache;
    private readonly Action<IPacket> _send;

    public bool IsGranted(string name) => _granted.ContainsKey(name);

    public WeaponStore(string cacheRoot, Action<IPacket> send)
    {
        _cache = new WeaponCache(cacheRoot);
        _send = send;
    }

    public void SetRoot(string cacheRoot)
    {
        // A new root means a different cache, so grants from the old one must not carry over.
        _cache = new WeaponCache(cacheRoot);
        _granted.Clear();
    }

    // Flags are trust-sensitive: they are only honoured when this returns true,
    // i.e. the server that listed the weapon is the pinned Login Server.
    public System.Func<bool> TrustFlags { get; set; } = () => false;

    private WeaponFlags Effective(string name, WeaponFlags claimed)
    {
        // Unflagged weapons pass untouched; any claimed flag is zeroed unless TrustFlags approves
        // at the moment of the check.
        if (claimed == WeaponFlags.None || TrustFlags()) return claimed;
        Console.WriteLine($"[weapon] '{name}' claims {claimed} from a server that isn't the pinned Login Server; ignoring the flags.");
        return WeaponFlags.None;
    }

    public bool HandlePacket(IPacket packet)
    {
        switch (packet)
        {
            case WeaponListPacket list: HandleList(list); return true;
            case WeaponScriptPacket script: HandleScript(script); return true;
            // A single grant outside a full list: nothing else in the cache is pruned.
            case WeaponAddPacket add: Reconcile(add.Name, add.Hash, Effective(add.Name, add.Flags)); return true;
            case WeaponNotFoundPacket notFound: Drop(notFound.Name); return true;
            case WeaponRemovePacket remove: Drop(remove.Name); return true;
            default: return false;
        }
    }

    private void HandleList(WeaponListPacket list)
    {
        // The list replaces all grants, so a weapon missing from it stops being granted even if
        // nothing else is called.
        _granted.Clear();
        var listedFlags = new Dictionary<string, WeaponFlags>(StringComparer.OrdinalIgnoreCase);
        // Flags are filtered once here so the prune, the event and Reconcile all see the same
        // values.
        foreach (var (name, _, flags) in list.Weapons) listedFlags[name] = Effective(name, flags);

        foreach (var cached in _cache.CachedNames())
        {
            if (listedFlags.ContainsKey(cached)) continue;
            Console.WriteLine("[weapon] '" + cached + "' no longer exists on the server; deleting cached copy.");
            _cache.Delete(cached);
        }

        // Raised after stale copies are deleted but before any WeaponReady, so subscribers can
        // reset first.
        WeaponListApplied?.Invoke(listedFlags);

        foreach (var (name, hash, _) in list.Weapons) Reconcile(name, hash, listedFlags[name]);
    }

    private void Reconcile(string name, byte[] hash, WeaponFlags flags)
    {
        _granted[name] = flags;
        // Succeeds only when the cached copy matches the listed hash; otherwise the script is
        // requested again.
        if (_cache.TryRead(name, hash, out var js))
        {
            Console.WriteLine("[weapon] '" + name + "' loaded from cache.");
            WeaponReady?.Invoke(name, js, flags);
            return;
        }

        Console.WriteLine("[weapon] '" + name + "' missing or outdated; requesting from server.");
        _send(new WeaponRequestPacket { Name = name });
    }

    private void HandleScript(WeaponScriptPacket script)
    {
        var actual = SHA256.HashData(Encoding.UTF8.GetBytes(script.Js));
        // A script whose text doesn't hash to its stated value is dropped without touching grants
        // or cache.
        if (!actual.AsSpan().SequenceEqual(script.Hash))
        {
            Console.WriteLine("[weapon] '" + script.Name + "' failed hash verification; discarding.");
            return;
        }

        var flags = Effective(script.Name, script.Flags);
        _granted[script.Name] = flags;
        _cache.Write(script.Name, script.Hash, script.Js);
        Console.WriteLine($"[weapon] '{script.Name}' downloaded ({script.Js.Length} chars).");
        WeaponReady?.Invoke(script.Name, script.Js, flags);
    }

    private void Drop(string name)
    {
        // Flags default to None when the name wasn't granted; the cache delete and event still
        // run.
        _granted.Remove(name, out var flags);
        Console.WriteLine("[weapon] '" + name + "' removed by server; deleting cached copy.");
        _cache.Delete(name);
        WeaponRemoved?.Invoke(name, flags);
    }
}

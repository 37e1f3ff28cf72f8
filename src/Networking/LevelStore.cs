/*
 * Sends level and gmap requests to the server and keeps a small cache of decoded levels, keyed
 * case-insensitively by name. Request and RequestGmap send one packet per name and queue later
 * callers as waiters. HandlePacket routes each reply to Complete or CompleteGmap, which remove the
 * pending entry and call every waiter. Cached levels carry the SHA-256 of their decompressed
 * bytes, which Request sends so the server can answer up-to-date. Gmaps are never cached.
 */
using System.IO;
using System.Security.Cryptography;
using GShared.Levels;
using GShared.Networking;
using GShared.Networking.Packets;

namespace GClient.Networking;

/// <summary>
/// Client-side level cache and level/gmap request tracking.  Failing all requests clears the cache.
/// </summary>
public sealed class LevelStore
{
    /// <summary>The gmap blob plus its tileset and segment window parameters.</summary>
    public sealed record GmapInfo(GmapData Map, string TilesetName, int WindowRadius,
        ushort SegWidth, ushort SegHeight);

    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Store evicts from the front of _cacheOrder until at most 20 names remain, so storing a 21st
    /// distinct level evicts the least recently stored one.
    /// </summary>
    private const int CacheCap = 20;

    private readonly Action<IPacket> _send;
    private readonly Dictionary<string, PendingRequest> _pending = new();
    private readonly Dictionary<string, List<Action<GmapInfo?>>> _pendingGmaps = new();
    private readonly Dictionary<string, CacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names in least-to-most recently stored order, kept in step with _cache and compared
    /// case-insensitively to match its comparer.
    /// </summary>
    private readonly List<string> _cacheOrder = [];

    public LevelStore(Action<IPacket> send) => _send = send;

    public void RequestGmap(string gmapName, Action<GmapInfo?> onReady)
    {
        // Only the first caller for a name sends a request; later callers wait for the same
        // CompleteGmap.
        if (_pendingGmaps.TryGetValue(gmapName, out var waiters))
        {
            waiters.Add(onReady);
            return;
        }
        _pendingGmaps[gmapName] = [onReady];
        _send(new GmapRequestPacket { Name = gmapName });
    }

    /// <summary>
    /// Asks the server for a level. A cached copy is never used without the server: its hash goes
    /// with the request, and the server answers up-to-date (the cached copy is delivered) or with
    /// fresh data. Callbacks get null when the level cannot be had.
    /// </summary>
    public void Request(string levelName, Action<LevelData?, string?> onReady)
    {
        // Like gmaps, a request in flight for the same name only gains another waiter.
        if (_pending.TryGetValue(levelName, out var inFlight))
        {
            inFlight.Callbacks.Add(onReady);
            return;
        }
        // Entries whose last validation is over five minutes old are pruned before the lookup, so
        // their hash is not offered.
        PruneExpired();
        // The entry is captured here, so an up-to-date reply can still deliver it if Store evicts
        // it while the request is in flight.
        var pending = new PendingRequest { Cached = _cache.GetValueOrDefault(levelName) };
        pending.Callbacks.Add(onReady);
        _pending[levelName] = pending;
        _send(new LevelRequestPacket { Name = levelName, CachedHash = pending.Cached?.Hash ?? [] });
    }

    /// <summary>Handles the level/gmap transfer packets; returns false for packets this store doesn't own.</summary>
    public bool HandlePacket(IPacket packet)
    {
        switch (packet)
        {
            case LevelDataPacket data:
                LevelData? level = null;
                try
                {
                    // The checked cast throws OverflowException for a RawSize above int.MaxValue,
                    // which the filter below handles like a corrupt stream.
                    byte[] raw = LevelCodec.Decompress(data.DeflatedData, checked((int)data.RawSize));
                    level = LevelCodec.Decode(raw);
                    // The hash covers the decompressed bytes, the same value a later Request sends
                    // as CachedHash.
                    Store(data.Name, new CacheEntry
                    {
                        Data = level,
                        Hash = SHA256.HashData(raw),
                        ValidatedUtc = DateTime.UtcNow,
                    });
                }
                catch (Exception ex) when (ex is InvalidDataException or OverflowException)
                {
                    Console.WriteLine($"[levels] Failed to decode '{data.Name}': {ex.Message}");
                }
                // Waiters are completed even when decoding failed, and then get a null level and a
                // null tileset.
                Complete(data.Name, level, level is null ? null : data.TilesetName);
                return true;

            case LevelUpToDatePacket uptodate:
                // Only the entry captured at request time can be delivered; without one, waiters
                // get null.
                var cached = _pending.TryGetValue(uptodate.Name, out var pending) ? pending.Cached : null;
                if (cached is not null)
                {
                    cached.ValidatedUtc = DateTime.UtcNow;
                    // Re-storing moves the name to the most recent end of _cacheOrder, or re-adds
                    // it if it was evicted meanwhile.
                    Store(uptodate.Name, cached);
                }
                Complete(uptodate.Name, cached?.Data, cached is null ? null : uptodate.TilesetName);
                return true;

            case GmapDataPacket gmap:
                GmapInfo? info = null;
                try
                {
                    byte[] raw = LevelCodec.Decompress(gmap.DeflatedData, checked((int)gmap.RawSize));
                    info = new GmapInfo(GmapCodec.Decode(raw), gmap.TilesetName,
                        gmap.WindowRadius, gmap.SegWidth, gmap.SegHeight);
                }
                catch (Exception ex) when (ex is InvalidDataException or OverflowException)
                {
                    Console.WriteLine($"[gmap] Failed to decode '{gmap.Name}': {ex.Message}");
                }
                CompleteGmap(gmap.Name, info);
                return true;

            // One reply serves both kinds of request, so level and gmap waiters for the name both
            // get null and any cached copy is dropped.
            case LevelNotFoundPacket notFound:
                Drop(notFound.Name);
                Complete(notFound.Name, null, null);
                CompleteGmap(notFound.Name, null);
                return true;

            default:
                return false;
        }
    }

    public void FailAll()
    {
        _cache.Clear();
        _cacheOrder.Clear();
        // Keys are copied first because Complete removes entries from the dictionary being
        // enumerated.
        foreach (var name in new List<string>(_pending.Keys)) Complete(name, null, null);
        foreach (var name in new List<string>(_pendingGmaps.Keys)) CompleteGmap(name, null);
    }

    private void Complete(string levelName, LevelData? level, string? tilesetName)
    {
        // The entry is removed before the callbacks run, so a callback that requests the same name
        // starts a fresh request.
        if (!_pending.Remove(levelName, out var pending)) return;
        foreach (var callback in pending.Callbacks) callback(level, tilesetName);
    }

    private void Store(string levelName, CacheEntry entry)
    {
        _cache[levelName] = entry;
        Touch(levelName);
        while (_cacheOrder.Count > CacheCap)
        {
            _cache.Remove(_cacheOrder[0]);
            _cacheOrder.RemoveAt(0);
        }
    }

    private void Touch(string levelName)
    {
        int index = _cacheOrder.FindIndex(n => string.Equals(n, levelName, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) _cacheOrder.RemoveAt(index);
        _cacheOrder.Add(levelName);
    }

    private void Drop(string levelName)
    {
        if (_cache.Remove(levelName))
            _cacheOrder.RemoveAll(n => string.Equals(n, levelName, StringComparison.OrdinalIgnoreCase));
    }
    private void PruneExpired()
    {
        var cutoff = DateTime.UtcNow - CacheTtl;
        // Walking backwards keeps RemoveAt from shifting entries not yet visited.
        for (int i = _cacheOrder.Count - 1; i >= 0; i--)
        {
            if (_cache.TryGetValue(_cacheOrder[i], out var entry) && entry.ValidatedUtc < cutoff)
            {
                _cache.Remove(_cacheOrder[i]);
                _cacheOrder.RemoveAt(i);
            }
        }
    }

    private void CompleteGmap(string gmapName, GmapInfo? gmap)
    {
        if (!_pendingGmaps.Remove(gmapName, out var waiters)) return;
        foreach (var waiter in waiters) waiter(gmap);
    }

    private sealed class CacheEntry
    {
        public required LevelData Data;
        public required byte[] Hash;
        public DateTime ValidatedUtc;
    }

    private sealed class PendingRequest
    {
        public CacheEntry? Cached;
        public readonly List<Action<LevelData?, string?>> Callbacks = new();
    }
}

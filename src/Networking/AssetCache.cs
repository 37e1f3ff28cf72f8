/*
 * Keeps a local directory of server-provided assets and fetches missing or stale ones over the
 * packet connection. Request checks the disk, records a PendingRequest keyed by name and sends the
 * hash of any cached copy. HandlePacket routes the server's reply either to an immediate
 * completion or through BeginTransfer, chunk writes and FinishTransfer, which checks the hash
 * before moving the file into place. Every path that ends a pending request goes through Complete,
 * which fires all callbacks queued for that name. The pending and transfer maps are shared by
 * these methods with no locking, and FailAll empties both when the connection or root changes.
 */
using System.Security.Cryptography;
using GShared.Networking;
using GShared.Networking.Packets;

namespace GClient.Networking;

public sealed class AssetCache
{
    /// <summary>
    /// Keyed by the name exactly as the caller passed it, so a server reply must carry that same
    /// name for Complete to find the entry.
    /// </summary>
    private readonly Dictionary<string, PendingRequest> _pending = [];
    /// <summary>
    /// In-progress downloads, keyed by the transfer id from AssetBeginPacket.
    /// </summary>
    private readonly Dictionary<uint, Transfer> _transfers = [];
    /// <summary>
    /// Maps each manifest asset name to itself; FindDefault turns backslashes into forward slashes
    /// before looking up here.
    /// </summary>
    private readonly Dictionary<string, string> _defaultsByName =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a bare file name to the first manifest entry with that file name; TryAdd keeps the
    /// earlier entry when two share a file name.
    /// </summary>
    private readonly Dictionary<string, string> _defaultsByFileName =
        new(StringComparer.Ordinal);
    private readonly Action<IPacket> _send;
    /// <summary>
    /// Held as a full path so the prefix checks in TryGetCachePath compare like with like.
    /// </summary>
    private string _cacheRoot;
    /// <summary>
    /// The cache root at the time of the last manifest sync; null until a manifest arrives.
    /// </summary>
    private string? _defaultsRoot;

    public AssetCache(string cacheRoot, Action<IPacket> send)
    {
        _cacheRoot = Path.GetFullPath(cacheRoot);
        _send = send;
        Directory.CreateDirectory(_cacheRoot);
    }

    public string Root => _cacheRoot;

    public void SetRoot(string cacheRoot)
    {
        // Pending requests and part files belong to the old root, so they are failed and deleted
        // before switching.
        FailAll();
        _cacheRoot = Path.GetFullPath(cacheRoot);
        Directory.CreateDirectory(_cacheRoot);
    }

    /// <summary>
    /// Returns the cached path for an asset, or null, without contacting
    /// the server.
    /// </summary>
    public static string? FindCached(string cacheRoot, string assetName)
    {
        // Blank names and rooted names return null.
        if (string.IsNullOrWhiteSpace(assetName) || Path.IsPathRooted(assetName)) return null;
        var root = Path.GetFullPath(cacheRoot);
        if (!Directory.Exists(root)) return null;
        // A name with no separator is matched by file name anywhere under the root, taking the
        // first hit in enumeration order; 'logo.png' can match 'ui/logo.png'.
        if (!assetName.Contains(PathSeparators[0])
            && !assetName.Contains(PathSeparators[1]))
        {
            return Directory.EnumerateFiles(
                    root, "*", SearchOption.AllDirectories)
                .FirstOrDefault(path => string.Equals(
                    Path.GetFileName(path),
                    assetName,
                    StringComparison.Ordinal));
        }

        var candidate = Path.GetFullPath(Path.Combine(root, assetName));
        // The trailing separator in the prefix rejects both '..' escapes and sibling folders, such
        // as root '/cache' against '/cache2/x'.
        return candidate.StartsWith(root + Path.DirectorySeparatorChar,
                   StringComparison.Ordinal)
            && File.Exists(candidate)
                ? candidate
                : null;
    }

    /// <summary>
    /// Requests an asset by name. Calls <paramref name="onReady"/> with
    /// the cached path when the asset is up to date, the downloaded path
    /// after a transfer, a default asset's path when the server does not
    /// have it, or null when unavailable or when the request fails.
    /// Concurrent requests for the same name share one round trip.
    /// </summary>
    public void Request(
        string assetName,
        AssetCategory category,
        Action<string?> onReady)
    {
        // A name already in flight only queues the callback, so three simultaneous requests send
        // one packet and later get three callbacks.
        if (_pending.TryGetValue(assetName, out var pending))
        {
            pending.Callbacks.Add(onReady);
            return;
        }

        if (string.IsNullOrWhiteSpace(assetName)
            || Path.IsPathRooted(assetName))
        {
            onReady(null);
            return;
        }

        string? path;
        // Bare file names are searched through the whole cache; names with a separator must
        // resolve inside the root, or the request fails at once without being recorded.
        if (!assetName.Contains('/') && !assetName.Contains('\\'))
        {
            path = FindCachedByFileName(assetName);
        }
        else if (TryGetCachePath(assetName, out var cached))
        {
            path = File.Exists(cached) ? cached : null;
        }
        else
        {
            onReady(null);
            return;
        }
        // The cached path is stored so an up-to-date reply can hand it back without another disk
        // search.
        var pendingRequest = new PendingRequest { CachedPath = path };
        pendingRequest.Callbacks.Add(onReady);
        _pending[assetName] = pendingRequest;

        // An empty hash is sent when nothing is cached locally, otherwise the SHA-256 of the
        // cached file.
        var hash = Array.Empty<byte>();
        if (path is not null)
        {
            using var stream = File.OpenRead(path);
            hash = SHA256.HashData(stream);
        }

        _send(new AssetRequestPacket
        {
            Name = assetName,
            CachedHash = hash,
            Category = category,
        });
    }

    /// <summary>
    /// Handles an incoming asset packet. Returns false when the packet
    /// does not belong to the asset system.
    /// </summary>
    public bool HandlePacket(IPacket packet)
    {
        switch (packet)
        {
            case AssetUpToDatePacket upToDate:
            {
                // Up-to-date means the copy found in Request stands, so its stored path is
                // returned.
                var path = _pending.TryGetValue(upToDate.Name, out var pending)
                    ? pending.CachedPath
                    : null;
                Complete(upToDate.Name, path);
                return true;
            }

            case AssetNotFoundPacket notFound:
                Complete(notFound.Name, FindDefault(notFound.Name));
                return true;

            case DefaultAssetManifestPacket manifest:
                SyncDefaults(manifest);
                return true;

            case AssetBeginPacket begin:
                BeginTransfer(begin);
                return true;

            case AssetChunkPacket chunk:
                // Chunks for unknown transfer ids, for instance after FailAll, are consumed and
                // dropped.
                if (_transfers.TryGetValue(chunk.TransferId, out var transfer))
                {
                    // Writing and hashing in the same pass lets FinishTransfer check the hash
                    // without rereading the file.
                    transfer.TempFile.Write(chunk.Data);
                    transfer.Hasher.AppendData(chunk.Data);
                }
                return true;

            case AssetCompletePacket complete:
                FinishTransfer(complete.TransferId);
                return true;
        }
        return false;
    }

    private void SyncDefaults(DefaultAssetManifestPacket manifest)
    {
        // Records the root the defaults are fetched into and replaces any earlier manifest rather
        // than merging with it.
        _defaultsRoot = _cacheRoot;
        _defaultsByName.Clear();
        _defaultsByFileName.Clear();
        foreach (var (assetName, category) in manifest.Assets)
        {
            // Names that would resolve outside the cache are skipped.
            if (!TryGetCachePath(assetName, out _)) continue;
            _defaultsByName[assetName] = assetName;
            _defaultsByFileName.TryAdd(Path.GetFileName(assetName), assetName);
            // Each default is requested with a no-op callback so it is downloaded or checked into
            // the current root.
            Request(assetName, category, _ => { });
        }
    }

    private string? FindDefault(string assetName)
    {
        // Returns null when no manifest has been synced or when the cache root still equals the
        // root recorded at sync time.
        if (_defaultsRoot is null || _defaultsRoot == _cacheRoot) return null;
        // An exact name match is tried before a bare file-name match; 'a\b.png' first tries
        // 'a/b.png', then 'b.png'.
        if (!_defaultsByName.TryGetValue(assetName.Replace('\\', '/'), out var resolved)
            && !_defaultsByFileName.TryGetValue(Path.GetFileName(assetName), out resolved))
        {
            return null;
        }
        var candidate = Path.GetFullPath(Path.Combine(_defaultsRoot, resolved));
        return candidate.StartsWith(
                   _defaultsRoot + Path.DirectorySeparatorChar,
                   StringComparison.Ordinal)
            && File.Exists(candidate)
                ? candidate
                : null;
    }

    private void BeginTransfer(AssetBeginPacket begin)
    {
        // ResolvedName picks the location on disk, while Name is kept to complete the pending
        // request it answers.
        if (!TryGetCachePath(begin.ResolvedName, out var cachePath)) return;
        // The transfer id in the part name keeps two transfers to the same path from sharing one
        // file.
        var temp = $"{cachePath}.{begin.TransferId}.part";
        Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
        _transfers[begin.TransferId] = new Transfer
        {
            Name = begin.Name,
            CachePath = cachePath,
            ExpectedHash = begin.Hash,
            TempFile = File.Create(temp),
            Hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256),
        };
    }

    private void FinishTransfer(uint transferId)
    {
        // Unknown ids are ignored.
        if (!_transfers.Remove(transferId, out var transfer)) return;
        var temp = transfer.TempFile.Name;
        // The stream is closed before the move so every written byte is flushed to the part file.
        transfer.TempFile.Dispose();
        var actual = transfer.Hasher.GetHashAndReset();
        transfer.Hasher.Dispose();

        if (actual.AsSpan().SequenceEqual(transfer.ExpectedHash))
        {
            // Overwrite replaces the stale cached copy whose hash did not match the server's.
            File.Move(temp, transfer.CachePath, overwrite: true);
            Complete(transfer.Name, transfer.CachePath);
        }
        else
        {
            Console.WriteLine($"[assets] Hash mismatch for " +
                              $"'{transfer.Name}', discarding.");
            // A mismatched part file is deleted and the request fails with null rather than
            // keeping a corrupt copy.
            File.Delete(temp);
            Complete(transfer.Name, null);
        }
    }

    /// <summary>Fails every in-flight request (connection lost).</summary>
    public void FailAll()
    {
        foreach (var transfer in _transfers.Values)
        {
            var temp = transfer.TempFile.Name;
            transfer.TempFile.Dispose();
            transfer.Hasher.Dispose();
            // Delete errors are swallowed so one stuck file does not stop the rest of the cleanup.
            try { File.Delete(temp); } catch (IOException) { }
        }
        _transfers.Clear();
        // The keys are copied first because Complete removes entries from _pending during the
        // loop.
        foreach (var name in new List<string>(_pending.Keys))
            Complete(name, null);
    }

    private void Complete(string assetName, string? path)
    {
        // Removing before invoking means a callback that requests the same name again starts a new
        // round trip instead of joining this finished one.
        if (!_pending.Remove(assetName, out var pending)) return;
        foreach (var callback in pending.Callbacks) callback(path);
    }

    /// <summary>
    /// State for one download; its stream and running hash are disposed by FinishTransfer or
    /// FailAll.
    /// </summary>
    private sealed class Transfer
    {
        public required string Name;
        public required string CachePath;
        public required byte[] ExpectedHash;
        public required FileStream TempFile;
        public required IncrementalHash Hasher;
    }

    /// <summary>
    /// Every callback in Callbacks receives the same final path, in the order the callbacks were
    /// added.
    /// </summary>
    private sealed class PendingRequest
    {
        public string? CachedPath;
        public readonly List<Action<string?>> Callbacks = [];
    }

    private static readonly char[] PathSeparators = ['/', '\\'];

    /// <summary>
    /// Walks the whole cache tree on each call, so the cost grows with the number of cached files.
    /// </summary>
    private string? FindCachedByFileName(string fileName)
        => Directory.EnumerateFiles(
                _cacheRoot, "*", SearchOption.AllDirectories)
            .FirstOrDefault(path =>
                string.Equals(Path.GetFileName(path),
                    fileName,
                    StringComparison.Ordinal));

    /// <summary>
    /// Turns a relative asset name into a full path under the current root, failing for blank,
    /// rooted or escaping names; 'maps/a.bin' gives root/maps/a.bin, while '../x' fails.
    /// </summary>
    private bool TryGetCachePath(string assetName, out string cachePath)
    {
        cachePath = "";
        if (string.IsNullOrWhiteSpace(assetName) || Path.IsPathRooted(assetName))
        {
            return false;
        }
        var candidate = Path.GetFullPath(Path.Combine(_cacheRoot, assetName));
        if (!candidate.StartsWith(
                _cacheRoot + Path.DirectorySeparatorChar,
                StringComparison.Ordinal))
        {
            return false;
        }
        cachePath = candidate;
        return true;
    }
}

using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GShared.Networking.Packets;

namespace GClient.Networking;

/// <summary>
/// Client-side mirror of the server's collections: an in-memory mirror per (name, scope) with a
/// version, filled by snapshots, deltas and fetch results.  Mirrors are restored from the
/// account's disk cache at session start (inactive until revalidated) and persisted debounced.
/// </summary>
public sealed class CollectionCache
{
    private readonly Dictionary<(string Name, string Scope), Mirror> _mirrors = new();
    private static readonly List<string> EmptyKeys = new();
    private string _cachePath = "";
    private bool _dirty;
    private long _lastSaveMs;
    private const long SaveIntervalMs = 1000;

    /// <summary>Start a session: load this account's disk cache.  Loaded mirrors start inactive
    /// until the server revalidates them.</summary>
    public void BeginSession(string cacheRoot, string host, int port, string account)
    {
        // Mirrors from a previous account or server must not leak into this session, so the map is
        // emptied before the path is even built.
        _mirrors.Clear();
        // Host, port and account are each sanitized into single path segments, so one file exists
        // per account per server; the account is lowercased first, so accounts differing only in
        // case share a file.
        _cachePath = Path.Join(cacheRoot, "collections",
            Sanitize($"{host}_{port}"), Sanitize(account.ToLowerInvariant()) + ".json");
        _dirty = false;
        if (!File.Exists(_cachePath)) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(_cachePath));
            foreach (var entry in doc.RootElement.EnumerateArray())
            {
                var mirror = new Mirror
                {
                    Version = entry.GetProperty("version").GetUInt64(),
                    Active = false,       // nothing served until revalidated this session
                    CacheMode = entry.TryGetProperty("cache", out var cm) && cm.GetBoolean(),
                };
                foreach (var record in entry.GetProperty("records").EnumerateObject())
                    mirror.Records[record.Name] = record.Value.GetRawText();
                // A later entry with the same name and scope overwrites an earlier one.
                _mirrors[(entry.GetProperty("name").GetString()!,
                          entry.GetProperty("scope").GetString()!)] = mirror;
            }
        }
        catch (Exception ex)
        {
            // Any malformed entry discards the whole file rather than keeping a partial set, so
            // the session starts with no mirrors at all.
            Console.WriteLine($"[collections] cache read failed ({ex.Message}); starting cold-less.");
            // Entries parsed before the failure were already inserted and must be removed again.
            _mirrors.Clear();
        }
    }

    /// <summary>Every known mirror with its version, materialized; cached-mode mirrors also list
    /// their record keys.</summary>
    public IEnumerable<(string Name, string Scope, ulong Version, bool CacheMode, List<string> Keys)>
        CachedAnnouncements =>
        _mirrors.Select(m => (m.Key.Name, m.Key.Scope, m.Value.Version, m.Value.CacheMode,
            m.Value.CacheMode ? m.Value.Records.Keys.ToList() : EmptyKeys)).ToList();

    /// <summary>The Active mirrors, materialized (callers may drop while iterating).</summary>
    public IEnumerable<(string Name, string Scope)> ActiveMirrors =>
        _mirrors.Where(m => m.Value.Active).Select(m => m.Key).ToList();

    /// <summary>Object-JSON of a mirror's records, or "{}" when there are none.</summary>
    public string RecordsJsonFor(string name, string scope)
    {
        if (!_mirrors.TryGetValue((name, scope), out var mirror) || mirror.Records.Count == 0)
            return "{}";
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var (key, json) in mirror.Records)
            {
                writer.WritePropertyName(key);
                writer.WriteRawValue(json);
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public void LoadSnapshot(CollectionSnapshotPacket snapshot)
    {
        var mirror = MirrorFor(snapshot.Collection, snapshot.Scope);
        mirror.Version = snapshot.Version;
        mirror.Active = true;
        mirror.CacheMode = false;
        mirror.Records.Clear();
        foreach (var (key, json) in snapshot.Records)
            mirror.Records[key] = json;
        MarkDirty();
    }

    /// <summary>Apply a delta.  Returns true when the mirror was not active before.</summary>
    public bool ApplyDelta(CollectionDeltaPacket delta)
    {
        var mirror = MirrorFor(delta.Collection, delta.Scope);
        // Computed before Active is set, so the caller learns whether this delta is what brought
        // the mirror online.
        bool activated = !mirror.Active;
        mirror.Active = true;
        mirror.Version = delta.Version;
        foreach (var op in delta.Ops)
        {
            switch (op.Kind)
            {
                case CollectionOpKind.Put: mirror.Records[op.Key] = op.Json!; break;
                case CollectionOpKind.Update:
                    // Update merges into the existing record and Put replaces it; with no existing
                    // record the patch becomes the whole record.
                    mirror.Records[op.Key] = MergePatch(
                        mirror.Records.TryGetValue(op.Key, out var existing) ? existing : null, op.Json!);
                    break;
                case CollectionOpKind.Remove: mirror.Records.Remove(op.Key); break;
            }
        }
        MarkDirty();
        return activated;
    }

    /// <summary>A server fetch result (full or patch from our versions) → applied over the mirror's records.</summary>
    public void ApplyFetchResult(CollectionFetchResultPacket result)
    {
        var mirror = MirrorFor(result.Collection, result.Scope);
        // The result is a patch over the mirror's records: a mirror restored from disk holds the
        // version it announced, and a new one holds none, so the result is its full set.
        mirror.Active = true;
        mirror.CacheMode = true;   // fetched from the server ⇒ cached (full entry or patch-over)
        mirror.Version = result.Version;
        foreach (var (key, json) in result.Records)
            mirror.Records[key] = json;
        MarkDirty();
    }

    /// <summary>Activate a mirror at its cached version (the up-to-date answer) — the cached copy
    /// IS current.</summary>
    public void ActivateUpToDate(CollectionUpToDatePacket upToDate)
    {
        // No MarkDirty here: only the version and the in-memory Active flag change, and a
        // version-only change waits for the next save triggered by other data.
        var mirror = MirrorFor(upToDate.Collection, upToDate.Scope);
        mirror.Version = upToDate.Version;
        mirror.Active = true;
    }

    /// <summary>Shallow merge of an object JSON body: each top-level patch field is assigned over
    /// the existing object.  A missing or non-object existing/patch value takes the patch wholesale.</summary>
    private static string MergePatch(string? existingJson, string fieldsJson)
    {
        if (existingJson == null) return fieldsJson;
        // Either side failing to be an object means the patch replaces the record wholesale; a
        // patch that is not valid JSON throws out of ApplyDelta.
        if (JsonNode.Parse(existingJson) is not JsonObject existingObj ||
            JsonNode.Parse(fieldsJson) is not JsonObject patch)
            return fieldsJson;
        foreach (var (key, value) in patch)
            existingObj[key] = value?.DeepClone();
        return existingObj.ToJsonString();           // the node tree holds clones — no reparse needed
    }

    public void Drop(string name, string scope)
    {
        // The mirror and its records are kept, so it is still saved and still announced with its
        // version; it stops being listed as active.
        if (_mirrors.TryGetValue((name, scope), out var mirror)) mirror.Active = false;
    }

    /// <summary>Debounced persist.</summary>
    public void SaveIfDue()
    {
        // Example: after a save at tick 5000, changes at 5200 and 5900 are held until the first
        // call at tick 6000 or later.
        if (!_dirty || Environment.TickCount64 - _lastSaveMs < SaveIntervalMs) return;
        Save();
    }

    /// <summary>End of session: flush if anything is unsaved.  The mirrors are dropped — the next
    /// BeginSession re-seeds them from the account's own disk cache.</summary>
    public void EndSession()
    {
        // A pending change is flushed immediately regardless of the debounce window.
        if (_dirty) Save();
        _mirrors.Clear();
        _cachePath = "";
        _dirty = false;
    }

    private void Save()
    {
        // With no session path, the dirty flag is still cleared below, so those changes are never
        // written.
        if (_cachePath.Length == 0) return;   // logged out / never connected
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartArray();
                foreach (var (key, mirror) in _mirrors)
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", key.Name);
                    writer.WriteString("scope", key.Scope);
                    writer.WriteNumber("version", mirror.Version);
                    if (mirror.CacheMode) writer.WriteBoolean("cache", true);
                    writer.WriteStartObject("records");
                    foreach (var (recordKey, json) in mirror.Records)
                    {
                        writer.WritePropertyName(recordKey);
                        writer.WriteRawValue(json);
                    }
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            // The temporary file sits beside the target so the move is a rename on the same
            // volume.
            var tmp = _cachePath + ".tmp";   // write-then-replace: a crash mid-write can't corrupt
            File.WriteAllBytes(tmp, stream.ToArray());
            File.Move(tmp, _cachePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[collections] cache write failed: {ex.Message}");
        }
        // Cleared even when the write failed, so a failing disk is retried only after the next
        // change.
        _dirty = false;
        _lastSaveMs = Environment.TickCount64;
    }

    private Mirror MirrorFor(string name, string scope)
    {
        if (!_mirrors.TryGetValue((name, scope), out var mirror))
            _mirrors[(name, scope)] = mirror = new Mirror();
        return mirror;
    }

    private void MarkDirty()
    {
        _dirty = true;
        // Without this, a zero save time would make the first change save at once instead of after
        // a full interval.
        if (_lastSaveMs == 0) _lastSaveMs = Environment.TickCount64;  // first write arms the debounce clock
    }

    private static string Sanitize(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
            sb.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_');
        // An empty input still yields a non-empty path segment.
        return sb.Length > 0 ? sb.ToString() : "_";
    }

    private sealed class Mirror
    {
        public ulong Version;
        public bool Active;
        public bool CacheMode;   // record keys are announced alongside the version
        public readonly Dictionary<string, string> Records = new();
    }
}

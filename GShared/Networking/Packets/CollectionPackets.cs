namespace GShared.Networking.Packets;

/// <summary>The values reach scripts as numbers: 0 set, 1 merge, 2 delete.</summary>
public enum CollectionOpKind
{
    Put = 0,
    Update = 1,
    Remove = 2,
}

/// <summary>One change to a record; Json is the record (Put) or the fields to merge (Update), null for Remove.</summary>
public sealed class CollectionOp
{
    public CollectionOpKind Kind { get; set; }
    public string Key { get; set; } = "";
    public string? Json { get; set; }
}

/// <summary>Server → client: every record of a collection scope, key → record JSON.</summary>
public sealed class CollectionSnapshotPacket : IPacket
{
    public string Collection { get; set; } = "";
    public string Scope { get; set; } = "";
    public ulong Version { get; set; }
    public Dictionary<string, string> Records { get; set; } = [];
}

public sealed class CollectionDeltaPacket : IPacket
{
    public string Collection { get; set; } = "";
    public string Scope { get; set; } = "";
    public ulong Version { get; set; }
    public List<CollectionOp> Ops { get; set; } = [];
}

/// <summary>Server → client: the client's cached copy at Version is current.</summary>
public sealed class CollectionUpToDatePacket : IPacket
{
    public string Collection { get; set; } = "";
    public string Scope { get; set; } = "";
    public ulong Version { get; set; }
}

/// <summary>
/// Client → server after login, one per cached mirror: its version and, for a cached-mode mirror,
/// the keys it holds.
/// </summary>
public sealed class CollectionAnnouncePacket : IPacket
{
    public string Collection { get; set; } = "";
    public string Scope { get; set; } = "";
    public ulong Version { get; set; }
    public bool CacheMode { get; set; }
    public List<string> Keys { get; set; } = [];
}

/// <summary>Server → client: the client no longer follows this collection scope.</summary>
public sealed class CollectionDropPacket : IPacket
{
    public string Collection { get; set; } = "";
    public string Scope { get; set; } = "";
}

/// <summary>Client → server: a script's fetch of some records by key.</summary>
public sealed class CollectionFetchPacket : IPacket
{
    public uint RequestId { get; set; }
    public string Collection { get; set; } = "";
    public List<string> Keys { get; set; } = [];
}

public sealed class CollectionFetchResultPacket : IPacket
{
    public uint RequestId { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string Collection { get; set; } = "";
    public string Scope { get; set; } = "";
    public ulong Version { get; set; }
    public Dictionary<string, string> Records { get; set; } = [];
    public List<string> Missing { get; set; } = [];
}

/// <summary>Client → server: a script's query; ParamsJson holds the values the Where text refers to.</summary>
public sealed class CollectionQueryPacket : IPacket
{
    public uint RequestId { get; set; }
    public string Collection { get; set; } = "";
    public string Scope { get; set; } = "";
    public string Where { get; set; } = "";
    public string ParamsJson { get; set; } = "[]";
    public int Limit { get; set; }
    public int Offset { get; set; }
}

/// <summary>Server → client: the matching records in order, key → record JSON.</summary>
public sealed class CollectionQueryResultPacket : IPacket
{
    public uint RequestId { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public List<KeyValuePair<string, string>> Records { get; set; } = [];
}

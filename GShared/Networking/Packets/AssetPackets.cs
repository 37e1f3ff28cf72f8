namespace GShared.Networking.Packets;

/// <summary>Client → server. CachedHash is the SHA-256 of the cached copy, empty when there is none.</summary>
public sealed class AssetRequestPacket : IPacket
{
    public string Name { get; set; } = "";
    public byte[] CachedHash { get; set; } = [];
    public AssetCategory Category { get; set; }
}

public sealed class AssetUpToDatePacket : IPacket
{
    public string Name { get; set; } = "";
}

public sealed class AssetNotFoundPacket : IPacket
{
    public string Name { get; set; } = "";
}

/// <summary>Server → client: assets that stand in for ones another server lacks.</summary>
public sealed class DefaultAssetManifestPacket : IPacket
{
    public List<DefaultAsset> Assets { get; set; } = [];
}

public sealed record DefaultAsset(string Name, AssetCategory Category);

/// <summary>
/// Server → client: a transfer of the requested Name starts. ResolvedName is the path under the
/// cache root; Hash is the SHA-256 of the whole file.
/// </summary>
public sealed class AssetBeginPacket : IPacket
{
    public uint TransferId { get; set; }
    public string Name { get; set; } = "";
    public string ResolvedName { get; set; } = "";
    public byte[] Hash { get; set; } = [];
}

public sealed class AssetChunkPacket : IPacket
{
    public uint TransferId { get; set; }
    public byte[] Data { get; set; } = [];
}

public sealed class AssetCompletePacket : IPacket
{
    public uint TransferId { get; set; }
}

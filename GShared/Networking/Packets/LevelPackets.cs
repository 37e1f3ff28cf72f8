namespace GShared.Networking.Packets;

/// <summary>Client → server. CachedHash is the SHA-256 of the cached raw level, empty when there is none.</summary>
public sealed class LevelRequestPacket : IPacket
{
    public string Name { get; set; } = "";
    public byte[] CachedHash { get; set; } = [];
}

public sealed class GmapRequestPacket : IPacket
{
    public string Name { get; set; } = "";
}

/// <summary>Server → client: an encoded level, deflated; RawSize is its inflated length.</summary>
public sealed class LevelDataPacket : IPacket
{
    public string Name { get; set; } = "";
    public byte[] DeflatedData { get; set; } = [];
    public uint RawSize { get; set; }
    public string TilesetName { get; set; } = "";
}

public sealed class LevelUpToDatePacket : IPacket
{
    public string Name { get; set; } = "";
    public string TilesetName { get; set; } = "";
}

/// <summary>Server → client: an encoded gmap, its member size in tiles and the radius of its loaded window.</summary>
public sealed class GmapDataPacket : IPacket
{
    public string Name { get; set; } = "";
    public byte[] DeflatedData { get; set; } = [];
    public uint RawSize { get; set; }
    public string TilesetName { get; set; } = "";
    public byte WindowRadius { get; set; }
    public ushort SegWidth { get; set; }
    public ushort SegHeight { get; set; }
}

/// <summary>Server → client: no level or gmap of that name.</summary>
public sealed class LevelNotFoundPacket : IPacket
{
    public string Name { get; set; } = "";
}

/// <summary>Server → client: a level (or gmap member) changed on the server.</summary>
public sealed class LevelChangedPacket : IPacket
{
    public string Name { get; set; } = "";
}

public sealed class PaintTilePacket : IPacket
{
    public string LevelName { get; set; } = "";
    public byte Layer { get; set; }
    public ushort X { get; set; }
    public ushort Y { get; set; }
    public ushort TileId { get; set; }
}

/// <summary>Server → client: the player is moved, on its level or to another.</summary>
public sealed class PlayerWarpPacket : IPacket
{
    public string Level { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
}

public sealed class PlayerEnterLevelPacket : IPacket
{
    public string LevelName { get; set; } = "";
    public bool HasSpawn { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
}

/// <summary>Client → server: the player stepped on a level link at this point.</summary>
public sealed class LinkTouchPacket : IPacket
{
    public float X { get; set; }
    public float Y { get; set; }
}

/// <summary>Client → server: a script asked for the current level to be sent again.</summary>
public sealed class UpdateLevelPacket : IPacket
{
}

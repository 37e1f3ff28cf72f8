namespace GShared.Networking.Packets;

public enum ProjectileStopReason
{
    HitActor,
    HitWall,
    HitNpc,
    HitPlayer,
}

/// <summary>Server → client: a shot from (X, Y) at Angle (radians) and Speed (tiles/s) for Lifetime seconds.</summary>
public sealed class ProjectileAddPacket : IPacket
{
    public uint ProjectileId { get; set; }
    public string LevelName { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Angle { get; set; }
    public float Speed { get; set; }
    public float Lifetime { get; set; }
    /// <summary>The shooter's JSON data for the hit scripts; "" means none.</summary>
    public string DataJson { get; set; } = "";
    public string Gan { get; set; } = "";
}

/// <summary>Server → client: a shot ended at (X, Y); HitId is the NPC or player hit.</summary>
public sealed class ProjectileStopPacket : IPacket
{
    public uint ProjectileId { get; set; }
    public ProjectileStopReason Reason { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public uint HitId { get; set; }
}

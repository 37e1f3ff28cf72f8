using GShared.Npcs;
using GShared.Players;

namespace GShared.Networking.Packets;

/// <summary>Which fields an NPC props packet carries.</summary>
[Flags]
public enum NpcPropMask
{
    X = 1,
    Y = 1 << 1,
    Direction = 1 << 2,
    Image = 1 << 3,
    Chat = 1 << 4,
    Head = 1 << 5,
    Body = 1 << 6,
    Ani = 1 << 7,
    Colors = 1 << 8,
    ShowCharacter = 1 << 9,
    Shape = 1 << 10,
    Blocking = 1 << 11,
}

/// <summary>Server → client: an NPC of a level, with its client script and joined classes.</summary>
public sealed class NpcAddPacket : IPacket
{
    public uint NpcId { get; set; }
    public string LevelName { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public string Image { get; set; } = "";
    public string Head { get; set; } = "";
    public string Body { get; set; } = "";
    public PlayerColors Colors { get; set; } = PlayerColors.Default;
    public bool HasShape { get; set; }
    public float ShapeX { get; set; }
    public float ShapeY { get; set; }
    public float ShapeW { get; set; }
    public float ShapeH { get; set; }
    public List<string> JoinedClasses { get; set; } = [];
    public string ClientJs { get; set; } = "";
    public string Ani { get; set; } = "";
    public bool ShowCharacter { get; set; }
    public bool Blocking { get; set; }
    public string Chat { get; set; } = "";
}

/// <summary>Server → client: an NPC changed; only the fields in Mask are meant.</summary>
public sealed class NpcPropsChangedPacket : IPacket
{
    public uint NpcId { get; set; }
    public NpcPropMask Mask { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public Direction Dir { get; set; }
    public string Image { get; set; } = "";
    public string Chat { get; set; } = "";
    public string Head { get; set; } = "";
    public string Body { get; set; } = "";
    public string Ani { get; set; } = "";
    public PlayerColors Colors { get; set; } = PlayerColors.Default;
    public bool ShowCharacter { get; set; }
    public float ShapeX { get; set; }
    public float ShapeY { get; set; }
    public float ShapeW { get; set; }
    public float ShapeH { get; set; }
    public bool Blocking { get; set; }
}

/// <summary>Server → client: an NPC moves to (ToX, ToY) over Duration seconds.</summary>
public sealed class NpcMovePacket : IPacket
{
    public uint NpcId { get; set; }
    public float ToX { get; set; }
    public float ToY { get; set; }
    public float Duration { get; set; }
    public NpcMoveOptions Options { get; set; }
    public NpcMoveMode Mode { get; set; }
}

public sealed class NpcMoveStopPacket : IPacket
{
    public uint NpcId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
}

public sealed class NpcRemovePacket : IPacket
{
    public uint NpcId { get; set; }
}

/// <summary>Server → client: an action for one NPC's client script; ParamsJson is a JSON array.</summary>
public sealed class NpcTriggerClientPacket : IPacket
{
    public uint NpcId { get; set; }
    public string Action { get; set; } = "";
    public string ParamsJson { get; set; } = "[]";
}

/// <summary>Client → server: triggers an action on the NPCs at a point; ParamsJson is a JSON array.</summary>
public sealed class NpcTriggerActionPacket : IPacket
{
    public float X { get; set; }
    public float Y { get; set; }
    public string Action { get; set; } = "";
    public string ParamsJson { get; set; } = "[]";
}

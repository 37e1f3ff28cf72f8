namespace GShared.Networking.Packets;

/// <summary>What joined or left a class: an NPC, or a weapon's server side.</summary>
public enum ClassTargetKind
{
    Npc,
    ServerSide,
}

/// <summary>Server → client: the classes of this server, each with the SHA-256 of its script.</summary>
public sealed class ClassListPacket : IPacket
{
    public List<ClassEntry> Classes { get; set; } = [];
}

public sealed record ClassEntry(string Name, byte[] Hash);

public sealed class ClassScriptPacket : IPacket
{
    public string Name { get; set; } = "";
    public string Js { get; set; } = "";
    public byte[] Hash { get; set; } = [];
}

public sealed class ClassNotFoundPacket : IPacket
{
    public string Name { get; set; } = "";
}

public sealed class ClassRequestPacket : IPacket
{
    public string Name { get; set; } = "";
}

/// <summary>Server → client: an NPC (NpcId) or a weapon (WeaponName) joined a class.</summary>
public sealed class ClassJoinPacket : IPacket
{
    public ClassTargetKind TargetKind { get; set; }
    public string WeaponName { get; set; } = "";
    public string ClassName { get; set; } = "";
    public uint NpcId { get; set; }
}

public sealed class ClassLeavePacket : IPacket
{
    public ClassTargetKind TargetKind { get; set; }
    public string WeaponName { get; set; } = "";
    public string ClassName { get; set; } = "";
    public uint NpcId { get; set; }
}

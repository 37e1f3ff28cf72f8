namespace GShared.Networking.Packets;

/// <summary>
/// What a weapon may do beyond an ordinary game weapon. Any flag makes it a System weapon run by
/// the Login Server's runtime; clients honour flags only from the pinned Login Server.
/// </summary>
[Flags]
public enum WeaponFlags
{
    None = 0,
    System = 1,
    /// <summary>Stays loaded after the Login Server connection ends.</summary>
    Persistent = 2,
}

/// <summary>Server → client: exactly the weapons the player has, each with the SHA-256 of its script.</summary>
public sealed class WeaponListPacket : IPacket
{
    public List<WeaponEntry> Weapons { get; set; } = [];
}

public sealed record WeaponEntry(string Name, byte[] Hash, WeaponFlags Flags);

/// <summary>Server → client: a weapon's script; Hash is the SHA-256 of the UTF-8 Js.</summary>
public sealed class WeaponScriptPacket : IPacket
{
    public string Name { get; set; } = "";
    public string Js { get; set; } = "";
    public byte[] Hash { get; set; } = [];
    public WeaponFlags Flags { get; set; }
}

/// <summary>Server → client: one more weapon, outside a full list.</summary>
public sealed class WeaponAddPacket : IPacket
{
    public string Name { get; set; } = "";
    public byte[] Hash { get; set; } = [];
    public WeaponFlags Flags { get; set; }
}

public sealed class WeaponNotFoundPacket : IPacket
{
    public string Name { get; set; } = "";
}

public sealed class WeaponRemovePacket : IPacket
{
    public string Name { get; set; } = "";
}

public sealed class WeaponRequestPacket : IPacket
{
    public string Name { get; set; } = "";
}

/// <summary>Client → server: a script's triggerServer call; ParamsJson is a JSON array.</summary>
public sealed class TriggerServerPacket : IPacket
{
    public string ScriptType { get; set; } = "";
    public string Name { get; set; } = "";
    public string ParamsJson { get; set; } = "[]";
}

/// <summary>Server → client: calls a client script's onActionClientSide; ParamsJson is a JSON array.</summary>
public sealed class TriggerClientPacket : IPacket
{
    public string ScriptType { get; set; } = "";
    public string Name { get; set; } = "";
    public string ParamsJson { get; set; } = "[]";
}

namespace GShared.Networking.Packets;

/// <summary>Client → server: sets one of the player's flags; ValueJson "" deletes it.</summary>
public sealed class SetPlayerFlagPacket : IPacket
{
    public string Name { get; set; } = "";
    public string ValueJson { get; set; } = "";
}

/// <summary>Server → client: a whole flag scope ("client", "clientr", "serverr") as a JSON object of name → value.</summary>
public sealed class FlagSnapshotPacket : IPacket
{
    public string Scope { get; set; } = "";
    public string Json { get; set; } = "{}";
}

/// <summary>Server → client: one flag's JSON value, or null when it was deleted.</summary>
public sealed class FlagDeltaPacket : IPacket
{
    public string Scope { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Json { get; set; }
}

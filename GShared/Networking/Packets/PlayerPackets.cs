using GShared.Players;

namespace GShared.Networking.Packets;

/// <summary>Which looks a props packet carries.</summary>
[Flags]
public enum PlayerPropMask
{
    Ani = 1,
    Head = 2,
    Body = 4,
    Nick = 8,
    Colors = 16,
}

/// <summary>Server → client: a player on the level, sent for each player when the level is entered.</summary>
public sealed class PlayerAddPacket : IPacket
{
    public uint PlayerId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public string Name { get; set; } = "";
    public string Nick { get; set; } = "";
    public Direction Direction { get; set; } = Direction.Down;
    public string Head { get; set; } = "";
    public string Body { get; set; } = "";
    public PlayerColors Colors { get; set; } = PlayerColors.Default;
    /// <summary>"" means idle.</summary>
    public string Ani { get; set; } = "";
    public string Chat { get; set; } = "";
}

/// <summary>Server → client: the player left the level or the server.</summary>
public sealed class PlayerRemovePacket : IPacket
{
    public uint PlayerId { get; set; }
}

public sealed class PlayerMovedPacket : IPacket
{
    public uint PlayerId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public Direction Direction { get; set; }
}

/// <summary>Server → client: a player's looks changed; only the fields in Mask are meant.</summary>
public sealed class PlayerPropsChangedPacket : IPacket
{
    public uint PlayerId { get; set; }
    public PlayerPropMask Mask { get; set; }
    public string Ani { get; set; } = "";
    public string Head { get; set; } = "";
    public string Body { get; set; } = "";
    public string Nick { get; set; } = "";
    public PlayerColors Colors { get; set; } = PlayerColors.Default;
}

/// <summary>Server → client: a player's chat bubble text ("" clears it).</summary>
public sealed class PlayerChatChangedPacket : IPacket
{
    public uint PlayerId { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>Client → server: the local player's looks; only the fields in Mask are meant.</summary>
public sealed class PlayerPropsPacket : IPacket
{
    public PlayerPropMask Mask { get; set; }
    public string Ani { get; set; } = "";
    public string Head { get; set; } = "";
    public string Body { get; set; } = "";
    public string Nick { get; set; } = "";
    public PlayerColors Colors { get; set; } = PlayerColors.Default;
}

public sealed class PlayerChatPacket : IPacket
{
    public string Text { get; set; } = "";
}

public sealed class PlayerMovePacket : IPacket
{
    public float X { get; set; }
    public float Y { get; set; }
    public Direction Direction { get; set; }
}

namespace GShared.Networking.Packets;

/// <summary>Client → server, first packet of a connection (see <see cref="Handshake"/>).</summary>
public sealed class ClientHelloPacket : IPacket
{
    public int ProtocolVersion { get; set; }
    public byte[] Nonce { get; set; } = [];
}

/// <summary>Server → client: its version, identity public key and signature of the nonce.</summary>
public sealed class ServerHelloPacket : IPacket
{
    public int ProtocolVersion { get; set; }
    public byte[] PublicKey { get; set; } = [];
    public byte[] Signature { get; set; } = [];
}

/// <summary>Client → server after the handshake: the account and the token the auth service issued.</summary>
public sealed class LoginPacket : IPacket
{
    public string Account { get; set; } = "";
    public string Token { get; set; } = "";
}

/// <summary>
/// Server → client answer to <see cref="LoginPacket"/>. SessionRejected means the token itself was
/// refused. On success it carries the player's id, decorated account name and start position.
/// </summary>
public sealed class LoginResponsePacket : IPacket
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public bool SessionRejected { get; set; }
    public uint PlayerId { get; set; }
    public string Account { get; set; } = "";
    /// <summary>"" leaves the choice to the client.</summary>
    public string StartLevel { get; set; } = "";
    public float StartX { get; set; }
    public float StartY { get; set; }
}

using System.Security.Cryptography;
using GShared.Networking.Packets;

namespace GShared.Networking;

/// <summary>
/// The opening exchange of every connection: the client sends its protocol version and a random
/// nonce; the server answers with its version, its identity public key and its signature of the
/// nonce. The client's login packet follows as an ordinary packet.
/// </summary>
public static class Handshake
{
    public const int ProtocolVersion = 5;

    /// <summary>
    /// Client side. Returns the server's fingerprint. Throws ProtocolVersionMismatchException for
    /// another version, and ServerIdentityMismatchException for a bad signature or, when pins are
    /// given, a key whose fingerprint is not among them. A null pin list accepts any key.
    /// </summary>
    public static async Task<string> ConnectAsync(PacketStream stream, IReadOnlyCollection<string>? pins,
        CancellationToken cancellationToken = default)
    {
        var nonce = RandomNumberGenerator.GetBytes(32);
        stream.Write(new ClientHelloPacket { ProtocolVersion = ProtocolVersion, Nonce = nonce });
        var hello = await ReadAsync<ServerHelloPacket>(stream, cancellationToken);
        if (hello.ProtocolVersion != ProtocolVersion)
            throw new ProtocolVersionMismatchException(hello.ProtocolVersion);
        if (!ServerIdentity.Verify(hello.PublicKey, nonce, hello.Signature))
            throw new ServerIdentityMismatchException("The server failed to prove it holds its identity key.");
        var fingerprint = ServerIdentity.FingerprintOf(hello.PublicKey);
        if (pins is not null && !pins.Any(pin => ServerIdentity.FingerprintEquals(pin, fingerprint)))
            throw new ServerIdentityMismatchException($"The server's identity key ({fingerprint}) is not pinned.");
        return fingerprint;
    }

    /// <summary>
    /// Server side: reads the client's hello and answers it. Returns false when the client speaks
    /// another version (it was told ours and will close).
    /// </summary>
    public static async Task<bool> AcceptAsync(PacketStream stream, ServerIdentity identity,
        CancellationToken cancellationToken = default)
    {
        var hello = await ReadAsync<ClientHelloPacket>(stream, cancellationToken);
        stream.Write(new ServerHelloPacket
        {
            ProtocolVersion = ProtocolVersion,
            PublicKey = identity.PublicKey,
            Signature = identity.Sign(hello.Nonce),
        });
        return hello.ProtocolVersion == ProtocolVersion;
    }

    private static async Task<T> ReadAsync<T>(PacketStream stream, CancellationToken cancellationToken)
        where T : class, IPacket
    {
        var packet = await stream.ReadAsync(cancellationToken);
        return packet as T ?? throw new InvalidDataException(packet is null
            ? "The connection closed during the handshake."
            : $"Expected {typeof(T).Name} in the handshake, got {packet.GetType().Name}.");
    }
}

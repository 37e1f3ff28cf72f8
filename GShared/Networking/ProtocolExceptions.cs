namespace GShared.Networking;

/// <summary>The server speaks another protocol version than this side.</summary>
public sealed class ProtocolVersionMismatchException(int remoteVersion)
    : Exception($"The server speaks protocol version {remoteVersion}; this side speaks {Handshake.ProtocolVersion}.")
{
    public int RemoteVersion { get; } = remoteVersion;
}

/// <summary>
/// The server could not prove it holds its identity key, or the key is not among the pinned ones.
/// </summary>
public sealed class ServerIdentityMismatchException(string message) : Exception(message);

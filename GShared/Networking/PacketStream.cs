using System.Buffers.Binary;
using System.Text.Json;

namespace GShared.Networking;

/// <summary>
/// Frames packets on a stream: a 4-byte little-endian length N, then N bytes holding a 2-byte
/// little-endian packet id and the packet as UTF-8 JSON. One thread may read while any other
/// threads write; writes are serialized.
/// </summary>
public sealed class PacketStream(Stream stream) : IDisposable
{
    /// <summary>Largest frame body accepted; a longer length means a broken stream.</summary>
    public const int MaxFrameLength = 16 * 1024 * 1024;

    private readonly Lock _writeLock = new();

    /// <summary>The whole frame of a packet, length prefix included.</summary>
    public static byte[] Encode(IPacket packet)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(packet, packet.GetType());
        var frame = new byte[6 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, 2 + json.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), PacketRegistry.IdOf(packet.GetType()));
        json.CopyTo(frame, 6);
        return frame;
    }

    /// <summary>A frame body (id and JSON) back into its packet.</summary>
    public static IPacket Decode(ReadOnlySpan<byte> body)
    {
        var type = PacketRegistry.TypeOf(BinaryPrimitives.ReadUInt16LittleEndian(body));
        try
        {
            return (IPacket?)JsonSerializer.Deserialize(body[2..], type)
                ?? throw new InvalidDataException($"Empty {type.Name}.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Malformed {type.Name}: {ex.Message}", ex);
        }
    }

    /// <summary>Writes one packet; safe to call from several threads.</summary>
    public void Write(IPacket packet)
    {
        var frame = Encode(packet);
        lock (_writeLock)
        {
            stream.Write(frame);
            stream.Flush();
        }
    }

    /// <summary>
    /// Reads the next packet, or null when the other side closed the stream between frames.
    /// A stream that ends inside a frame throws EndOfStreamException; a bad frame throws
    /// InvalidDataException.
    /// </summary>
    public async Task<IPacket?> ReadAsync(CancellationToken cancellationToken = default)
    {
        var header = new byte[4];
        var read = await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, cancellationToken);
        if (read == 0) return null;
        if (read < 4) throw new EndOfStreamException("The stream ended inside a frame header.");
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 2 || length > MaxFrameLength)
            throw new InvalidDataException($"Bad frame length {length}.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken);
        return Decode(body);
    }

    public void Dispose() => stream.Dispose();
}

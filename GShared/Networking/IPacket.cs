namespace GShared.Networking;

/// <summary>
/// Marks a wire packet: a plain class with settable properties, listed in <see cref="PacketRegistry"/>.
/// </summary>
public interface IPacket
{
}

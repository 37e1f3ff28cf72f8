/*
 * Turns packet classes into ushort wire ids and back, using each type's position in one list.
 * PacketStream calls IdOf when encoding a frame and TypeOf when decoding one. Inserting, removing
 * or reordering an entry shifts the id of every later type, so both ends must be built from the
 * same list.
 */
using GShared.Networking.Packets;

namespace GShared.Networking;

/// <summary>Every packet type; a type's position in the list is its id on the wire.</summary>
public static class PacketRegistry
{
    /// <summary>
    /// Ids follow list order: ClientHelloPacket is 0, ServerHelloPacket 1 and LoginPacket 2.
    /// Appending a type at the end leaves every existing id unchanged.
    /// </summary>
    public static readonly IReadOnlyList<Type> Types =
    [
        typeof(ClientHelloPacket), typeof(ServerHelloPacket), typeof(LoginPacket), typeof(LoginResponsePacket),
        typeof(AssetRequestPacket), typeof(AssetUpToDatePacket), typeof(AssetNotFoundPacket),
        typeof(DefaultAssetManifestPacket), typeof(AssetBeginPacket), typeof(AssetChunkPacket),
        typeof(AssetCompletePacket),
        typeof(LevelRequestPacket), typeof(GmapRequestPacket), typeof(LevelDataPacket), typeof(LevelUpToDatePacket),
        typeof(GmapDataPacket), typeof(LevelNotFoundPacket), typeof(LevelChangedPacket), typeof(PaintTilePacket),
        typeof(PlayerWarpPacket), typeof(PlayerEnterLevelPacket), typeof(LinkTouchPacket), typeof(UpdateLevelPacket),
        typeof(WeaponListPacket), typeof(WeaponScriptPacket), typeof(WeaponAddPacket), typeof(WeaponNotFoundPacket),
        typeof(WeaponRemovePacket), typeof(WeaponRequestPacket), typeof(TriggerServerPacket),
        typeof(TriggerClientPacket),
        typeof(ClassListPacket), typeof(ClassScriptPacket), typeof(ClassNotFoundPacket), typeof(ClassRequestPacket),
        typeof(ClassJoinPacket), typeof(ClassLeavePacket),
        typeof(SetPlayerFlagPacket), typeof(FlagSnapshotPacket), typeof(FlagDeltaPacket),
        typeof(CollectionSnapshotPacket), typeof(CollectionDeltaPacket), typeof(CollectionUpToDatePacket),
        typeof(CollectionAnnouncePacket), typeof(CollectionDropPacket), typeof(CollectionFetchPacket),
        typeof(CollectionFetchResultPacket), typeof(CollectionQueryPacket), typeof(CollectionQueryResultPacket),
        typeof(PlayerAddPacket), typeof(PlayerRemovePacket), typeof(PlayerMovedPacket),
        typeof(PlayerPropsChangedPacket), typeof(PlayerChatChangedPacket), typeof(PlayerPropsPacket),
        typeof(PlayerChatPacket), typeof(PlayerMovePacket),
        typeof(NpcAddPacket), typeof(NpcPropsChangedPacket), typeof(NpcMovePacket), typeof(NpcMoveStopPacket),
        typeof(NpcRemovePacket), typeof(NpcTriggerClientPacket), typeof(NpcTriggerActionPacket),
        typeof(ProjectileAddPacket), typeof(ProjectileStopPacket),
    ];

    /// <summary>
    /// This reverse lookup is built once from Types. ToDictionary throws on a type listed twice, so
    /// a duplicate entry makes the class fail to initialize.
    /// </summary>
    private static readonly Dictionary<Type, ushort> Ids =
        Types.Select((type, id) => (type, id)).ToDictionary(e => e.type, e => (ushort)e.id);

    /// <summary>
    /// An unlisted type throws here, inside Encode, before any byte of its frame is written.
    /// </summary>
    public static ushort IdOf(Type type) =>
        Ids.TryGetValue(type, out var id) ? id : throw new ArgumentException($"{type.Name} is not a registered packet.");

    /// <summary>
    /// The 66 listed types take ids 0 to 65, so an id of 66 or more read from the wire is rejected
    /// as bad data.
    /// </summary>
    public static Type TypeOf(ushort id) =>
        id < Types.Count ? Types[id] : throw new InvalidDataException($"Unknown packet id {id}.");
}

using GClient.Animations;
using GShared.Players;
using Microsoft.Xna.Framework;

namespace GClient.Projectiles;

/// <summary>
/// A passive projectile's client-side state: simulated locally from the shot's start and
/// velocity, and kept straight by the server's authoritative snapshots. Colliding with a
/// block or a timeout removes it (the server is the referee).
/// </summary>
public sealed class ProjectileEntity : ICharacterOwner
{
    /// <summary>The projectile's id, as the server assigned it.</summary>
    public uint Id { get; }

    /// <summary>Current center position in level tiles.</summary>
    public Vector2 Center;

    /// <summary>Linear velocity in level tiles per second.</summary>
    public Vector2 Velocity;

    /// <summary>Seconds left before the server expires it.</summary>
    public float Remaining;

    public bool Frozen;

    /// <summary>The flight animation's frame set.</summary>
    public AnimationPlayer Animation { get; } = new();

    /// <summary>The shot's script data as JSON ("null" when it has none).</summary>
    public string DataJson = "null";

    public ProjectileEntity(uint id, float angle)
    {
        Id = id;
        // Facing is fixed from the shot angle here; Direction has no setter, so it never changes
        // after construction.
        Direction = ProjectileMath.DirectionFor(angle);
    }

    // --- ICharacterOwner ---
    public Direction Direction { get; }
    /// <summary>
    /// The owner position is the top-left corner, half a tile back from the center: center (10.5,
    /// 4.5) gives (10, 4).
    /// </summary>
    Vector2 ICharacterOwner.Position => Center - new Vector2(0.5f, 0.5f);
    Direction ICharacterOwner.Direction => Direction;
    /// <summary>
    /// Projectiles carry no head or body image, so both report empty names.
    /// </summary>
    string ICharacterOwner.Head => "";
    string ICharacterOwner.Body => "";
}

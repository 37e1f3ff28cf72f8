using GShared.Players;
using Microsoft.Xna.Framework;

namespace GClient.Animations;

/// <summary>What an <see cref="AnimationPlayer"/> draws for: a player, an NPC, a projectile or a
/// GUI actor.</summary>
public interface ICharacterOwner
{
    /// <summary>Top-left corner in tiles.</summary>
    Vector2 Position { get; }
    Direction Direction { get; }
    /// <summary>Head image name; empty keeps the animation's own head.</summary>
    string Head { get; }
    /// <summary>Body image name; empty keeps the animation's own body.</summary>
    string Body { get; }
    /// <summary>Body colors; an owner without a body of its own keeps the default.</summary>
    PlayerColors Colors => PlayerColors.Default;
}

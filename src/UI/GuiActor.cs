using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GClient.Animations;
using GShared.Players;

namespace GClient.UI;

/// <summary>
/// One actor a GUI can show: looping a named graphic and, optionally, dressing a
/// humanoid on it.
/// </summary>
internal sealed class GuiActor : ICharacterOwner, IDisposable
{
    /// <summary>
    /// Converts GUI pixel offsets to the tile units the character renderer uses, e.g. an offset of
    /// 32,48 px becomes position 2,3.
    /// </summary>
    private const int TileSize = 16;

    /// <summary>Position within the GUI in pixels.</summary>
    public Vector2 OffsetPx;

    public string Head = "";
    public string Body = "";
    public PlayerColors Colors = PlayerColors.Default;
    public Direction Direction = Direction.Down;
    /// <summary>
    /// Owned by this actor and released in Dispose; setting it to null makes a second Dispose do
    /// nothing.
    /// </summary>
    public RenderTarget2D? Target;

    public AnimationPlayer Animation { get; } = new();

    public GuiActor() => Animation.SetAni("idle");

    Vector2 ICharacterOwner.Position => OffsetPx / TileSize;

    Direction ICharacterOwner.Direction => Direction;

    string ICharacterOwner.Head => Head;
    string ICharacterOwner.Body => Body;
    PlayerColors ICharacterOwner.Colors => Colors;

    /// <summary>
    /// Returns the actor to its initial state: idle animation, no outfit, default colors,
    /// facing down at the GUI's origin.
    /// </summary>
    public void Reset()
    {
        // Reset leaves Target alone, so a reused actor keeps its render target.
        Animation.SetAni("idle");
        Head = "";
        Body = "";
        Colors = PlayerColors.Default;
        Direction = Direction.Down;
        OffsetPx = Vector2.Zero;
    }

    public void Dispose()
    {
        Target?.Dispose();
        Target = null;
    }
}

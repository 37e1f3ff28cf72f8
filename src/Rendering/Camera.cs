namespace GClient.Rendering;

using Microsoft.Xna.Framework;

/// <summary>
/// Camera that tracks the viewing player. The offset is rounded to a whole
/// pixel every frame, which is what keeps sprite pixel art crisp: drawing at a
/// fractional pixel position blurs the sampled texels under point sampling.
/// </summary>
public sealed class Camera
{
    private const int TileSize = 16;

    /// <summary>
    /// Null means the camera follows the player; a value pins it to that point until ResetFocus.
    /// </summary>
    private Vector2? _focusTiles;

    /// <summary>World coordinate (pixels) of the view's top-left corner.</summary>
    public Vector2 OffsetPx { get; private set; }

    /// <summary>Transform for sprites drawn in world coordinates.</summary>
    public Matrix Transform => Matrix.CreateTranslation(-OffsetPx.X, -OffsetPx.Y, 0f);

    /// <summary>
    /// Pins the camera on a world point (in tile units) instead of the player.
    /// The focus is rounded to whole pixels like everything else, so pixel art stays crisp.
    /// </summary>
    public void SetFocus(float xTiles, float yTiles)
    {
        _focusTiles = new Vector2(xTiles, yTiles);
    }

    /// <summary>Restores the default of tracking the player.</summary>
    public void ResetFocus()
    {
        _focusTiles = null;
    }

    /// <summary>Recomputes the offset so the focus point sits at the viewport's center.</summary>
    public void Update(Vector2 playerCenterTiles, int viewportWidth, int viewportHeight)
    {
        Vector2 focus = _focusTiles ?? playerCenterTiles;
        // Tile units are converted to world pixels, e.g. tile 10.5 becomes 168px.
        var centerPx = new Vector2(focus.X * TileSize, focus.Y * TileSize);
        // Rounding the top-left corner, not the center, is what lands every sprite on whole
        // pixels; a 320px-wide view centred on 168px gives an offset of 8.
        OffsetPx = new Vector2(
            MathF.Round(centerPx.X - viewportWidth / 2f),
            MathF.Round(centerPx.Y - viewportHeight / 2f));
    }
}

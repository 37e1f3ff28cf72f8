namespace GClient.Rendering;

using Gum.DataTypes;
using Gum.GueDeriving;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using RenderingLibrary;
using RenderingLibrary.Graphics;

/// <summary>A speech bubble over a player, rendered with Gum text.</summary>
public sealed class ChatBubble
{
    private const int TileSize = 16;

    // 2px gap above the head, in world pixels.
    private const float HeadClearance = 2f;

    /// <summary>Movement below this is noise, not a real step.</summary>
    private const float MoveEpsilon = 0.01f;

    /// <summary>
    /// Layer the bubble is drawn on; null keeps it on the default Gum layer.
    /// </summary>
    public static Layer? WorldOverlayLayer;

    /// <summary>Text of the bubble.</summary>
    public string Text { get; private set; } = "";

    private TextRuntime? _text;
    private TextRuntime? _shadow;

    /// <summary>Where the speaker stood when the bubble was shown.</summary>
    private Vector2 _anchorTile;

    /// <summary>True once the speaker has moved off the anchor.</summary>
    private bool _lingering;

    /// <summary>Seconds the bubble stays once the speaker has moved.</summary>
    private float _lingerLeft;

    /// <summary>Shows <paramref name="text"/> above the owner's head.</summary>
    public void Show(string text, Vector2 ownerTilePosition)
    {
        Text = text;
        _anchorTile = ownerTilePosition;
        _lingering = false;

        // Empty text removes the widgets entirely rather than leaving an invisible bubble in the
        // Gum tree.
        if (text.Length == 0)
        {
            Detach();
            return;
        }

        // The text widgets are created lazily and reused while the bubble stays attached.
        if (_text is null)
        {
            _shadow = CreateText(Color.Black);
            _text = CreateText(Color.White);
        }

        // Shadow and text always carry the same string so the outline matches.
        _shadow.Text = text;
        _text.Text = text;
    }

    /// <summary>
    /// Once the speaker moves, the bubble stays a few more seconds and then clears.
    /// </summary>
    public void Update(float deltaSeconds, Vector2 ownerTilePosition, float ownerWidthTiles)
    {
        // A detached bubble has nothing to time out, so the linger countdown only runs while text
        // is shown.
        if (_text is null || _shadow is null)
        {
            return;
        }

        // The threshold MoveEpsilon² is a squared distance, i.e. movement over 0.01 tiles starts the
        // linger; smaller drift keeps the bubble in place.
        if (!_lingering && Vector2.DistanceSquared(ownerTilePosition, _anchorTile) > MoveEpsilon * MoveEpsilon)
        {
            // First sign of movement: hold the bubble briefly instead of clearing
            // on the spot.
            _lingering = true;
            _lingerLeft = 5f;
        }

        // Once lingering starts it always ends in Clear, even if the speaker returns to the
        // anchor.
        if (_lingering)
        {
            _lingerLeft -= deltaSeconds;
            if (_lingerLeft <= 0f)
            {
                Clear();
            }
        }
    }

    /// <summary>Hides the bubble.</summary>
    public void Clear()
    {
        // Clearing reuses Show with empty text, which detaches the widgets and resets lingering.
        Show("", _anchorTile);
    }

    /// <summary>Removes the bubble from the Gum tree entirely.</summary>
    public void Detach()
    {
        _shadow?.RemoveFromManagers();
        _text?.RemoveFromManagers();
        _shadow = null;
        _text = null;
    }

    /// <summary>Re-positions the bubble while the world scene moves.</summary>
    /// <param name="ownerWidthTiles">Owner's collision-box width in tiles (text center X).</param>
    public void UpdateScreenPosition(Vector2 ownerTilePosition, float ownerWidthTiles, Vector2 cameraOffsetPx)
    {
        if (_text is null || _shadow is null)
        {
            return;
        }

        // World pixel coordinates of the bubble: X is the middle of the owner's
        // collision box, Y just above its top.
        float x = ((ownerTilePosition.X + ownerWidthTiles / 2f) * TileSize) - cameraOffsetPx.X;
        float y = (ownerTilePosition.Y * TileSize) - HeadClearance - cameraOffsetPx.Y;

        // The shadow sits one pixel down-right of the text, and is created first so it draws
        // beneath.
        _shadow.X = x + 1f;
        _shadow.Y = y + 1f;
        _text.X = x;
        _text.Y = y;
    }

    private static TextRuntime CreateText(Color color)
    {
        var text = new TextRuntime
        {
            Color = color,
            // Auto-size to the string, anchored at its bottom-center.
            Width = 0f,
            WidthUnits = DimensionUnitType.RelativeToChildren,
            XOrigin = HorizontalAlignment.Center,
            YOrigin = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // A null WorldOverlayLayer places the text on Gum's default layer.
        text.AddToManagers(
            SystemManagers.Default,
            WorldOverlayLayer);
        return text;
    }
}

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Rendering;

/// <summary>A nickname under a player, drawn in the world batch with the name-tag font.</summary>
public sealed class NameTag
{
    private const int TileSize = 16;

    /// <summary>The content font Fonts/NameTagFont; while it is null no tag is drawn.</summary>
    public static SpriteFont? Font { get; set; }

    private string _text = "";

    /// <summary>Text of the tag; empty hides it.</summary>
    public void SetText(string text) => _text = text;

    /// <summary>Draws the text centered under the owner, whose body is as tall as it is wide.</summary>
    public void Draw(SpriteBatch spriteBatch, Vector2 ownerTilePosition, float ownerWidthTiles)
    {
        if (Font is null || _text.Length == 0) return;
        Vector2 size = Font.MeasureString(_text);
        // Whole pixels keep the glyphs sharp under point sampling; the shadow sits one pixel
        // down-right, as the chat bubble's does.
        Vector2 at = new(MathF.Round((ownerTilePosition.X + ownerWidthTiles / 2f) * TileSize - size.X / 2f),
                         MathF.Round((ownerTilePosition.Y + ownerWidthTiles) * TileSize));
        spriteBatch.DrawString(Font, _text, at + Vector2.One, Color.Black);
        spriteBatch.DrawString(Font, _text, at, Color.White);
    }

    /// <summary>Nothing outlives a frame's batch, so there is nothing to take down.</summary>
    public void Detach() => _text = "";
}

// Stand-in for the Gum UI library: the font a Text draws with, and the hook that creates fonts on
// demand (CustomSetPropertyOnRenderable.InMemoryFontCreator; KernSmith's creator implements it).
using Microsoft.Xna.Framework.Graphics;

namespace RenderingLibrary.Graphics;

public class BitmapFont(SpriteFont font)
{
    public SpriteFont Font { get; } = font;

    public int LineHeightInPixels => Font.LineSpacing;

    public float EffectiveLineHeight(float scale, float lineHeightMultiplier) =>
        LineHeightInPixels * scale * lineHeightMultiplier;
}

public interface IInMemoryFontCreator
{
    // fontSize is the size a TextRuntime asks for; null when the font cannot be made.
    BitmapFont? TryCreateFont(string family, int fontSize, bool bold, bool italic);
}

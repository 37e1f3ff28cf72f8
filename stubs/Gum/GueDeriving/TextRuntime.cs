// Stand-in for the Gum UI library: a text visual. Its size defaults to its text (RelativeToChildren on
// both axes); with any other width units it wraps at its width. HorizontalAlignment places each line
// in the box.
// Decisions: Font "" (the default) asks the font creator for its default family; FontSize defaults
// to 14; the font is asked for again whenever the creator, family, size, bold or italic changes.
using Gum.DataTypes;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using RenderingLibrary;
using RenderingLibrary.Graphics;

namespace Gum.GueDeriving;

public class TextRuntime : GraphicalUiElement
{
    private readonly Text _text = new();
    private (IInMemoryFontCreator? Creator, string Family, int Size, bool Bold, bool Italic) _fontKey = (null, "", -1, false, false);
    private BitmapFont? _font;

    public TextRuntime(bool fullInstantiation = true, SystemManagers? systemManagers = null)
    {
        WidthUnits = HeightUnits = DimensionUnitType.RelativeToChildren;
    }

    public string Text { get; set; } = "";

    public Color Color { get; set; } = Color.White;

    public int Red { get => Color.R; set => Color = Color with { R = (byte)value }; }

    public int Green { get => Color.G; set => Color = Color with { G = (byte)value }; }

    public int Blue { get => Color.B; set => Color = Color with { B = (byte)value }; }

    public int Alpha { get => Color.A; set => Color = Color with { A = (byte)value }; }

    public string Font { get; set; } = "";

    public int FontSize { get; set; } = 14;

    public bool IsBold { get; set; }

    public bool IsItalic { get; set; }

    public float FontScale { get; set; } = 1f;

    public HorizontalAlignment HorizontalAlignment { get; set; }

    /// <summary>The laid-out text, current with every property of this runtime.</summary>
    public object RenderableComponent => Sync();

    internal Text Sync()
    {
        var creator = CustomSetPropertyOnRenderable.InMemoryFontCreator;
        var key = (creator, Font, FontSize, IsBold, IsItalic);
        if (key != _fontKey)
        {
            _fontKey = key;
            _font = creator?.TryCreateFont(Font, FontSize, IsBold, IsItalic);
        }
        _text.Set(Text, _font, FontSize, FontScale, WidthUnits == DimensionUnitType.RelativeToChildren ? null : GetAbsoluteWidth());
        return _text;
    }

    internal float Measure(string s) => Sync().Measure(s);

    internal override float ContentSize(bool horizontal) => horizontal ? Sync().WrappedTextWidth : Sync().WrappedTextHeight;

    internal override void DrawSelf(Renderer renderer, Bounds bounds)
    {
        var text = Sync();
        if (text.BitmapFont is not { } font)
            return;
        var color = Renderer.Pm(Color);
        var y = bounds.Y;
        foreach (var line in text.Lines)
        {
            var x = bounds.X + (bounds.W - text.Measure(line)) * (int)HorizontalAlignment / 2f;
            renderer.String(font.Font, line, x, y, color, text.Scale);
            y += text.LineHeight;
        }
    }
}

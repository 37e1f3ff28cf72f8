// Stand-in for the Gum UI library: the plain visuals (container, sprite, rectangle, nine-slice).
// Decision: RectangleRuntime(invisible: true) starts with no fill and no border (it is still drawn
// once IsFilled or a StrokeWidth is set); invisible: false starts with a 1 px white border.
using Gum.Managers;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenderingLibrary;
using RenderingLibrary.Graphics;
using RenderingLibrary.Math.Geometry;

namespace Gum.GueDeriving;

/// <summary>An invisible grouping node.</summary>
public class ContainerRuntime : GraphicalUiElement
{
}

/// <summary>Draws its texture (whole or a Custom source rect) stretched over its bounds, tinted.</summary>
public class SpriteRuntime : GraphicalUiElement
{
    public SpriteRuntime(bool fullInstantiation = true, bool tryCreateFormsObject = true)
    {
    }

    public Texture2D? Texture { get; set; }

    public TextureAddress TextureAddress { get; set; }

    public int TextureLeft { get; set; }

    public int TextureTop { get; set; }

    public int TextureWidth { get; set; }

    public int TextureHeight { get; set; }

    public int Red { get; set; } = 255;

    public int Green { get; set; } = 255;

    public int Blue { get; set; } = 255;

    public int Alpha { get; set; } = 255;

    internal override void DrawSelf(Renderer renderer, Bounds bounds)
    {
        if (Texture is not { } texture)
            return;
        var source = TextureAddress == TextureAddress.Custom ? new Rectangle(TextureLeft, TextureTop, TextureWidth, TextureHeight) : texture.Bounds;
        renderer.Image(texture, bounds, source, Renderer.Pm(new Color(Red, Green, Blue, Alpha)));
    }
}

/// <summary>A filled and/or bordered rectangle, rounded by CornerRadius.</summary>
public class RectangleRuntime : GraphicalUiElement
{
    private Color _stroke = Color.White;

    public RectangleRuntime(bool invisible = false, SystemManagers? systemManagers = null)
    {
        StrokeWidth = invisible ? 0 : 1;
    }

    public bool IsFilled { get; set; }

    public Color FillColor { get; set; } = Color.White;

    public int FillRed { get => FillColor.R; set => FillColor = FillColor with { R = (byte)value }; }

    public int FillGreen { get => FillColor.G; set => FillColor = FillColor with { G = (byte)value }; }

    public int FillBlue { get => FillColor.B; set => FillColor = FillColor with { B = (byte)value }; }

    public int FillAlpha { get => FillColor.A; set => FillColor = FillColor with { A = (byte)value }; }

    public float StrokeWidth { get; set; }

    public int StrokeRed { get => _stroke.R; set => _stroke.R = (byte)value; }

    public int StrokeGreen { get => _stroke.G; set => _stroke.G = (byte)value; }

    public int StrokeBlue { get => _stroke.B; set => _stroke.B = (byte)value; }

    public int StrokeAlpha { get => _stroke.A; set => _stroke.A = (byte)value; }

    public float CornerRadius { get; set; }

    internal override void DrawSelf(Renderer renderer, Bounds bounds)
    {
        if (IsFilled)
            RoundedRectangle.Fill(renderer, bounds, CornerRadius, Renderer.Pm(FillColor));
        if (StrokeWidth > 0)
            RoundedRectangle.Stroke(renderer, bounds, CornerRadius, StrokeWidth, Renderer.Pm(_stroke));
    }
}

/// <summary>Draws a source (whole texture or Custom rect) in 3x3 pieces: corners of
/// CustomFrameTextureCoordinateWidth texture pixels (default a third of the source) drawn 1:1, edges
/// and centre stretched, tinted by Color. With no Texture it draws its style's built-in art.</summary>
public class NineSliceRuntime : GraphicalUiElement
{
    public NineSliceRuntime(bool fullInstantiation = true)
    {
    }

    public Texture2D? Texture { get; set; }

    public Color Color { get; set; } = Color.White;

    public TextureAddress TextureAddress { get; set; }

    public int TextureLeft { get; set; }

    public int TextureTop { get; set; }

    public int TextureWidth { get; set; }

    public int TextureHeight { get; set; }

    public float? CustomFrameTextureCoordinateWidth { get; set; }

    /// <summary>The built-in art drawn without a Texture: null none, else bordered or panel.</summary>
    internal bool? BuiltInBordered { get; set; }

    internal override void DrawSelf(Renderer renderer, Bounds b)
    {
        var texture = Texture ?? (BuiltInBordered is { } bordered ? renderer.BuiltIn(bordered) : null);
        if (texture is null)
            return;
        var s = TextureAddress == TextureAddress.Custom ? new Rectangle(TextureLeft, TextureTop, TextureWidth, TextureHeight) : texture.Bounds;
        var half = MathF.Min(s.Width, s.Height) / 2f;
        var c = (int)MathF.Min(CustomFrameTextureCoordinateWidth ?? half * 2 / 3, half);
        var d = MathF.Min(c, MathF.Min(b.W, b.H) / 2);
        int[] sx = [s.X, s.X + c, s.Right - c, s.Right], sy = [s.Y, s.Y + c, s.Bottom - c, s.Bottom];
        float[] dx = [b.X, b.X + d, b.Right - d, b.Right], dy = [b.Y, b.Y + d, b.Bottom - d, b.Bottom];
        var color = Renderer.Pm(Color);
        for (var i = 0; i < 3; i++)
            for (var j = 0; j < 3; j++)
                renderer.Image(texture, new Bounds(dx[i], dy[j], dx[i + 1] - dx[i], dy[j + 1] - dy[j]),
                    new Rectangle(sx[i], sy[j], sx[i + 1] - sx[i], sy[j + 1] - sy[j]), color);
    }
}

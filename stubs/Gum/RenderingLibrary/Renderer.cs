// Stand-in for the Gum UI library: the renderer side. Layers are lists of top-level visuals drawn by
// SystemManagers.Draw with MonoGame's SpriteBatch (premultiplied AlphaBlend, point sampling but
// linear for scaled text, scissor clipping for ClipsChildren).
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RenderingLibrary.Graphics;

public enum HorizontalAlignment { Left, Center, Right }

public enum VerticalAlignment { Top, Center, Bottom }

public class Layer
{
    internal readonly List<GraphicalUiElement> Elements = [];
}

/// <summary>A screen rectangle in float pixels.</summary>
internal readonly record struct Bounds(float X, float Y, float W, float H)
{
    public float Right => X + W;
    public float Bottom => Y + H;
    public bool Contains(float x, float y) => x >= X && y >= Y && x < Right && y < Bottom;
}

public class Renderer
{
    private static readonly RasterizerState Scissor = new() { ScissorTestEnable = true, CullMode = CullMode.None };
    private SpriteBatch? _batch;
    private Texture2D? _pixel, _panel, _bordered;
    private Rectangle _clip;
    private SamplerState _sampler = SamplerState.PointClamp;

    public Layer MainLayer { get; } = new();

    internal GraphicsDevice? Device { get; set; }

    public Layer AddLayer() => new();

    internal void Draw(Layer layer)
    {
        if (Device is null)
            return;
        _batch ??= new SpriteBatch(Device);
        var oldScissor = Device.ScissorRectangle;
        _clip = Device.Viewport.Bounds;
        Begin();
        foreach (var element in layer.Elements.ToArray())
            element.Draw(this);
        _batch.End();
        Device.ScissorRectangle = oldScissor;
    }

    private void Begin()
    {
        Device!.ScissorRectangle = _clip;
        _batch!.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, _sampler, null, Scissor);
    }

    /// <summary>Point sampling keeps art sharp; text drawn scaled is smoothed instead.</summary>
    private void Use(SamplerState sampler)
    {
        if (sampler == _sampler)
            return;
        _batch!.End();
        _sampler = sampler;
        Begin();
    }

    /// <summary>Narrows the scissor to <paramref name="b"/>; returns the clip to restore.</summary>
    internal Rectangle PushClip(Bounds b)
    {
        var old = _clip;
        _batch!.End();
        var left = (int)MathF.Floor(b.X);
        var top = (int)MathF.Floor(b.Y);
        _clip = Rectangle.Intersect(old, new Rectangle(left, top, (int)MathF.Ceiling(b.Right) - left, (int)MathF.Ceiling(b.Bottom) - top));
        Begin();
        return old;
    }

    internal void PopClip(Rectangle old)
    {
        _batch!.End();
        _clip = old;
        Begin();
    }

    /// <summary>Colours are kept straight (as set); SpriteBatch blends premultiplied.</summary>
    internal static Color Pm(Color c) => Color.FromNonPremultiplied(c.R, c.G, c.B, c.A);

    internal void Fill(float x, float y, float w, float h, Color c)
    {
        if (w > 0 && h > 0)
            _batch!.Draw(Pixel, new Vector2(x, y), null, c, 0f, Vector2.Zero, new Vector2(w, h), SpriteEffects.None, 0f);
    }

    internal void Image(Texture2D texture, Bounds d, Rectangle src, Color c)
    {
        if (src.Width <= 0 || src.Height <= 0 || d.W <= 0 || d.H <= 0)
            return;
        Use(SamplerState.PointClamp);
        _batch!.Draw(texture, new Vector2(d.X, d.Y), src, c, 0f, Vector2.Zero,
            new Vector2(d.W / src.Width, d.H / src.Height), SpriteEffects.None, 0f);
    }

    internal void String(SpriteFont font, string text, float x, float y, Color c, float scale)
    {
        Use(scale == 1f ? SamplerState.PointClamp : SamplerState.LinearClamp);
        _batch!.DrawString(font, text, new Vector2(MathF.Round(x), MathF.Round(y)), c, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
    }

    private Texture2D Pixel => _pixel ??= Make(1, (_, _) => Color.White);

    /// <summary>The built-in nine-slice art: 6x6 white with a grey rim (darker when bordered) and
    /// clipped corners, tinted by the nine-slice's Color; its default frame is 2 px.</summary>
    internal Texture2D BuiltIn(bool bordered) => bordered
        ? _bordered ??= Make(6, (x, y) => Rim(x, y, 150))
        : _panel ??= Make(6, (x, y) => Rim(x, y, 205));

    private static Color Rim(int x, int y, int grey)
    {
        bool edgeX = x is 0 or 5, edgeY = y is 0 or 5;
        return edgeX && edgeY ? Color.Transparent : edgeX || edgeY ? new Color(grey, grey, grey) : Color.White;
    }

    private Texture2D Make(int size, Func<int, int, Color> pixel)
    {
        var texture = new Texture2D(Device!, size, size);
        var data = new Color[size * size];
        for (var i = 0; i < data.Length; i++)
            data[i] = pixel(i % size, i / size);
        texture.SetData(data);
        return texture;
    }
}

// Stand-in for the Gum UI library: rounded rectangle drawing for RectangleRuntime.
using Microsoft.Xna.Framework;
using RenderingLibrary.Graphics;

namespace RenderingLibrary.Math.Geometry;

/// <summary>Rounded rectangles drawn as pixel rows through the corner bands.</summary>
internal static class RoundedRectangle
{
    /// <summary>How far row centre <paramref name="y"/> (from the top edge) is inset by a corner of radius <paramref name="r"/>.</summary>
    private static float Inset(float r, float y) => y >= r ? 0 : r - MathF.Sqrt(MathF.Max(0, r * r - (r - y) * (r - y)));

    internal static void Fill(Renderer renderer, Bounds b, float radius, Color c)
    {
        var r = MathF.Min(radius, MathF.Min(b.W, b.H) / 2);
        var n = (int)MathF.Ceiling(r);
        for (var i = 0; i < n; i++)
        {
            var inset = Inset(r, i + 0.5f);
            renderer.Fill(b.X + inset, b.Y + i, b.W - 2 * inset, 1, c);
            renderer.Fill(b.X + inset, b.Bottom - i - 1, b.W - 2 * inset, 1, c);
        }
        renderer.Fill(b.X, b.Y + n, b.W, b.H - 2 * n, c);
    }

    /// <summary>A border <paramref name="s"/> px wide inside the bounds.</summary>
    internal static void Stroke(Renderer renderer, Bounds b, float radius, float s, Color c)
    {
        var r = MathF.Min(radius, MathF.Min(b.W, b.H) / 2);
        var inner = MathF.Max(0, r - s);
        var n = (int)MathF.Min(MathF.Ceiling(MathF.Max(r, s)), MathF.Floor(b.H / 2));
        for (var i = 0; i < n; i++)
        {
            var y = i + 0.5f;
            var outer = Inset(r, y);
            foreach (var top in new[] { b.Y + i, b.Bottom - i - 1 })
                if (y < s)
                {
                    renderer.Fill(b.X + outer, top, b.W - 2 * outer, 1, c);
                }
                else
                {
                    var width = s + Inset(inner, y - s) - outer;
                    renderer.Fill(b.X + outer, top, width, 1, c);
                    renderer.Fill(b.Right - outer - width, top, width, 1, c);
                }
        }
        renderer.Fill(b.X, b.Y + n, s, b.H - 2 * n, c);
        renderer.Fill(b.Right - s, b.Y + n, s, b.H - 2 * n, c);
    }
}

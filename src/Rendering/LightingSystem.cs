using GShared.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Rendering;

/// <summary>The outline a light fills. Cone and Ring are directional: they light only the arc
/// around their heading.</summary>
public enum LightShape { Circle, Diamond, Square, Cone, Ring }

/// <summary>
/// The world's light: an ambient level (white, i.e. no darkening, until a script sets one) plus
/// the lights collected each frame, baked into a light map of one texel per tile over the view.
/// A light reaches a tile only when no solid tile stands on the straight line between them. The
/// map is multiplied over the world sprites, so only darkness shows: with a white ambient nothing
/// is drawn.
/// </summary>
public sealed class LightingSystem : IDisposable
{
    private const int TileSize = 16;
    /// <summary>Ray step between the light and a tile, in tiles.</summary>
    private const float RayStep = 0.25f;

    /// <summary>One light in world tiles: color 0..1, intensity 0..10, radius in tiles, heading
    /// and arc in radians (0 = right, counter-clockwise), mode 0 fades to the radius, mode 1 is
    /// at full strength up to a hard edge.</summary>
    public readonly record struct LightSource(Vector2 CenterWorldTiles, Vector3 Color, float Intensity,
        float RadiusTiles, LightShape Shape, float DirRadians, float ArcRadians, int Mode);

    private static readonly BlendState Multiply = new()
    {
        ColorSourceBlend = Blend.DestinationColor,
        ColorDestinationBlend = Blend.Zero,
        AlphaSourceBlend = Blend.Zero,
        AlphaDestinationBlend = Blend.One,
    };

    private Vector3 _ambient = Vector3.One;
    private Rectangle _mapTiles;
    private Color[] _map = [];
    private Vector3[] _light = [];
    private bool _active;
    private Texture2D? _texture;

    public void SetAmbient(byte r, byte g, byte b) => _ambient = new Vector3(r, g, b) / 255f;

    public void ResetAmbient() => _ambient = Vector3.One;

    /// <summary>Rebuilds the light map over the view (world pixels). <paramref name="isSolid"/>
    /// tells which tiles stop light; the device, when given, receives the map as a texture.</summary>
    public void Update(GraphicsDevice device, Rectangle viewRectPx, Func<int, int, bool> isSolid,
                       IReadOnlyList<LightSource> lights)
    {
        // A white ambient cannot be brightened further, so there is nothing to multiply.
        _active = _ambient != Vector3.One;
        if (!_active) return;
        int x0 = (int)MathF.Floor(viewRectPx.X / (float)TileSize);
        int y0 = (int)MathF.Floor(viewRectPx.Y / (float)TileSize);
        _mapTiles = new Rectangle(x0, y0, viewRectPx.Width / TileSize + 2, viewRectPx.Height / TileSize + 2);
        int count = _mapTiles.Width * _mapTiles.Height;
        if (_map.Length != count)
        {
            _map = new Color[count];
            _light = new Vector3[count];
        }
        Array.Fill(_light, _ambient);
        foreach (LightSource light in lights)
            AddLight(light, isSolid);
        for (int i = 0; i < count; i++)
            _map[i] = new Color(Vector3.Clamp(_light[i], Vector3.Zero, Vector3.One));

        if (device is null) return;
        if (_texture is null || _texture.Width != _mapTiles.Width || _texture.Height != _mapTiles.Height)
        {
            _texture?.Dispose();
            _texture = new Texture2D(device, _mapTiles.Width, _mapTiles.Height);
        }
        _texture.SetData(_map);
    }

    /// <summary>The map's light level at a tile; white outside the map or while no ambient is set.</summary>
    public Color LightAt(int tileX, int tileY)
        => _active && _mapTiles.Contains(tileX, tileY)
            ? _map[(tileY - _mapTiles.Y) * _mapTiles.Width + tileX - _mapTiles.X] : Color.White;

    private void AddLight(LightSource light, Func<int, int, bool> isSolid)
    {
        float r = light.RadiusTiles;
        if (r <= 0f) return;
        Vector2 c = light.CenterWorldTiles;
        Rectangle reach = Rectangle.Intersect(_mapTiles, new Rectangle(
            (int)MathF.Floor(c.X - r), (int)MathF.Floor(c.Y - r), (int)(2 * r) + 2, (int)(2 * r) + 2));
        for (int ty = reach.Top; ty < reach.Bottom; ty++)
            for (int tx = reach.Left; tx < reach.Right; tx++)
            {
                float f = Falloff(light, tx + 0.5f - c.X, ty + 0.5f - c.Y);
                if (f > 0f && !Occluded(c, tx, ty, isSolid))
                    _light[(ty - _mapTiles.Y) * _mapTiles.Width + tx - _mapTiles.X] += light.Color * light.Intensity * f;
            }
    }

    /// <summary>0..1 strength of a light at an offset (tiles, y down) from its center.</summary>
    private static float Falloff(LightSource light, float dx, float dy)
    {
        float r = light.RadiusTiles;
        float d = light.Shape switch
        {
            LightShape.Diamond => MathF.Abs(dx) + MathF.Abs(dy),
            LightShape.Square => MathF.Max(MathF.Abs(dx), MathF.Abs(dy)),
            _ => MathF.Sqrt(dx * dx + dy * dy),
        };
        if (d > r) return 0f;
        if (light.Shape is LightShape.Cone or LightShape.Ring && d > 0f)
        {
            // Headings count counter-clockwise with y up, so the screen's y is flipped.
            float off = MathHelper.WrapAngle(MathF.Atan2(-dy, dx) - light.DirRadians);
            if (MathF.Abs(off) > light.ArcRadians / 2f) return 0f;
        }
        if (light.Mode == 1) return 1f;
        // A ring is brightest three quarters of the way out and dark inside half its radius.
        return light.Shape == LightShape.Ring
            ? MathF.Max(0f, 1f - MathF.Abs(d / r - 0.75f) * 4f)
            : 1f - d / r;
    }

    /// <summary>Whether a solid tile stands between the light and the tile (neither end counts).</summary>
    private static bool Occluded(Vector2 from, int tx, int ty, Func<int, int, bool> isSolid)
    {
        Vector2 to = new(tx + 0.5f, ty + 0.5f);
        int sx = (int)MathF.Floor(from.X), sy = (int)MathF.Floor(from.Y);
        int steps = (int)MathF.Ceiling(Vector2.Distance(from, to) / RayStep);
        for (int i = 1; i < steps; i++)
        {
            Vector2 p = Vector2.Lerp(from, to, i / (float)steps);
            int cx = (int)MathF.Floor(p.X), cy = (int)MathF.Floor(p.Y);
            if ((cx != tx || cy != ty) && (cx != sx || cy != sy) && isSolid(cx, cy))
                return true;
        }
        return false;
    }

    /// <summary>Multiplies the map over the world. The batch arrives begun with the world
    /// transform and leaves begun the same way.</summary>
    public void Draw(SpriteBatch spriteBatch, Matrix worldTransform)
    {
        if (!_active || _texture is null) return;
        spriteBatch.End();
        // Linear filtering softens the one-texel-per-tile map into smooth light.
        spriteBatch.Begin(SpriteSortMode.Deferred, Multiply, SamplerState.LinearClamp, transformMatrix: worldTransform);
        spriteBatch.Draw(_texture, new Rectangle(_mapTiles.X * TileSize, _mapTiles.Y * TileSize,
            _mapTiles.Width * TileSize, _mapTiles.Height * TileSize), Color.White);
        spriteBatch.End();
        spriteBatch.Begin(samplerState: SamplerState.PointClamp, transformMatrix: worldTransform);
    }

    /// <summary>Parses 'r,g,b' with 0-255 parts, as player colors are.</summary>
    public static bool TryParseRgb(string? text, out byte r, out byte g, out byte b)
    {
        bool ok = PlayerColors.TryParseColor(text, out Rgb color);
        (r, g, b) = (color.R, color.G, color.B);
        return ok;
    }

    /// <summary>Parses a shape name (circle, diamond, square, cone, ring; any case).</summary>
    public static bool TryParseShape(string? text, out LightShape shape)
    {
        foreach (LightShape s in Enum.GetValues<LightShape>())
        {
            if (string.Equals(s.ToString(), text?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                shape = s;
                return true;
            }
        }
        shape = LightShape.Circle;
        return false;
    }

    public void Dispose()
    {
        _texture?.Dispose();
        _texture = null;
    }
}

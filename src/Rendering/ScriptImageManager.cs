using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using GScripting;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Rendering;

/// <summary>
/// Script images: textures, text and filled shapes that scripts put on top of a
/// level, positioned in tile coordinates or screen pixels, layered against the
/// player and against each other, and updated by script-delivered property changes.
/// </summary>
public sealed class ScriptImageManager
{
    /// <summary>
    /// One script tile unit in native game pixels.
    /// </summary>
    private const int TileSize = 16;

    /// <summary>
    /// The reference font size that text shadow offsets are measured against.
    /// </summary>
    private const float BaseFontSizePx = 16f;

    /// <summary>
    /// This static is set from outside. While it is null, text images draw nothing.
    /// </summary>
    public static ScriptFontCache? FontCache;

    /// <summary>
    /// The arguments are an asset name and a callback that receives the resolved file path, or null
    /// if there is none.
    /// </summary>
    private readonly Action<string, Action<string?>> _resolveAsset;

    public ScriptImageManager(Action<string, Action<string?>> resolveAsset) => _resolveAsset = resolveAsset;

    // a white 1x1 for tinted rectangles and polygon fills
    private Texture2D? _pixel;

    // Layers 0-3 draw behind the player, 4 and up in front of him.
    private readonly SortedDictionary<(string Owner, int Id), ScriptImage> _images = [];

    // one texture per asset, shared by every image drawing it
    private readonly Dictionary<string, Texture2D> _textures = [];

    // polygon scratch: scanline crossings and the drawn points
    private readonly List<Vector2> _polyPts = [];
    private readonly List<float> _polyXs = [];

    /// <summary>
    /// Setting a property on a missing id creates the image with its defaults first. A bad property
    /// is logged and skipped, and the remaining properties still apply.
    /// </summary>
    public void Set(string owner, int id, JsonElement props)
    {
        if (!_images.TryGetValue((owner, id), out ScriptImage? image))
            _images[(owner, id)] = image = new ScriptImage();
        foreach (JsonProperty prop in props.EnumerateObject())
        {
            try { Apply(owner: owner, id: id, image: image, prop: prop.Name, value: prop.Value); }
            catch (Exception e) { Console.WriteLine($"[img] set {owner}:{id}.{prop.Name} failed: {e.Message}"); }
        }
    }

    /// <summary>
    /// Removing an image whose texture is still loading is fine: the asset callback finds nothing
    /// under the key and drops the result.
    /// </summary>
    public void Destroy(string owner, int id) => _images.Remove((owner, id));

    // IDs are per-script namespaces, so a script tearing down (stop, reload) only
    // clears its own images, never another script's
    public void DestroyOwnedBy(string owner)
    {
        // Keys are gathered first because a SortedDictionary cannot be changed while it is being
        // enumerated.
        var dead = new List<(string, int)>();
        foreach ((string, int) key in _images.Keys)
            if (key.Item1 == owner) dead.Add(key);
        foreach ((string, int) key in dead) _images.Remove(key);
    }

    public void Clear() => _images.Clear();

    /// <summary>An image's base position in native game pixels, or false if there's
    /// no such image. The caller applies the clip/composition scaling.</summary>
    internal bool TryGetImagePosition(string owner, int id, out Vector2 posPx)
    {
        if (_images.TryGetValue((owner, id), out ScriptImage? image))
        {
            // World positions are in tile units. X = 2.5 becomes 40 px at 16 px per unit.
            posPx = image.Screen ? new Vector2(image.X, image.Y) : new Vector2(image.X * TileSize, image.Y * TileSize);
            return true;
        }
        posPx = default;
        return false;
    }

    private void Apply(string owner, int id, ScriptImage image, string prop, JsonElement value)
    {
        switch (prop)
        {
            case "x": image.X = (float)value.GetDouble(); break;
            case "y": image.Y = (float)value.GetDouble(); break;
            // A zoom of 0 is allowed. It shrinks text to size 0, which the font cache clamps to 1
            // px.
            case "zoom": image.Zoom = Math.Clamp((float)value.GetDouble(), 0f, 64f); break;
            case "alpha": image.Alpha = Math.Clamp((float)value.GetDouble(), 0f, 1f); break;
            // per-channel tint, 0-1 each
            case "red": image.Red = Math.Clamp((float)value.GetDouble(), 0f, 1f); break;
            case "green": image.Green = Math.Clamp((float)value.GetDouble(), 0f, 1f); break;
            case "blue": image.Blue = Math.Clamp((float)value.GetDouble(), 0f, 1f); break;
            case "visible": image.Visible = value.GetBoolean(); break;
            // sizing override. -1 means unset, use the image's own
            // natural/content size.
            case "width": image.Width = (float)value.GetDouble(); break;
            case "height": image.Height = (float)value.GetDouble(); break;
            // Negative layers become 0, which is behind the player.
            case "layer": image.Layer = Math.Max(0, (int)value.GetDouble()); break;
            case "screen": image.Screen = value.GetBoolean(); break;
            case "text": image.Text = value.GetString() ?? ""; break;
            // family name, falls back to whatever's available, see ScriptFontCache.Get
            case "font": image.Font = (value.GetString() ?? "").ToLowerInvariant(); break;
            // This range matches the font cache's 1 to 256 px. Zoom is still applied on top at
            // draw time and clamped again there.
            case "fontsize": image.FontSize = Math.Clamp((float)value.GetDouble(), 1f, ScriptFontCache.MaxSizePx); break;
            case "textshadow": image.TextShadow = value.GetBoolean(); break;
            case "shadowoffset": image.ShadowOffset = ParseOffset(value.GetString() ?? ""); break;
            case "shadowcolor": image.ShadowColor = ParseTint(value.GetString() ?? ""); break;
            case "style":
                (image.Bold, image.Italic, image.Centered) = ParseStyle(value.GetString() ?? "");
                break;
            // The owner and id are passed so that the asynchronous load can look the image up
            // again later, rather than holding on to this instance.
            case "image": SetImage(owner: owner, id: id, image: image, assetName: value.GetString() ?? ""); break;
            case "imagerect": image.Source = ParseRect(value.GetString() ?? ""); break;
            // A filled shape, vertices in tile units, scaled and anchored like
            // any image. An empty array clears it and the image's own drawing
            // runs instead.
            case "polygon": image.Polygon = ParsePolygon(value); break;
            // Tint sets the same per-channel values as red, green and blue. Whichever is set later
            // wins.
            case "tint":
                Color tint = ParseTint(value.GetString() ?? "");
                // Bytes are mapped to 0-1, so 255 becomes 1.0 and 128 becomes about 0.5.
                image.Red = tint.R / 255f;
                image.Green = tint.G / 255f;
                image.Blue = tint.B / 255f;
                break;
        }
    }

    /// <summary>A source rectangle, "left,top,width,height" in texture pixels.
    /// Empty means back to drawing the whole image.</summary>
    private static Rectangle? ParseRect(string rect)
    {
        if (rect.Length == 0) return null;
        string[] parts = rect.Split(',');
        if (parts.Length != 4 ||
            !float.TryParse(parts[0], CultureInfo.InvariantCulture, out float left) || !float.TryParse(parts[1], CultureInfo.InvariantCulture, out float top) ||
            !float.TryParse(parts[2], CultureInfo.InvariantCulture, out float width) || !float.TryParse(parts[3], CultureInfo.InvariantCulture, out float height))
            throw new FormatException($"imagerect must be 'left,top,width,height', got '{rect}'");
        return new Rectangle((int)left, (int)top, (int)width, (int)height);
    }

    /// <summary>A polygon's anchor-relative vertices, flat [x0,y0,x1,y1,...] in
    /// script tile units. Empty clears it. At least 3 x,y pairs make a shape.</summary>
    private static Vector2[]? ParsePolygon(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array)
            throw new FormatException("polygon must be an array of numbers (x,y pairs)");
        int count = value.GetArrayLength();
        if (count == 0) return null;
        // An odd count or fewer than six numbers is rejected before anything is allocated, so the
        // image keeps its old polygon.
        if (count < 6 || count % 2 != 0)
            throw new FormatException($"polygon needs at least 3 x,y pairs (an even count of numbers), got {count}");
        var vertices = new Vector2[count / 2];
        int i = 0;
        float pendingX = 0f;
        foreach (JsonElement number in value.EnumerateArray())
        {
            // NaN and infinity would break the scanline maths, so one bad number rejects the whole
            // polygon.
            if (number.ValueKind != JsonValueKind.Number || !float.IsFinite((float)number.GetDouble()))
                throw new FormatException($"polygon[{i}] must be a finite number");
            float v = (float)number.GetDouble();
            if (i % 2 == 0) pendingX = v;
            else vertices[i / 2] = new Vector2(pendingX, v);
            i++;
        }
        return vertices;
    }

    /// <summary>A tint color, "r,g,b" in 0-255.</summary>
    private static Color ParseTint(string tint)
    {
        string[] parts = tint.Split(',');
        if (parts.Length != 3 ||
            !byte.TryParse(parts[0], out byte r) || !byte.TryParse(parts[1], out byte g) || !byte.TryParse(parts[2], out byte b))
            throw new FormatException($"tint must be 'r,g,b' (0-255), got '{tint}'");
        return new Color(r, g, b);
    }

    /// <summary>A drop shadow's offset, "x,y" in px.</summary>
    private static Vector2 ParseOffset(string offset)
    {
        string[] parts = offset.Split(',');
        if (parts.Length != 2 || !float.TryParse(parts[0], CultureInfo.InvariantCulture, out float x) || !float.TryParse(parts[1], CultureInfo.InvariantCulture, out float y))
            throw new FormatException($"shadowoffset must be 'x,y' px, got '{offset}'");
        return new Vector2(x, y);
    }

    /// <summary>A text style string: any subset of the letters b (bold),
    /// i (italic) and c (centered), case-insensitive, in any order.</summary>
    private static (bool bold, bool italic, bool centered) ParseStyle(string style)
    {
        bool bold = false, italic = false, centered = false;
        foreach (char c in style)
        {
            switch (char.ToLowerInvariant(c))
            {
                case 'b': bold = true; break;
                case 'i': italic = true; break;
                case 'c': centered = true; break;
                default: throw new FormatException($"style knows 'b', 'i', 'c', got '{c}' in '{style}'");
            }
        }
        return (bold, italic, centered);
    }

    /// <summary>Points an image at an asset, reusing an already loaded texture or
    /// resolving the asset and loading it when it arrives.</summary>
    private void SetImage(string owner, int id, ScriptImage image, string assetName)
    {
        // The name is set before the load begins, and the callback compares against it. A newer
        // SetImage therefore wins over an older load still in flight.
        image.ImageName = assetName;
        // the old picture goes until the new one is in
        image.Texture = null;

        // an empty name just clears the picture
        if (assetName.Length == 0) return;
        if (_textures.TryGetValue(assetName, out Texture2D? texture))
        {
            image.Texture = texture;
            return;
        }
        _resolveAsset(assetName, path =>
        {
            if (path is null || !_images.TryGetValue((owner, id), out ScriptImage? current) || current.ImageName != assetName)
                // gone (image destroyed) or pointed elsewhere by now
                return;
            // Two images that request the same asset at once both get callbacks. The second one
            // reuses the texture the first one loaded.
            if (!_textures.TryGetValue(assetName, out Texture2D? texture))
            {
                try { texture = Texture2D.FromFile(Game1.Instance.GraphicsDevice, path); }
                catch (Exception e) { Console.WriteLine($"[img] '{assetName}' failed to load: {e.Message}"); return; }
                _textures[assetName] = texture;
            }
            current.Texture = texture;
        });
    }

    /// <summary>Draws the world images behind the player (<see cref="DrawUnderPlayer"/>),
    /// in front of him (<see cref="DrawOverPlayer"/>), or the screen ones (<see cref="DrawScreen"/>).</summary>
    public void DrawUnderPlayer(SpriteBatch spriteBatch, Rectangle clipPx)
    {
        // Layers 0-3 draw under the player and 4 and up draw over him, with screen images
        // excluded. Within a pass, lower layers draw first.
        foreach (ScriptImage image in _images.Values.Where(i => !i.Screen && i.Layer <= 3).OrderBy(i => i.Layer)) DrawImage(spriteBatch, image, clipPx);
    }
    public void DrawOverPlayer(SpriteBatch spriteBatch, Rectangle clipPx)
    {
        foreach (ScriptImage image in _images.Values.Where(i => !i.Screen && i.Layer >= 4).OrderBy(i => i.Layer)) DrawImage(spriteBatch, image, clipPx);
    }
    public void DrawScreen(SpriteBatch spriteBatch, Rectangle clipPx)
    {
        foreach (ScriptImage image in _images.Values.Where(i => i.Screen).OrderBy(i => i.Layer)) DrawImage(spriteBatch, image, clipPx);
    }

    /// <summary>Draws one script image the same way either way: positioned in
    /// tile units like any world-space image, or directly in screen pixels with
    /// <see cref="ScriptImage.Screen"/>.</summary>
    private void DrawImage(SpriteBatch spriteBatch, ScriptImage image, Rectangle clipPx)
    {
        // Invisible and fully transparent images are skipped before any font lookup or texture
        // work.
        if (!image.Visible || image.Alpha <= 0f) return;
        float x = image.Screen ? image.X : image.X * TileSize;
        float y = image.Screen ? image.Y : image.Y * TileSize;
        // The tint colour is multiplied by alpha, which gives premultiplied colour for the default
        // blend state.
        var tint = new Color(image.Red, image.Green, image.Blue) * image.Alpha;

        // Text takes priority over a polygon, and a polygon over a picture. An image draws only
        // one of the three.
        if (image.Text.Length > 0)
        {
            // Zoom scales the font's pixel size, so text is baked fresh at each size instead of
            // being scaled. FontSize 16 at zoom 1.5 asks for a 24 px font.
            float sizePx = image.Zoom * image.FontSize;
            SpriteFont? font = FontCache?.Get(image.Font, image.Bold, image.Italic, (int)MathF.Round(sizePx));
            if (font == null) return;
            // For centred text, only x is centred, on the anchor; y stays the top.
            if (image.Centered) x -= font.MeasureString(image.Text).X / 2f;
            // Rounding to whole pixels keeps the baked glyphs sharp.
            var pos = new Vector2(MathF.Round(x), MathF.Round(y));
            if (image.TextShadow)
            {
                // offset is in px at the base font size, scales with the font
                Vector2 offset = image.ShadowOffset * (sizePx / BaseFontSizePx);
                // At a 24 px font the default (1,1) offset becomes (1.5,1.5), which rounds to
                // (2,2).
                var shadowPos = pos + new Vector2(MathF.Round(offset.X), MathF.Round(offset.Y));
                spriteBatch.DrawString(font, image.Text, shadowPos, image.ShadowColor * image.Alpha);
            }
            spriteBatch.DrawString(font, image.Text, pos, tint);
            return;
        }

        if (image.Polygon is not null)
        {
            _pixel ??= CreatePixel(spriteBatch.GraphicsDevice);
            DrawPolygon(spriteBatch, image, x, y, tint, clipPx);
            return;
        }

        if (image.Texture is null)
        {
            // No shape and no picture. Nothing at all while the picture is still
            // on its way (an unloaded image mustn't flash a white square before
            // the texture lands). Only a picture-less image gets a plain tinted
            // rectangle, sized by width/height or one tile.
            if (image.ImageName.Length > 0) return;
            _pixel ??= CreatePixel(spriteBatch.GraphicsDevice);
            // With no width or height set, the rectangle is one tile, 16x16 px before zoom, for
            // screen images as well.
            float width = image.Width >= 0f ? image.Width : TileSize, height = image.Height >= 0f ? image.Height : TileSize;
            spriteBatch.Draw(_pixel, new Rectangle((int)x, (int)y, (int)(width * image.Zoom), (int)(height * image.Zoom)), tint);
            return;
        }
        Rectangle source = image.Source ?? image.Texture.Bounds;
        // An explicit width/height stretches the image over that box, otherwise
        // the picture's own size scaled by zoom.
        if (image.Width >= 0f || image.Height >= 0f)
        {
            // When only one dimension is set, the other comes from the source rectangle, and both
            // are then multiplied by zoom.
            float width = (image.Width >= 0f ? image.Width : source.Width) * image.Zoom, height = (image.Height >= 0f ? image.Height : source.Height) * image.Zoom;
            spriteBatch.Draw(image.Texture, new Rectangle((int)x, (int)y, (int)width, (int)height), source, tint);
        }
        else
        {
            spriteBatch.Draw(image.Texture, new Vector2(x, y), source, tint, 0f, Vector2.Zero, image.Zoom, SpriteEffects.None, 0f);
        }
    }

    /// <summary>
    /// Fills a polygon anchored at (<paramref name="anchorX"/>,
    /// <paramref name="anchorY"/>) px: one polygon unit is
    /// <c>zoom * TileSize</c> px (<c>zoom</c> px for a screen image).
    /// Scanline fill, crisp on the pixel grid, not smoothed.
    /// </summary>
    private void DrawPolygon(SpriteBatch spriteBatch, ScriptImage image, float anchorX, float anchorY, Color color, Rectangle clip)
    {
        // Screen images are drawn 1:1, no tile scaling at all.
        float px = image.Zoom * (image.Screen ? 1f : TileSize);
        // Starting from the extreme values means the first vertex always sets both bounds.
        // Polygons always have at least 3 vertices.
        float minY = float.MaxValue, maxY = float.MinValue;
        _polyPts.Clear();
        foreach (Vector2 v in image.Polygon!)
        {
            var p = new Vector2(anchorX + v.X * px, anchorY + v.Y * px);
            _polyPts.Add(p);
            minY = MathF.Min(minY, p.Y);
            maxY = MathF.Max(maxY, p.Y);
        }
        // The rows the shape spans, limited to the clip area.
        int low = Math.Max((int)MathF.Ceiling(minY - 0.5f), clip.Top);
        int high = Math.Min((int)MathF.Ceiling(maxY - 0.5f) - 1, clip.Bottom - 1);
        int n = _polyPts.Count;
        for (int row = low; row <= high; row++)
        {
            // Sample at the pixel row's centre, row+0.5.
            float scanY = row + 0.5f;
            _polyXs.Clear();
            // Each edge runs from vertex j to vertex i, with j trailing i, so the last vertex
            // closes the shape back to the first.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vector2 a = _polyPts[j], b = _polyPts[i];
                // A half-open test on the edge's ends. A vertex lying exactly on the scanline is
                // counted once, which keeps the crossings in pairs; horizontal edges never divide
                // by zero.
                if (a.Y <= scanY != b.Y <= scanY)
                    _polyXs.Add(a.X + (scanY - a.Y) / (b.Y - a.Y) * (b.X - a.X));
            }
            _polyXs.Sort();
            // After sorting, crossings pair up as entry and exit (even-odd fill).
            // Self-intersecting shapes leave holes where they overlap.
            for (int i = 0; i + 1 < _polyXs.Count; i += 2)
            {
                // Pixel centres at column + 0.5, like the scanline; a pixel is
                // filled when its centre lies between the two crossings.
                int left = Math.Max((int)MathF.Ceiling(_polyXs[i] - 0.5f), clip.Left);
                int right = Math.Min((int)MathF.Ceiling(_polyXs[i + 1] - 0.5f) - 1, clip.Right - 1);
                if (right >= left) spriteBatch.Draw(_pixel, new Rectangle(left, row, right - left + 1, 1), color);
            }
        }
    }

    private static Texture2D CreatePixel(GraphicsDevice device)
    {
        var pixel = new Texture2D(device, 1, 1);
        pixel.SetData([Color.White]);
        return pixel;
    }

    private sealed class ScriptImage
    {
        public Texture2D? Texture;
        public string ImageName = "";
        public float Zoom = 1f;
        public float Red = 1f, Green = 1f, Blue = 1f;
        public float Alpha = 1f;
        public bool Visible = true;
        public int Layer = 4;
        public string Text = "";
        public string Font = "";
        public float FontSize = 16f;

        /// <summary>Drop shadow, text only. Offset is in pixels at the base font
        /// size (1,1 default) so it scales with zoomed fonts.</summary>
        public bool TextShadow;
        public Vector2 ShadowOffset = Vector2.One;
        public Color ShadowColor = Color.Black;
        public float X, Y;
        public bool Screen;
        public bool Bold, Italic, Centered;
        /// <summary>Explicit drawn size before zoom. -1 means no explicit size:
        /// the image's own natural/content size is used.</summary>
        public float Width = -1f, Height = -1f;
        public Rectangle? Source;
        public Vector2[]? Polygon;
    }
}

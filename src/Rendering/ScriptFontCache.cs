using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Rendering;

/// <summary>
/// Bakes SpriteFonts out of raw TTFs for script text. Sizes are runtime numbers
/// straight from scripts, anything from 1 to 256 px, so fonts get baked on demand
/// at whatever size shows up, and the sizes a game actually uses stay cached.
/// </summary>
public sealed class ScriptFontCache
{
    /// <summary>
    /// Requested sizes above this are clamped down to it in Get, so the cache holds at most this
    /// many sizes per face and style.
    /// </summary>
    public const int MaxSizePx = 256;

    // A point is 1/72 inch and screens are 96dpi, so a requested pixel size is
    // divided by this to get the size in points the generator is asked for.
    private readonly GraphicsDevice _device;
    private const float PixelsPerPoint = 96f / 72f;

    private readonly Dictionary<(string family, bool bold, bool italic), string> _faces = new();
    // Per font file: full line height (ascender to descender) over the em size,
    // applied to the generated size.
    private readonly Dictionary<string, float> _lineHeightPerEm = new();
    private readonly Dictionary<(string family, bool bold, bool italic, int size), SpriteFont> _fonts = new();

    public ScriptFontCache(GraphicsDevice device) => _device = device;

    public void RegisterFace(string family, bool bold, bool italic, string ttfPath)
    {
        KernSmith.Font.Models.FontInfo fontInfo = KernSmith.BmFont.ReadFontInfo(ttfPath);
        // Line height per em, measured once per file. If the ascender is 1800 units, the descender
        // -400 and the em 2048, the result is 2200/2048, about 1.07.
        _lineHeightPerEm[ttfPath] = (float)(fontInfo.Ascender - fontInfo.Descender) / fontInfo.UnitsPerEm;
        // Family names are kept lower-case, so lookups in Get ignore case. Registering the same
        // family and style again replaces the path, and the family's fonts are baked anew.
        _faces[(family.ToLowerInvariant(), bold, italic)] = ttfPath;
        foreach (var key in _fonts.Keys.Where(k => k.family == family.ToLowerInvariant()).ToList()) _fonts.Remove(key);
    }

    public SpriteFont? Get(string family, bool bold, bool italic, int sizePx)
    {
        // Clamping before building the key means 0 and 1 share one entry, and so do 300 and 256.
        sizePx = Math.Clamp(sizePx, 1, MaxSizePx);
        (string family, bool bold, bool italic)? face = ResolveFace(family.ToLowerInvariant(), bold, italic);
        if (face == null) return null;
        // The key uses the requested bold and italic, not those of the face found. A regular face
        // standing in for bold is cached under the bold key, with the bold synthesized.
        var key = (face.Value.family, bold, italic, sizePx);
        if (_fonts.TryGetValue(key, out SpriteFont? font)) return font;
        // Styles are synthesized only for the parts the resolved face lacks. Bold asked of a bold
        // face is not emboldened a second time.
        font = Build(_faces[face.Value], sizePx, syntheticBold: bold && !face.Value.bold, syntheticItalic: italic && !face.Value.italic);
        // A null from a failed build is cached too, so a broken font or size is attempted once and
        // not on every frame.
        _fonts[key] = font;
        return font;
    }

    // The exact style first, then either style alone, then the family's regular
    // face; a family without any registered face falls back to the "" family.
    private (string family, bool bold, bool italic)? ResolveFace(string family, bool bold, bool italic)
    {
        // Order matters: bold alone is tried before italic alone, so a bold-italic request gets a
        // bold face ahead of an italic one.
        foreach ((string f, bool b, bool i) in new[] { (family, bold, italic), (family, bold, false), (family, false, italic), (family, false, false) })
            if (_faces.ContainsKey((f, b, i))) return (f, b, i);
        // This recursion runs at most once, because the "" family stops it.
        if (family.Length > 0) return ResolveFace("", bold, italic);
        return null;
    }

    private SpriteFont? Build(string ttfPath, int sizePx, bool syntheticBold, bool syntheticItalic)
    {
        try
        {
            var opts = new KernSmith.FontGeneratorOptions
            {
                Size = sizePx / PixelsPerPoint * _lineHeightPerEm[ttfPath],
                Characters = KernSmith.CharacterSet.Ascii,
                Bold = syntheticBold,
                Italic = syntheticItalic,
                Padding = new KernSmith.Padding(0),
                Spacing = new KernSmith.Spacing(1),
                MaxTextureSize = 4096,
                AutofitTexture = true,
                FallbackCharacter = '?',
                EnableHinting = true,
            };

            KernSmith.Output.BmFontResult result = KernSmith.BmFont.Generate(ttfPath, opts);
            if (result.Pages.Count != 1)
                // SpriteFont takes a single texture
                throw new InvalidOperationException($"{result.Pages.Count} atlas pages, SpriteFont takes exactly one");
            KernSmith.Atlas.AtlasPage page = result.Pages[0];
            var texture = new Texture2D(_device, page.Width, page.Height, mipmap: false, SurfaceFormat.Color);
            // The generator supplies premultiplied pixels, matching the default premultiplied
            // blending of SpriteBatch.
            texture.SetData(page.GetPremultipliedRgbaPixelData());
            // SpriteFont maps chars, so only code points that fit in one
            List<KernSmith.Output.Model.CharEntry> glyphs = result.Model.Characters
                .Where(c => c.Id is >= 0 and <= ushort.MaxValue)
                .OrderBy(c => c.Id)
                .ToList();
            var characters = new List<char>(glyphs.Count);
            var glyphBounds = new List<Microsoft.Xna.Framework.Rectangle>(glyphs.Count);
            var cropping = new List<Microsoft.Xna.Framework.Rectangle>(glyphs.Count);
            var kerning = new List<Microsoft.Xna.Framework.Vector3>(glyphs.Count);
            foreach (KernSmith.Output.Model.CharEntry glyph in glyphs)
            {
                characters.Add((char)glyph.Id);
                glyphBounds.Add(new Microsoft.Xna.Framework.Rectangle(glyph.X, glyph.Y, glyph.Width, glyph.Height));
                // Cropping holds only the vertical offset, since the horizontal bearing goes into
                // the kerning's first component.
                cropping.Add(new Microsoft.Xna.Framework.Rectangle(0, glyph.YOffset, glyph.Width, glyph.Height));
                kerning.Add(new Microsoft.Xna.Framework.Vector3(
                    glyph.XOffset, glyph.Width, glyph.XAdvance - glyph.XOffset - glyph.Width));
            }
            // Line spacing comes from the generated font's own line height. Spacing between
            // characters is 0 because the bearings already carry it.
            return new SpriteFont(texture, glyphBounds, cropping, characters,
                result.Model.Common.LineHeight, 0f, kerning, '?');
        }
        catch (Exception e)
        {
            // A font that fails to build should not take the whole level down
            Console.WriteLine($"[content] script font '{ttfPath}' @{sizePx}px failed to build: {e.Message}");
            return null;
        }
    }
}

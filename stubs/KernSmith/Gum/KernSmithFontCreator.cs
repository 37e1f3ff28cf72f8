// Stand-in for KernSmith's font creator for Gum: Gum text asks it for a font by family, size in
// points and style, and it bakes one with BmFont.Generate on first use. A style the family has no
// face for is synthesized from its nearest face; an unknown family takes the first one registered.
using KernSmith.Atlas;
using KernSmith.Font.Models;
using KernSmith.Output;
using KernSmith.Output.Model;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenderingLibrary.Graphics;

namespace KernSmith.Gum;

public sealed class KernSmithFontCreator(GraphicsDevice device) : IInMemoryFontCreator
{
    private static readonly Dictionary<(string family, bool bold, bool italic), (string path, float lineHeightPerEm)> Faces = new();
    private static string _firstFamily = "";
    private readonly Dictionary<(string family, int size, bool bold, bool italic), BitmapFont?> _fonts = new();

    // style is null for the regular face, else names Bold and/or Italic. The file is read here, so
    // a missing or broken one throws.
    public static void RegisterFont(string family, string path, string? style)
    {
        FontInfo info = BmFont.ReadFontInfo(path);
        if (Faces.Count == 0) _firstFamily = family.ToLowerInvariant();
        Faces[(family.ToLowerInvariant(), style?.Contains("Bold", StringComparison.OrdinalIgnoreCase) == true,
            style?.Contains("Italic", StringComparison.OrdinalIgnoreCase) == true)]
            = (Path.GetFullPath(path), (float)(info.Ascender - info.Descender) / info.UnitsPerEm);
    }

    public BitmapFont? TryCreateFont(string family, int fontSize, bool bold, bool italic)
    {
        var key = (family.ToLowerInvariant(), fontSize, bold, italic);
        if (_fonts.TryGetValue(key, out BitmapFont? font)) return font;
        // As ScriptFontCache resolves: the exact style, bold alone, italic alone, regular.
        foreach (string f in new[] { key.Item1, _firstFamily })
            foreach ((bool b, bool i) in new[] { (bold, italic), (bold, false), (false, italic), (false, false) })
                if (Faces.TryGetValue((f, b, i), out var face))
                    return _fonts[key] = Build(face.path, face.lineHeightPerEm, fontSize, bold && !b, italic && !i);
        return _fonts[key] = null;
    }

    private BitmapFont? Build(string path, float lineHeightPerEm, int fontSize, bool syntheticBold, bool syntheticItalic)
    {
        try
        {
            BmFontResult result = BmFont.Generate(path, new FontGeneratorOptions
            {
                // The size in points is the em, and the generator takes the line height.
                Size = fontSize * lineHeightPerEm,
                Characters = CharacterSet.UiText,
                Bold = syntheticBold,
                Italic = syntheticItalic,
                Padding = new Padding(0),
                Spacing = new Spacing(1),
                MaxTextureSize = 4096,
                AutofitTexture = true,
                FallbackCharacter = '?',
                EnableHinting = true,
            });
            AtlasPage page = result.Pages[0];
            var texture = new Texture2D(device, page.Width, page.Height, false, SurfaceFormat.Color);
            texture.SetData(page.GetPremultipliedRgbaPixelData());
            List<CharEntry> glyphs = result.Model.Characters.OrderBy(c => c.Id).ToList();
            return new BitmapFont(new SpriteFont(texture,
                glyphs.Select(g => new Rectangle(g.X, g.Y, g.Width, g.Height)).ToList(),
                glyphs.Select(g => new Rectangle(0, g.YOffset, g.Width, g.Height)).ToList(),
                glyphs.Select(g => (char)g.Id).ToList(),
                result.Model.Common.LineHeight, 0f,
                glyphs.Select(g => new Vector3(g.XOffset, g.Width, g.XAdvance - g.XOffset - g.Width)).ToList(), '?'));
        }
        catch (Exception e)
        {
            Console.WriteLine($"[content] font '{path}' @{fontSize} failed to build: {e.Message}");
            return null;
        }
    }
}

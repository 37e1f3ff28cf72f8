// Stand-in for KernSmith: reads a TrueType face's metrics and bakes the face into a bitmap font of
// one atlas page in the BMFont layout, rasterized with StbTrueTypeSharp. The options' Size is the
// line height in points from ascender to descender (hhea metrics), drawn at 96 dpi, so the em comes
// out at Size * 96 / 72 * UnitsPerEm / (Ascender - Descender) pixels.
using KernSmith.Atlas;
using KernSmith.Font.Models;
using KernSmith.Output;
using KernSmith.Output.Model;
using StbTrueTypeSharp;

namespace KernSmith;

public static unsafe class BmFont
{
    private sealed record Glyph(int Id, int Width, int Height, byte[] Coverage, int XOffset, int YOffset, int XAdvance);

    public static FontInfo ReadFontInfo(string ttfPath)
    {
        using StbTrueType.stbtt_fontinfo font = Load(ttfPath);
        int ascent, descent, lineGap;
        StbTrueType.stbtt_GetFontVMetrics(font, &ascent, &descent, &lineGap);
        return new FontInfo(ascent, descent, (int)MathF.Round(1f / StbTrueType.stbtt_ScaleForMappingEmToPixels(font, 1f)));
    }

    public static BmFontResult Generate(string ttfPath, FontGeneratorOptions options)
    {
        using StbTrueType.stbtt_fontinfo font = Load(ttfPath);
        int ascent, descent, lineGap;
        StbTrueType.stbtt_GetFontVMetrics(font, &ascent, &descent, &lineGap);
        float sizePx = options.Size * 96f / 72f;
        float scale = sizePx / (ascent - descent);
        int baseline = (int)MathF.Round(ascent * scale);
        // Synthetic bold widens strokes by about a 24th of the pixel size, synthetic italic slants by 12 degrees.
        int bolden = options.Bold ? Math.Max(1, (int)MathF.Round(sizePx / 24f)) : 0;
        float slant = options.Italic ? MathF.Tan(12f * MathF.PI / 180f) : 0f;

        var glyphs = new List<Glyph>();
        foreach (int id in options.Characters.CodePoints)
        {
            int index = StbTrueType.stbtt_FindGlyphIndex(font, id);
            if (index == 0) index = StbTrueType.stbtt_FindGlyphIndex(font, options.FallbackCharacter);
            int advance, bearing, x0, y0, x1, y1;
            StbTrueType.stbtt_GetGlyphHMetrics(font, index, &advance, &bearing);
            StbTrueType.stbtt_GetGlyphBitmapBox(font, index, scale, scale, &x0, &y0, &x1, &y1);
            int w = x1 - x0, h = y1 - y0;
            var coverage = new byte[w * h];
            if (w > 0 && h > 0)
                fixed (byte* p = coverage) StbTrueType.stbtt_MakeGlyphBitmap(font, p, w, h, w, scale, scale, index);
            if (bolden > 0 && w > 0) (coverage, w) = (Bolden(coverage, w, h, bolden), w + bolden);
            if (slant > 0 && w > 0) (coverage, w, x0) = Slant(coverage, w, h, x0, y0, slant);
            glyphs.Add(new Glyph(id, w, h, coverage, x0, baseline + y0, (int)MathF.Round(advance * scale) + bolden));
        }

        // The page grows by doubling until every glyph fits, up to MaxTextureSize.
        int pad = options.Padding.All, side = options.AutofitTexture ? 64 : options.MaxTextureSize;
        (int x, int y)[] at;
        while ((at = Pack(glyphs, side, pad, options.Spacing.All)).Length == 0)
            if ((side *= 2) > options.MaxTextureSize)
                throw new InvalidOperationException($"the glyphs do not fit one {options.MaxTextureSize} px page");
        var page = new byte[side * side];
        var chars = new List<CharEntry>(glyphs.Count);
        for (int i = 0; i < glyphs.Count; i++)
        {
            Glyph g = glyphs[i];
            for (int r = 0; r < g.Height; r++)
                Array.Copy(g.Coverage, r * g.Width, page, (at[i].y + pad + r) * side + at[i].x + pad, g.Width);
            chars.Add(new CharEntry(g.Id, at[i].x, at[i].y, g.Width + 2 * pad, g.Height + 2 * pad,
                g.XOffset - pad, g.YOffset - pad, g.XAdvance));
        }
        var common = new CommonBlock((int)MathF.Round((ascent - descent + lineGap) * scale));
        return new BmFontResult([new AtlasPage(side, side, page)], new BmFontModel(chars, common));
    }

    private static StbTrueType.stbtt_fontinfo Load(string ttfPath) =>
        StbTrueType.CreateFont(File.ReadAllBytes(ttfPath), 0)
        ?? throw new InvalidDataException($"'{ttfPath}' is not a TrueType font");

    // Shelf packing, tallest glyphs first, left to right in rows. Empty when the page is too small.
    private static (int x, int y)[] Pack(List<Glyph> glyphs, int side, int pad, int spacing)
    {
        var at = new (int x, int y)[glyphs.Count];
        int x = 0, y = 0, rowHeight = 0;
        foreach (int i in Enumerable.Range(0, glyphs.Count).OrderByDescending(i => glyphs[i].Height))
        {
            int w = glyphs[i].Width + 2 * pad, h = glyphs[i].Height + 2 * pad;
            if (x + w > side) (x, y, rowHeight) = (0, y + rowHeight + spacing, 0);
            if (x + w > side || y + h > side) return [];
            at[i] = (x, y);
            x += w + spacing;
            rowHeight = Math.Max(rowHeight, h);
        }
        return at;
    }

    // Smears each row n pixels to the right, so every stroke grows n pixels wider.
    private static byte[] Bolden(byte[] src, int w, int h, int n)
    {
        var dst = new byte[(w + n) * h];
        for (int r = 0; r < h; r++)
            for (int x = 0; x < w; x++)
                for (int k = 0; k <= n; k++)
                    dst[r * (w + n) + x + k] = Math.Max(dst[r * (w + n) + x + k], src[r * w + x]);
        return dst;
    }

    // Shears each row right by slant pixels per pixel above the baseline (the top row is y0 below
    // it, y0 negative above), splitting each pixel between two neighbours. Returns the new bitmap,
    // its width and its left offset from the pen.
    private static (byte[], int, int) Slant(byte[] src, int w, int h, int x0, int y0, float slant)
    {
        int left = (int)MathF.Floor(-(y0 + h - 0.5f) * slant);
        int width = w + (int)(-(y0 + 0.5f) * slant - left) + 1;
        var dst = new byte[width * h];
        for (int r = 0; r < h; r++)
        {
            float dx = -(y0 + r + 0.5f) * slant - left, f = dx - (int)dx;
            for (int x = 0; x < w; x++)
            {
                dst[r * width + x + (int)dx] += (byte)(src[r * w + x] * (1 - f));
                dst[r * width + x + (int)dx + 1] += (byte)(src[r * w + x] * f);
            }
        }
        return (dst, width, x0 + left);
    }
}

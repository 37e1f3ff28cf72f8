// Stand-in for KernSmith: one atlas page of white glyphs, held as coverage (one byte a pixel).
namespace KernSmith.Atlas;

public sealed class AtlasPage(int width, int height, byte[] coverage)
{
    public int Width { get; } = width;
    public int Height { get; } = height;

    // R, G, B, A a pixel, premultiplied: white at the glyph's coverage is that coverage in every channel.
    public byte[] GetPremultipliedRgbaPixelData()
    {
        var rgba = new byte[coverage.Length * 4];
        for (int i = 0; i < coverage.Length; i++)
            rgba[4 * i] = rgba[4 * i + 1] = rgba[4 * i + 2] = rgba[4 * i + 3] = coverage[i];
        return rgba;
    }
}

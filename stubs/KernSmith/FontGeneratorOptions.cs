// Stand-in for KernSmith: what BmFont.Generate is asked to bake.
namespace KernSmith;

public sealed class FontGeneratorOptions
{
    // The line height in points at 96 dpi, ascender to descender.
    public float Size { get; init; }
    public CharacterSet Characters { get; init; } = CharacterSet.Ascii;
    // Synthetic styles, drawn from the face given: bold widens strokes, italic slants them.
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    // Empty pixels around each glyph inside its atlas rectangle.
    public Padding Padding { get; init; }
    // Empty pixels between neighbouring atlas rectangles.
    public Spacing Spacing { get; init; }
    public int MaxTextureSize { get; init; } = 4096;
    // Start from a small page and double it until the glyphs fit, instead of one page of MaxTextureSize.
    public bool AutofitTexture { get; init; }
    // Drawn for every character the font lacks.
    public char FallbackCharacter { get; init; } = '?';
    // stb_truetype has no hinter: glyphs are only placed on whole pixels either way.
    public bool EnableHinting { get; init; }
}

public sealed class CharacterSet
{
    // Printable ASCII, space to tilde.
    public static CharacterSet Ascii { get; } = new() { CodePoints = Enumerable.Range(32, 95).ToArray() };

    // What Gum text bakes: ASCII, Latin-1 and the punctuation the client's own strings use (– — ‘ ’ “ ” • …).
    internal static CharacterSet UiText { get; } = new()
    {
        CodePoints = [.. Enumerable.Range(32, 95), .. Enumerable.Range(160, 96), 0x2013, 0x2014, 0x2018, 0x2019, 0x201C, 0x201D, 0x2022, 0x2026],
    };

    internal int[] CodePoints { get; private init; } = [];
}

public readonly record struct Padding(int All);

public readonly record struct Spacing(int All);

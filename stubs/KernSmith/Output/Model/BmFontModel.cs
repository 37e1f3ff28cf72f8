// Stand-in for KernSmith: the glyph table of a baked font, in the BMFont layout.
namespace KernSmith.Output.Model;

public sealed record BmFontModel(IReadOnlyList<CharEntry> Characters, CommonBlock Common);

// LineHeight: pixels from one line's top to the next.
public sealed record CommonBlock(int LineHeight);

// X, Y, Width, Height: the glyph's rectangle on the page. XOffset: pixels from the pen to the
// rectangle's left; YOffset: from the line's top to the rectangle's top; XAdvance: pen movement.
public sealed record CharEntry(int Id, int X, int Y, int Width, int Height, int XOffset, int YOffset, int XAdvance);

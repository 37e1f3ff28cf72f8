// Stand-in for KernSmith: a face's vertical metrics in font units (the Descender is negative).
namespace KernSmith.Font.Models;

public sealed record FontInfo(int Ascender, int Descender, int UnitsPerEm);

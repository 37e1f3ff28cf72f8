// Stand-in for KernSmith: a baked bitmap font, its atlas pages and its glyph table.
using KernSmith.Atlas;
using KernSmith.Output.Model;

namespace KernSmith.Output;

public sealed record BmFontResult(IReadOnlyList<AtlasPage> Pages, BmFontModel Model);

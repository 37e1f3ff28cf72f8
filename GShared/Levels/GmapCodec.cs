namespace GShared.Levels;

/// <summary>
/// Encodes and decodes gmaps. The encoded form (as in <see cref="LevelCodec"/>: little-endian,
/// BinaryWriter strings):
/// <code>
///   "GGM1"                       magic
///   int32 width, int32 height    in cells, 1..65535 each
///   width*height strings         the member level names, row-major ("" = empty cell)
/// </code>
/// Nothing may follow; malformed input throws <see cref="InvalidDataException"/>. It travels
/// compressed with <see cref="LevelCodec.Compress"/>.
///
/// A server keeps a gmap as source text (<see cref="Parse"/>): one line a row of cells, the member
/// level names separated by spaces, '-' for an empty cell, every row as long; '#' starts a comment.
/// </summary>
public static class GmapCodec
{
    private const string Magic = "GGM1";

    public static byte[] Encode(GmapData map)
    {
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream))
        {
            w.Write(System.Text.Encoding.ASCII.GetBytes(Magic));
            w.Write(map.Width);
            w.Write(map.Height);
            for (int row = 0; row < map.Height; row++)
                for (int col = 0; col < map.Width; col++) w.Write(map.NameAt(col, row));
        }
        return stream.ToArray();
    }

    public static GmapData Decode(byte[] raw) => LevelCodec.Read(raw, Magic, r =>
    {
        int width = LevelCodec.Size(r), height = LevelCodec.Size(r);
        if ((long)width * height > r.BaseStream.Length - r.BaseStream.Position)
            throw new InvalidDataException($"A {width}x{height} gmap does not fit.");
        var names = new string[width * height];
        for (int i = 0; i < names.Length; i++) names[i] = r.ReadString();
        return new GmapData(width, height, names);
    });

    public static GmapData Parse(string name, string text)
    {
        var rows = text.Split('\n')
            .Select(line => line.Split('#')[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Where(cells => cells.Length > 0).ToList();
        if (rows.Count == 0 || rows.Any(cells => cells.Length != rows[0].Length))
            throw new InvalidDataException($"{name}: the rows are missing or of different lengths.");
        return new GmapData(rows[0].Length, rows.Count,
            rows.SelectMany(cells => cells).Select(cell => cell == "-" ? "" : cell).ToArray());
    }
}

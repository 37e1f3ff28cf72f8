using System.IO.Compression;

namespace GShared.Levels;

/// <summary>
/// Encodes and decodes levels. The encoded form (integers and floats little-endian, strings as
/// BinaryWriter writes them: a 7-bit encoded byte length, then UTF-8):
/// <code>
///   "GLV1"                                  magic
///   string name, string partOf
///   int32 width, int32 height               1..65535 each
///   int32 layerCount, then per layer width*height int32 tile ids, row-major (-1 = empty)
///   int32 typeCount, then typeCount x (int32 tileId, int32 type)
///   int32 linkCount, then linkCount x (float x, y, w, h, string target, float targetX, targetY)
/// </code>
/// Nothing may follow. On the wire the encoded bytes (and a gmap's, <see cref="GmapCodec"/>) travel
/// zlib-compressed (<see cref="Compress"/>), beside their raw length. Malformed input throws
/// <see cref="InvalidDataException"/>.
///
/// A server keeps its levels as source text (<see cref="Parse"/>), one command a line, '#' starting
/// a comment:
/// <code>
///   size W H                    first; the level has no layers yet
///   partof NAME                 the name the level announces itself by
///   layer ID                    adds a layer filled with tile ID (-1 = empty); rect and row paint the newest layer
///   rect X Y W H ID             fills a rectangle with tile ID
///   row Y ID ID ...             sets row Y from x = 0 on
///   type T ID ID ...            tiles ID ... have type T (22 = solid)
///   link X Y W H TARGET TX TY   a link rectangle leading to level TARGET at (TX, TY)
/// </code>
/// </summary>
public static class LevelCodec
{
    private const string Magic = "GLV1";

    public static byte[] Encode(LevelData level)
    {
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream))
        {
            w.Write(System.Text.Encoding.ASCII.GetBytes(Magic));
            w.Write(level.Name);
            w.Write(level.PartOf);
            w.Write(level.Width);
            w.Write(level.Height);
            w.Write(level.Layers.Count);
            foreach (int[] layer in level.Layers)
                foreach (int id in layer) w.Write(id);
            w.Write(level.TileTypes.Count);
            foreach (var (id, type) in level.TileTypes) { w.Write(id); w.Write(type); }
            w.Write(level.Links.Count);
            foreach (var link in level.Links)
            {
                w.Write(link.X); w.Write(link.Y); w.Write(link.Width); w.Write(link.Height);
                w.Write(link.Target); w.Write(link.TargetX); w.Write(link.TargetY);
            }
        }
        return stream.ToArray();
    }

    public static LevelData Decode(byte[] raw) => Read(raw, Magic, r =>
    {
        string name = r.ReadString(), partOf = r.ReadString();
        var level = new LevelData(name, Size(r), Size(r)) { PartOf = partOf };
        for (int n = Count(r, 4L * level.Width * level.Height); n > 0; n--)
        {
            int layer = level.AddLayer(-1);
            for (int i = 0; i < level.Width * level.Height; i++) level.Layers[layer][i] = r.ReadInt32();
        }
        for (int n = Count(r, 8); n > 0; n--) level.TileTypes[r.ReadInt32()] = r.ReadInt32();
        for (int n = Count(r, 25); n > 0; n--)
            level.Links.Add(new LevelLink(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                r.ReadString(), r.ReadSingle(), r.ReadSingle()));
        return level;
    });

    public static byte[] Compress(byte[] raw)
    {
        using var stream = new MemoryStream();
        using (var z = new ZLibStream(stream, CompressionLevel.Optimal)) z.Write(raw);
        return stream.ToArray();
    }

    /// <summary>Inflates to exactly <paramref name="rawSize"/> bytes.</summary>
    public static byte[] Decompress(byte[] deflated, int rawSize)
    {
        if (rawSize < 0) throw new InvalidDataException($"Negative raw size {rawSize}.");
        var raw = new byte[rawSize];
        try
        {
            using var z = new ZLibStream(new MemoryStream(deflated), CompressionMode.Decompress);
            z.ReadExactly(raw);
            if (z.ReadByte() != -1) throw new InvalidDataException($"Data inflates past {rawSize} bytes.");
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException($"Data inflates to fewer than {rawSize} bytes.");
        }
        return raw;
    }

    public static LevelData Parse(string name, string text)
    {
        LevelData? level = null;
        string[] lines = text.Split('\n');
        for (int n = 0; n < lines.Length; n++)
        {
            string[] f = lines[n].Split('#')[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0) continue;
            try
            {
                if (f[0] == "size") { level = new LevelData(name, Int(f[1]), Int(f[2])); continue; }
                if (level is null) throw new FormatException("'size' must come first");
                int top = level.Layers.Count - 1;
                switch (f[0])
                {
                    case "partof": level.PartOf = f[1]; break;
                    case "layer": level.AddLayer(Int(f[1])); break;
                    case "rect":
                        int rx = Int(f[1]), ry = Int(f[2]), id = Int(f[5]);
                        for (int y = ry; y < ry + Int(f[4]); y++)
                            for (int x = rx; x < rx + Int(f[3]); x++) level.SetTile(top, x, y, id);
                        break;
                    case "row":
                        for (int x = 0; x < f.Length - 2; x++) level.SetTile(top, x, Int(f[1]), Int(f[x + 2]));
                        break;
                    case "type":
                        for (int i = 2; i < f.Length; i++) level.TileTypes[Int(f[i])] = Int(f[1]);
                        break;
                    case "link":
                        level.Links.Add(new LevelLink(Float(f[1]), Float(f[2]), Float(f[3]), Float(f[4]),
                            f[5], Float(f[6]), Float(f[7])));
                        break;
                    default: throw new FormatException($"unknown command '{f[0]}'");
                }
            }
            catch (Exception e) when (e is FormatException or OverflowException or IndexOutOfRangeException or ArgumentOutOfRangeException)
            {
                throw new InvalidDataException($"{name} line {n + 1}: {e.Message}");
            }
        }
        return level ?? throw new InvalidDataException($"{name}: no 'size' line");
    }

    /// <summary>Checks the magic, runs the body and refuses a short, long or garbled blob.</summary>
    internal static T Read<T>(byte[] raw, string magic, Func<BinaryReader, T> body)
    {
        using var r = new BinaryReader(new MemoryStream(raw));
        try
        {
            if (!r.ReadBytes(magic.Length).SequenceEqual(System.Text.Encoding.ASCII.GetBytes(magic))) throw new InvalidDataException("Bad magic.");
            T result = body(r);
            if (r.BaseStream.Position != raw.Length) throw new InvalidDataException("Trailing bytes.");
            return result;
        }
        catch (Exception e) when (e is EndOfStreamException or FormatException or ArgumentException)
        {
            throw new InvalidDataException("Truncated or garbled data.", e);
        }
    }

    /// <summary>A width or height: 1..65535.</summary>
    internal static int Size(BinaryReader r)
    {
        int size = r.ReadInt32();
        return size is >= 1 and <= ushort.MaxValue ? size : throw new InvalidDataException($"Bad size {size}.");
    }

    /// <summary>A count of items of at least <paramref name="itemBytes"/> bytes each that the rest
    /// of the blob can hold.</summary>
    internal static int Count(BinaryReader r, long itemBytes)
    {
        int count = r.ReadInt32();
        long left = r.BaseStream.Length - r.BaseStream.Position;
        return count >= 0 && count * itemBytes <= left ? count : throw new InvalidDataException($"Bad count {count}.");
    }

    private static int Int(string s) => int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    private static float Float(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
}

namespace GShared.Levels;

/// <summary>
/// One level: Width x Height tiles in layers drawn in list order, the links leading out of it and
/// its tile types. A layer is a row-major array of tile ids, -1 where the layer is empty. A tile's
/// type comes from <see cref="TileTypes"/> (tile id -> type, unlisted ids are 0): the topmost layer
/// with a tile at a spot decides it. Type 22 is solid; off the board reads as -1.
/// </summary>
public sealed class LevelData
{
    public const int Solid = 22;

    /// <summary>The name the level was encoded under.</summary>
    public string Name { get; }
    /// <summary>The name the level announces itself by (e.g. its gmap); "" when none.</summary>
    public string PartOf { get; set; } = "";
    public int Width { get; }
    public int Height { get; }
    public List<int[]> Layers { get; } = [];
    public List<LevelLink> Links { get; } = [];
    public Dictionary<int, int> TileTypes { get; } = [];

    public LevelData(string name, int width, int height)
    {
        Name = name;
        Width = width;
        Height = height;
    }

    /// <summary>Adds a layer filled with one tile id and returns its index.</summary>
    public int AddLayer(int tileId)
    {
        Layers.Add(Enumerable.Repeat(tileId, Width * Height).ToArray());
        return Layers.Count - 1;
    }

    public int GetTile(int layer, int x, int y) => Layers[layer][y * Width + x];

    public void SetTile(int layer, int x, int y, int tileId) => Layers[layer][y * Width + x] = tileId;

    /// <summary>The type of the tile under a point in tiles; -1 off the board.</summary>
    public int TileType(float x, float y)
    {
        int tx = (int)MathF.Floor(x), ty = (int)MathF.Floor(y);
        if (tx < 0 || ty < 0 || tx >= Width || ty >= Height) return -1;
        for (int layer = Layers.Count - 1; layer >= 0; layer--)
        {
            int id = Layers[layer][ty * Width + tx];
            if (id >= 0) return TileTypes.GetValueOrDefault(id);
        }
        return 0;
    }

    /// <summary>Whether a rectangle in tiles touches a solid tile or leaves the board. The far
    /// edges are exclusive; an empty rectangle tests the tile under its corner.</summary>
    public bool RectBlocked(float x, float y, float w, float h)
    {
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        int x1 = Math.Max(x0, (int)MathF.Ceiling(x + w) - 1), y1 = Math.Max(y0, (int)MathF.Ceiling(y + h) - 1);
        for (int ty = y0; ty <= y1; ty++)
            for (int tx = x0; tx <= x1; tx++)
            {
                int type = TileType(tx, ty);
                if (type < 0 || type == Solid) return true;
            }
        return false;
    }

    /// <summary>Whether this data was encoded as the level of that name (case-insensitive).</summary>
    public bool NameIs(string levelName) => string.Equals(Name, levelName, StringComparison.OrdinalIgnoreCase);
}

/// <summary>A rectangle of a level, in tiles, that takes a player to (TargetX, TargetY) of Target.</summary>
public sealed record LevelLink(float X, float Y, float Width, float Height, string Target, float TargetX, float TargetY)
{
    public bool Contains(float x, float y) => x >= X && y >= Y && x < X + Width && y < Y + Height;
}

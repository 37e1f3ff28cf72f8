using GShared.Levels;
using Microsoft.Xna.Framework;

namespace GClient.Levels;

/// <summary>
/// The client's window over a gmap: a grid of member levels of SegW x SegH tiles each, of which
/// the cells within <see cref="WindowRadius"/> (Chebyshev) of <see cref="Center"/> are loaded.
/// Positions are global tiles over the whole map; a member's tile (x, y) sits at
/// (col * SegW + x, row * SegH + y). Off the map and unloaded members block and read as off-board.
/// </summary>
public sealed class GmapContext
{
    private const int TileSize = 16;

    private readonly Dictionary<string, LevelData> _cache = new(StringComparer.OrdinalIgnoreCase);

    public string Name { get; }
    public GmapData Map { get; }
    public int SegW { get; }
    public int SegH { get; }
    public string TilesetName { get; }
    public int WindowRadius { get; }
    /// <summary>Local path of the tileset once it has arrived.</summary>
    public string? TilesetPath { get; set; }
    /// <summary>The cell the window is centered on.</summary>
    public (int Col, int Row) Center { get; set; }
    /// <summary>The installed (drawn) members by cell.</summary>
    public Dictionary<(int Col, int Row), Level> Loaded { get; } = new();
    /// <summary>Cells with a member request in flight.</summary>
    public HashSet<(int Col, int Row)> Pending { get; } = new();

    /// <summary>Size of the whole map in tiles.</summary>
    public int MaxX => Map.Width * SegW;
    public int MaxY => Map.Height * SegH;

    public GmapContext(string name, GmapData map, int segW, int segH, string tilesetName, int windowRadius)
    {
        Name = name;
        Map = map;
        SegW = segW;
        SegH = segH;
        TilesetName = tilesetName;
        WindowRadius = windowRadius;
    }

    /// <summary>The cell a global tile position falls in; not clamped to the map.</summary>
    public (int Col, int Row) CellAt(float x, float y)
        => ((int)MathF.Floor(x / SegW), (int)MathF.Floor(y / SegH));

    /// <summary>The map's member cells within the window radius of a center; empty cells have
    /// no member to load and are left out.</summary>
    public IEnumerable<(int Col, int Row)> WindowCells((int Col, int Row) center)
    {
        for (int row = Math.Max(0, center.Row - WindowRadius); row <= Math.Min(Map.Height - 1, center.Row + WindowRadius); row++)
            for (int col = Math.Max(0, center.Col - WindowRadius); col <= Math.Min(Map.Width - 1, center.Col + WindowRadius); col++)
                if (Map.NameAt(col, row).Length > 0)
                    yield return (col, row);
    }

    public Vector2 OriginTiles(int col, int row) => new(col * SegW, row * SegH);

    public Vector2 OriginPx(int col, int row) => OriginTiles(col, row) * TileSize;

    /// <summary>The cell and member-local position of a global position; false off the map or on
    /// an empty cell, which is never loaded.</summary>
    public bool TryResolve(float x, float y, out int col, out int row, out float localX, out float localY)
        => Map.TryToLocal(x, y, SegW, SegH, out _, out col, out row, out localX, out localY);

    /// <summary>Whether a global rectangle hits a wall: each member it overlaps is asked for its
    /// part; leaving the map or touching an unloaded member blocks.</summary>
    public bool RectBlocked(float x, float y, float w, float h)
    {
        if (x < 0 || y < 0 || x + w > MaxX || y + h > MaxY) return true;
        // The far edges are exclusive, so a rectangle ending on a member's edge stays out of the next.
        var (c0, r0) = CellAt(x, y);
        int c1 = Math.Min(Map.Width - 1, (int)MathF.Ceiling((x + w) / SegW) - 1);
        int r1 = Math.Min(Map.Height - 1, (int)MathF.Ceiling((y + h) / SegH) - 1);
        for (int row = r0; row <= r1; row++)
            for (int col = c0; col <= c1; col++)
            {
                if (!Loaded.TryGetValue((col, row), out Level? level)) return true;
                float left = MathF.Max(x, col * SegW), top = MathF.Max(y, row * SegH);
                float right = MathF.Min(x + w, (col + 1) * SegW), bottom = MathF.Min(y + h, (row + 1) * SegH);
                if (level.Data.RectBlocked(left - col * SegW, top - row * SegH, right - left, bottom - top))
                    return true;
            }
        return false;
    }

    /// <summary>The tile type at a global position; -1 off the map or in an unloaded member.</summary>
    public int TileType(float x, float y)
        => TryResolve(x, y, out int col, out int row, out float lx, out float ly)
           && Loaded.TryGetValue((col, row), out Level? level) ? level.Data.TileType(lx, ly) : -1;

    /// <summary>The tile id at a global tile; -1 off the map, in an unloaded member or past its layers.</summary>
    public int GetTile(int layer, int x, int y)
    {
        if (!TryResolve(x, y, out int col, out int row, out float lx, out float ly)
            || !Loaded.TryGetValue((col, row), out Level? level) || layer < 0 || layer >= level.Data.Layers.Count)
            return -1;
        return level.Data.GetTile(layer, (int)lx, (int)ly);
    }

    /// <summary>Keeps a decoded member, in or out of the window, until it is dropped.</summary>
    public void CacheData(string memberName, LevelData data) => _cache[memberName] = data;

    public bool TryGetCached(string memberName, out LevelData data)
        => _cache.TryGetValue(memberName, out data!);

    public void DropCached(string memberName) => _cache.Remove(memberName);
}

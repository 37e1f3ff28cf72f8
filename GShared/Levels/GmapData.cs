namespace GShared.Levels;

/// <summary>
/// A gmap: a grid of Width x Height cells, each naming the member level drawn there ("" for an
/// empty cell). Members are all segW x segH tiles, so member (col, row)'s tile (x, y) sits at
/// global tile (col * segW + x, row * segH + y).
/// </summary>
public sealed class GmapData
{
    private readonly string[] _names;

    public int Width { get; }
    public int Height { get; }

    /// <summary><paramref name="names"/> is row-major, Width * Height long.</summary>
    public GmapData(int width, int height, string[] names)
    {
        if (names.Length != width * height) throw new ArgumentException("The names do not fill the grid.", nameof(names));
        Width = width;
        Height = height;
        _names = names;
    }

    /// <summary>The member level of a cell; "" for an empty cell or off the map.</summary>
    public string NameAt(int col, int row)
        => col >= 0 && row >= 0 && col < Width && row < Height ? _names[row * Width + col] : "";

    public bool TryFind(string levelName, out int col, out int row)
    {
        int i = levelName.Length == 0 ? -1
            : Array.FindIndex(_names, n => string.Equals(n, levelName, StringComparison.OrdinalIgnoreCase));
        col = i < 0 ? 0 : i % Width;
        row = i < 0 ? 0 : i / Width;
        return i >= 0;
    }

    /// <summary>A global position to its member level and the position local to it; false off the
    /// map or on an empty cell.</summary>
    public bool TryToLocal(float gx, float gy, int segW, int segH,
        out string name, out int col, out int row, out float localX, out float localY)
    {
        col = (int)MathF.Floor(gx / segW);
        row = (int)MathF.Floor(gy / segH);
        localX = gx - col * segW;
        localY = gy - row * segH;
        name = NameAt(col, row);
        return name.Length > 0;
    }

    /// <summary>A member level's local position to the global one; false for a level not on the map.</summary>
    public bool TryToGlobal(string levelName, float x, float y, int segW, int segH, out float gx, out float gy)
    {
        bool found = TryFind(levelName, out int col, out int row);
        gx = col * segW + x;
        gy = row * segH + y;
        return found;
    }
}

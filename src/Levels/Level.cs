using GShared.Levels;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Levels;

/// <summary>
/// A decoded level made drawable. The tileset image is a grid of 16x16 tiles, numbered row by row
/// from the top-left: tile id N sits at column N % (image width / 16), row N / (image width / 16).
/// Every layer is drawn in order, one tile per 16 pixels; a negative id leaves its cell empty, as
/// does an id past the end of the tileset. Until a tileset is loaded nothing is drawn.
/// </summary>
public sealed class Level
{
    private const int TileSize = 16;

    private string? _tilesetPath;
    private Texture2D? _tileset;

    public LevelData Data { get; }

    public Level(LevelData data) => Data = data;

    /// <summary>Uses the image at a local path as the tileset (it becomes a texture at the next
    /// draw). False when there is no such file.</summary>
    public bool LoadTileset(string path)
    {
        if (!File.Exists(path)) return false;
        _tilesetPath = path;
        _tileset = null;
        return true;
    }

    /// <summary>Draws the level at the world origin.</summary>
    public void Draw(SpriteBatch spriteBatch) => Draw(spriteBatch, Vector2.Zero);

    /// <summary>Draws the level with its top-left corner at a world pixel position.</summary>
    public void Draw(SpriteBatch spriteBatch, Vector2 originPx)
    {
        if (_tilesetPath is null) return;
        if (_tileset is null)
        {
            try { _tileset = Texture2D.FromFile(spriteBatch.GraphicsDevice, _tilesetPath); }
            catch (Exception e)
            {
                Console.WriteLine($"[level] Tileset '{_tilesetPath}' failed to load: {e.Message}");
                _tilesetPath = null;
                return;
            }
        }
        int columns = _tileset.Width / TileSize;
        int count = columns * (_tileset.Height / TileSize);
        for (int layer = 0; layer < Data.Layers.Count; layer++)
            for (int y = 0; y < Data.Height; y++)
                for (int x = 0; x < Data.Width; x++)
                {
                    int id = Data.GetTile(layer, x, y);
                    if (id < 0 || id >= count) continue;
                    spriteBatch.Draw(_tileset,
                        new Vector2(originPx.X + x * TileSize, originPx.Y + y * TileSize),
                        new Rectangle(id % columns * TileSize, id / columns * TileSize, TileSize, TileSize),
                        Color.White);
                }
    }
}

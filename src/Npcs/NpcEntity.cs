using GClient.Animations;
using GClient.Audio;
using GClient.Rendering;
using GShared.Networking;
using GShared.Npcs;
using GShared.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Npcs;

/// Client-side view of one NPC, fully driven by server prop streaming + its
/// optional client script. Purely visual/auditory — no sensing or logic.
///
/// An NPC has TWO mutually exclusive ways to be drawn:
///  * a GAN character (ShowCharacter + an ani), which owns walking, blocking
///    shape, class adjusters (Head/Body), custom recolor and weapon gani attachments,
///    via the same shared AnimationPlayer players use; otherwise
///  * a single static image (Image), with its own blocking shape.
/// Both kinds are full NPCs; they simply differ in how they're visualized.
public sealed class NpcEntity : ICharacterOwner
{
    private const int TileSize = 16;
    private const int CharacterSizeTiles = 2;

    public uint Id { get; }
    public string LevelName = "";

    // Prop mirrors — written by NpcClientManager as packets arrive.
    public Vector2 Position;
    // Separates NPC-local coordinates from level coordinates when a level is loaded at a nonzero world origin.
    public Vector2 OriginTiles;
    /// <summary>
    /// Direction is kept in the four values the dir setter can produce.
    /// </summary>
    public Direction Direction = Direction.Down;
    public readonly NpcMoveQueue Move = new();
    /// <summary>
    /// All drawing, chat and collision use this world position; Position alone is relative to the
    /// level's origin.
    /// </summary>
    public Vector2 WorldPosition => Position + OriginTiles;
    public string Image = "";
    public string Head = "";
    public string Body = "";
    public PlayerColors Colors = PlayerColors.Default;
    public string Ani { get; private set; } = "";
    public bool Blocking = true;
    public bool HasShape;
    public float ShapeX, ShapeY, ShapeW, ShapeH;
    /// Whether this NPC draws as a GAN character (vs a static image).
    public bool ShowCharacter { get; private set; }
    // This NPC acts as a point light (server prop "drawaslight") — the renderer
    // gathers these once per frame; added to the light map in CollectLights.
    public bool IsLightSource;
    public Vector3 LightColor = Vector3.One;           // r,g,b 0..1
    public float LightIntensity = 1f;
    public float LightRadius = 8f;                     // tiles, max reach
    public LightShape LightShape = LightShape.Circle;
    public float LightDir = 0f;                        // heading in degrees (directional shapes)
    public float LightArc = 90f;                       // total spread in degrees (directional shapes)
    public int LightMode = 0;

    public string Chat => _chatBubble.Text;

    // ICharacterOwner — lets the NPC share the exact same animation player
    // (and therefore the same walking/attachment/adjuster code) players use.
    Vector2 ICharacterOwner.Position => WorldPosition;
    Direction ICharacterOwner.Direction => Direction;
    string ICharacterOwner.Head => Head;
    string ICharacterOwner.Body => Body;
    PlayerColors ICharacterOwner.Colors => Colors;

    public AnimationPlayer Animation { get; } = new();
    public bool HasClientScript;

    private readonly ChatBubble _chatBubble = new();

    public NpcEntity(uint id)
    {
        Id = id;
        // Keep the mirrored Ani in sync with the player (whose ani may change
        // both from the server and internally, e.g. idle<->walk).
        Animation.AniChanged += (_, next) => Ani = next;
    }

    public void EnableCharacter()
    {
        ShowCharacter = true;
        // Enabling the character without an animation starts idle, so a character NPC always has
        // an animation.
        Animation.SetAni(Ani.Length > 0 ? Ani : "idle");
    }

    /// <summary>
    /// An empty name falls back to idle rather than clearing the animation.
    /// </summary>
    public void SetAni(string name) => Animation.SetAni(name.Length > 0 ? name : "idle");

    public void SetChat(string text) => _chatBubble.Show(text, WorldPosition);

    /// Detach the chat bubble from this NPC.
    public void DetachChat() => _chatBubble.Detach();

    public void PositionChat(Vector2 cameraOffsetPx, GanManager gans)
        => _chatBubble.UpdateScreenPosition(WorldPosition, WidthTiles(gans), cameraOffsetPx);

    public void Update(float deltaSeconds, GanManager gans, SoundManager sounds)
    {
        _chatBubble.Update(deltaSeconds, WorldPosition, WidthTiles(gans));
        if (ShowCharacter) Animation.Update(deltaSeconds, gans, sounds, this);
    }

    // Visualization only: an NPC is either a GAN character or a plain image,
    // never both. Char? Full GAN avatar via AnimationPlayer; Image? Static texture.
    public void Draw(SpriteBatch spriteBatch, GanManager gans)
    {
        if (ShowCharacter)
        {
            Animation.Draw(spriteBatch, gans, this);
            return;
        }
        if (Image.Length == 0) return;
        var tex = gans.GetTexture(Image, AssetCategory.Image);
        // Textures are drawn at the world position scaled by 16 pixels per tile; a missing texture
        // draws nothing.
        if (tex is not null) spriteBatch.Draw(tex, WorldPosition * TileSize, Color.White);
    }

    /// Server-authoritative gani shape when set, otherwise the static image's
    /// full bounds. Returns false when neither is available (no blocking shape).
    public bool TryGetShape(GanManager gans, out float x, out float y, out float w, out float h)
    {
        // An explicit shape takes priority; the image size is used otherwise, in pixels.
        if (HasShape) { x = ShapeX; y = ShapeY; w = ShapeW; h = ShapeH; return true; }
        if (Image.Length > 0)
        {
            var tex = gans.GetTexture(Image, AssetCategory.Image);
            if (tex is not null)
            {
                // The image bounds are in pixels with a zero origin; for example a 32x48 texture
                // gives w=32, h=48.
                x = 0; y = 0; w = tex.Width; h = tex.Height;
                return true;
            }
        }

        x = y = w = h = 0;
        return false;
    }

    /// The footprint used for movement collision — independent of Blocking.
    public (float x, float y, float w, float h) BlockFootprint(GanManager gans)
        => NpcMoveQueue.BlockFootprint(ShowCharacter, TryGetShape(gans, out float x, out float y, out float w, out float h), x, y, w, h);

    /// Center of the NPC's shape in world tiles — lights are placed here so the spot lands on the NPC's own
    /// sprite center, not its top-left origin. Without a usable shape, a fixed offset from the NPC's
    /// top-left point is used.
    public Vector2 LightCenterWorldTiles(GanManager gans)
    {
        if (TryGetShape(gans, out float sx, out float sy, out float w, out float h)
            && w > 0 && h > 0)
            return WorldPosition + new Vector2(sx + w / 2f, sy + h / 2f) / TileSize;
        // A zero-sized or missing shape falls back to one tile for characters, which span two
        // tiles, and half a tile otherwise.
        return WorldPosition + new Vector2(ShowCharacter ? 1.0f : 0.5f);
    }

    /// NPC is considered blocking if its blocking prop is set and it has a shape.
    public bool TryGetWorldBlockRect(GanManager gans,
        out (float X, float Y, float W, float H) rect)
    {
        // Try to get the shape of our NPC now
        bool hasShape = TryGetShape(gans, out float x, out float y, out float w, out float h);
        // Check if we're able to
        if (!NpcMoveQueue.TryGetBlockRect(Blocking, ShowCharacter, hasShape, x, y, w, h, out rect))
            return false;

        var pos = WorldPosition;
        // The block rect is relative to the NPC and is shifted into world tiles here, with its
        // size unchanged.
        rect = (pos.X + rect.X, pos.Y + rect.Y, rect.W, rect.H);
        return true;
    }

    /// Width for centering the chat bubble above this NPC.
    private float WidthTiles(GanManager gans)
    {
        // Characters use a fixed two-tile width; images use their texture width in tiles, for
        // example 48 pixels gives 3.
        if (ShowCharacter) return CharacterSizeTiles;
        if (Image.Length > 0)
        {
            var tex = gans.GetTexture(Image, AssetCategory.Image);
            if (tex is not null) return tex.Width / (float)TileSize;
        }

        return CharacterSizeTiles;
    }
}

using GClient.Animations;
using GClient.Audio;
using GClient.Rendering;
using GShared.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Players;

/// <summary>
/// A player — the local one or a remote — sitting at a position in tile
/// coordinates (1 tile = 1 unit, origin top-left, y growing downward). Remote
/// players' positions and direction come from server updates; the local one
/// moves on input. Both are drawn the same way for now.
/// </summary>
public class Player : ICharacterOwner
{
    /// <summary>Movement speed in tiles per second.</summary>
    public const float Speed = 6f;

    /// <summary>Width and height of a player in tiles.</summary>
    public const int SizeTiles = 2;

    /// <summary>
    /// Top-left corner in tiles; the 2x2 body covers Position to Position + (2, 2).
    /// </summary>
    public Vector2 Position;

    /// <summary>Server id (0 until assigned; the local player always has the one from login).</summary>
    public uint PlayerId { get; set; }
    /// <summary>Authoritative login/account name (from the server).</summary>
    public string Name { get; set; } = "";
    /// <summary>Mutable display nickname (defaults to <see cref="Name"/>).</summary>
    public string Nick { get; set; } = "";
    /// <summary>Facing direction.</summary>
    public Direction Direction = Direction.Down;
    /// <summary>True for the client's own player.</summary>
    public bool IsLocal { get; }

    /// <summary>
    /// Seconds a local player's nick is shown above its head before fading out.
    /// Other players' nicks are always shown.
    /// </summary>
    public const float OwnNameTagSeconds = 5f;

    /// <summary>Current animation name; setting it plays the animation and fires
    /// any configured trigger.</summary>
    public string Ani { get; private set; } = "";

    /// <summary>The head image named on the wire.</summary>
    public string Head = "";

    /// <summary>The body sprite name.</summary>
    public string Body = "";

    /// <summary>The player's colors.</summary>
    public PlayerColors Colors = PlayerColors.Default;

    public AnimationPlayer Animation { get; } = new();
    private readonly ChatBubble _chatBubble = new();
    private readonly NameTag _nameTag = new();
    private float _ownNameTagLeft;

    /// <summary>What the player is saying right now (empty when silent).</summary>
    public string Chat => _chatBubble.Text;

    public Player(bool isLocal, Vector2 position)
    {
        IsLocal = isLocal;
        Position = position;
        // Keeps Ani in step with every switch the animation player makes, including ones it makes
        // on its own.
        Animation.AniChanged += (_, next) => Ani = next;
    }

    /// <summary>Show (or replace) the chat bubble above this player; empty clears it.</summary>
    public void SetChat(string text) => _chatBubble.Show(text, Position);

    /// <summary>Makes the own nick appear for its visibility window.</summary>
    public void ShowNameTag() => _ownNameTagLeft = OwnNameTagSeconds;

    /// <summary>Detaches overlays from the tree (player left / session over).</summary>
    public void DetachOverlays()
    {
        _chatBubble.Detach();
        _nameTag.Detach();
    }

    /// <summary>Positions the overlays for the current camera this frame.</summary>
    public void PositionOverlays(Vector2 cameraOffsetPx)
        => _chatBubble.UpdateScreenPosition(Position, SizeTiles, cameraOffsetPx);

    /// <summary>Draws the name tag over the body (call after the body pass).</summary>
    public void DrawNameTag(SpriteBatch spriteBatch)
        => _nameTag.Draw(spriteBatch, Position, SizeTiles);

    /// <summary>Ages overlays + advances the animation one frame.</summary>
    public void Update(float deltaSeconds, GanManager gans, SoundManager sounds)
    {
        _chatBubble.Update(deltaSeconds, Position, SizeTiles);
        // Only the local tag counts down; the value may dip slightly below zero, which still reads
        // as hidden.
        if (IsLocal && _ownNameTagLeft > 0f)
            _ownNameTagLeft -= deltaSeconds;

        // Remote tags are always shown; the local one only while its countdown is positive.
        bool showName = !IsLocal || _ownNameTagLeft > 0f;
        // An empty nick falls back to the login name; empty text hides the tag.
        _nameTag.SetText(showName ? (Nick.Length > 0 ? Nick : Name) : "");

        Animation.Update(deltaSeconds, gans, sounds, this);
    }

    // ICharacterOwner
    Vector2 ICharacterOwner.Position => Position;
    Direction ICharacterOwner.Direction => Direction;
    string ICharacterOwner.Head => Head;
    string ICharacterOwner.Body => Body;
    PlayerColors ICharacterOwner.Colors => Colors;

    /// <summary>Draws the animation (or the colored placeholder fallback) at
    /// the position — in logical pixel units, so it pairs with the shared
    /// level pass.</summary>
    public void Draw(SpriteBatch spriteBatch, Texture2D pixel, GanManager gans)
    {
        // Draw returns false when it drew nothing, and only then does the flat placeholder appear.
        if (Animation.Draw(spriteBatch, gans, this))
            return;

        DrawPlaceholder(spriteBatch, pixel);
    }

    private void DrawPlaceholder(SpriteBatch spriteBatch, Texture2D pixel)
    {
        const int TileSize = 16;
        int x = (int)(Position.X * TileSize);
        int y = (int)(Position.Y * TileSize);
        int size = SizeTiles * TileSize; // one 2x2 cell

        // Colour is picked by id modulo the 8-entry palette: id 11 gives slot 3 (Gold), and id 0
        // before assignment gives OrangeRed.
        Color color = Palette[(int)(PlayerId % (uint)Palette.Length)];
        spriteBatch.Draw(pixel, new Rectangle(x, y, size, size), color);

        // Small marker on the edge facing the current direction.
        const int MarkerSize = 8;
        // Centers the 8px marker along a 32px side: (32 - 8) / 2 = 12.
        int off = (size - MarkerSize) / 2;
        Rectangle marker = Direction switch
        {
            Direction.Up => new(x + off, y + 2, MarkerSize, MarkerSize),
            Direction.Right => new(x + size - MarkerSize - 2, y + off, MarkerSize, MarkerSize),
            Direction.Left => new(x + 2, y + off, MarkerSize, MarkerSize),
            _ => new(x + off, y + size - MarkerSize - 2, MarkerSize, MarkerSize),
        };
        // The marker uses 40% of the body colour's brightness so it stays visible on top of it.
        Color darker = new(color.ToVector3() * 0.4f);
        spriteBatch.Draw(pixel, marker, darker);
    }

    private static readonly Color[] Palette =
    {
        Color.OrangeRed, Color.RoyalBlue, Color.ForestGreen, Color.Gold,
        Color.MediumPurple, Color.Turquoise, Color.HotPink, Color.SandyBrown,
    };
}

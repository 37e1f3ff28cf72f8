using GClient.Audio;
using GShared.Animations;
using GShared.Networking;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Animations;

/// <summary>
/// Plays one animation for one owner: steps its frames by their waits, plays each frame's sound as
/// the frame starts, and after the last frame loops, switches to the set-back-to animation or stays
/// on it. Draws the current frame's sprites for the owner's facing, with the owner's head and body
/// images and colors in place of the animation's own.
/// </summary>
public sealed class AnimationPlayer
{
    private const int TileSize = 16;

    /// <summary>The animation behind <see cref="AniName"/>; null until it has arrived.</summary>
    private Gani? _gani;
    private float _elapsed;

    /// <summary>Raised on every switch, with the previous name (null when none) and the new one.</summary>
    public event Action<string?, string>? AniChanged;

    /// <summary>Renames applied to the animations the player switches to by itself.</summary>
    public Func<string, string>? ResolveAni { get; set; }

    public string AniName { get; private set; } = "";

    /// <summary>Index of the frame showing.</summary>
    public int Frame { get; private set; }

    /// <summary>Plays <paramref name="name"/>; the same name again starts it over.</summary>
    public void SetAni(string name)
    {
        string? previous = AniName.Length > 0 ? AniName : null;
        AniName = name;
        _gani = null;
        AniChanged?.Invoke(previous, name);
    }

    /// <summary>Advances by <paramref name="deltaSeconds"/>, fetching the animation when it is not in yet.</summary>
    public void Update(float deltaSeconds, GanManager gans, SoundManager? sounds, ICharacterOwner owner)
    {
        if (_gani is null)
        {
            if (AniName.Length == 0 || (_gani = gans.Find(AniName)) is null) return;
            // A continuous animation takes over the running frame; any other starts at its first.
            if (_gani.Continuous) Frame %= _gani.Frames.Count;
            else (Frame, _elapsed) = (0, 0f);
            PlaySound(sounds, owner);
        }
        _elapsed += deltaSeconds;
        // At most one pass over the frames per update, so frames without a wait cannot spin.
        for (int steps = 0; steps < _gani.Frames.Count && _elapsed >= _gani.Frames[Frame].Wait; steps++)
        {
            _elapsed -= _gani.Frames[Frame].Wait;
            if (Frame + 1 < _gani.Frames.Count) Frame++;
            else if (_gani.Loop) Frame = 0;
            else if (_gani.SetBackTo.Length > 0)
            {
                SetAni(ResolveAni?.Invoke(_gani.SetBackTo) ?? _gani.SetBackTo);
                return;
            }
            else
            {
                // Without loop or set-back-to the last frame stays.
                _elapsed = 0f;
                return;
            }
            PlaySound(sounds, owner);
        }
    }

    private void PlaySound(SoundManager? sounds, ICharacterOwner owner)
    {
        string sound = _gani!.Frames[Frame].Sound;
        if (sound.Length > 0) sounds?.Play(sound, owner.Position);
    }

    /// <summary>Draws the current frame at the owner's position; false when nothing was drawn.</summary>
    public bool Draw(SpriteBatch spriteBatch, GanManager gans, ICharacterOwner owner)
    {
        gans.Device ??= spriteBatch.GraphicsDevice;
        if (_gani is null) return false;
        bool drew = false;
        Vector2 at = owner.Position * TileSize;
        foreach (GaniPlacement placement in _gani.Frames[Frame].Directions[(int)owner.Direction & 3])
        {
            GaniSprite sprite = _gani.Sprites[placement.Sprite];
            Texture2D? texture = sprite.Source switch
            {
                Gani.HeadSource => gans.GetTexture(owner.Head.Length > 0 ? owner.Head : _gani.DefaultHead, owner.Colors),
                Gani.BodySource => gans.GetTexture(owner.Body.Length > 0 ? owner.Body : _gani.DefaultBody, owner.Colors),
                _ => gans.GetTexture(sprite.Source, AssetCategory.Image),
            };
            if (texture is null) continue;
            spriteBatch.Draw(texture, at + new Vector2(placement.X, placement.Y),
                new Rectangle(sprite.X, sprite.Y, sprite.Width, sprite.Height), Color.White);
            drew = true;
        }
        return drew;
    }
}

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace GClient.Audio;

/// <summary>
/// Sound effects by asset name, fetched on first use and kept. A sound plays quieter the farther
/// it is from the listener (the local player) and pans toward its side. A machine without an audio
/// device is told once in the log; after that nothing plays.
/// </summary>
public sealed class SoundManager
{
    /// <summary>Distance in tiles at which a sound fades out entirely.</summary>
    private const float HearingTiles = 24f;

    private readonly Action<string, Action<string?>> _request;
    private readonly Dictionary<string, SoundEffect?> _sounds = new(StringComparer.OrdinalIgnoreCase);
    private bool _noDevice;

    /// <summary>Where the listener stands, in tiles.</summary>
    public Vector2 ListenerPosition { get; set; }

    /// <summary><paramref name="request"/> resolves a sound name to a local file path (null when
    /// the server has none), possibly later.</summary>
    public SoundManager(Action<string, Action<string?>> request) => _request = request;

    /// <summary>Plays a sound at a world position in tiles. A sound not fetched yet plays once it
    /// arrives; one that failed stays silent.</summary>
    public void Play(string name, Vector2 atTiles)
    {
        if (_noDevice || name.Length == 0) return;
        if (_sounds.TryGetValue(name, out SoundEffect? sound))
        {
            if (sound is not null) PlayAt(sound, atTiles);
            return;
        }
        _sounds[name] = null;
        _request(name, path =>
        {
            if (path is null || _noDevice) return;
            try
            {
                sound = SoundEffect.FromFile(path);
                _sounds[name] = sound;
                PlayAt(sound, atTiles);
            }
            catch (NoAudioHardwareException e) { NoDevice(e); }
            catch (Exception e) { Console.WriteLine($"[sound] '{name}' failed to load: {e.Message}"); }
        });
    }

    private void PlayAt(SoundEffect sound, Vector2 atTiles)
    {
        Vector2 offset = atTiles - ListenerPosition;
        float volume = 1f - offset.Length() / HearingTiles;
        if (volume <= 0f) return;
        try { sound.Play(volume, 0f, MathHelper.Clamp(offset.X / HearingTiles, -1f, 1f)); }
        catch (NoAudioHardwareException e) { NoDevice(e); }
    }

    private void NoDevice(Exception e)
    {
        _noDevice = true;
        Console.WriteLine($"[sound] No audio device ({e.Message}); sounds are off.");
    }
}

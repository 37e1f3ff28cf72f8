using GClient.Animations;
using GClient.Levels;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GClient.Particles;

// Port of the retired tparticles.dll, drawn with MonoGame SpriteBatch in
// logical-pixel units with per-frame timestep speed.

/// <summary>
/// One particle emitter: its settings, particle template, modifiers and live particles.
/// </summary>
internal sealed class TParticleEmitter
{
    public bool IsFrozen;            // first emitter's "freeze" line
    public bool ContinueAfterDestroy;// Drop keeps emitting after its parent is removed
    public bool AttachPosition;      // "follow" line
    public bool AutoRotation;        // particle set's "autorotation" line
    public Vector2 EmissionOffset;   // emitter source offset ("emissionxoffset"/"...y")
    public Vector4? ClippingBox;     // "clippingbox" x1,y1,x2,y2 (square screen coords)
    public bool ClipToScreen;        // "clippingbox on" -> default to the whole screen
    public bool WrapToClippingBox;
    /// <summary>
    /// A second emitter set up to continue after this one is removed (see ContinueAfterDestroy).
    /// </summary>
    public TParticleEmitter? Drop;

    // Runtime.
    public float Age;
    public float NextEmitAt;
    public int EmittedTotal;
    public bool Stopped;             // Count exhausted / ClippingBox scratched
    public Vector2 LastOriginPx;     // origin frozen at scratch time
    public int NextStateSlot;        // persistent (one-shot-per-scope) slot counter

    // Emission settings.
    public float DelayMin = 0.5f;
    /// <summary>
    /// Equal min and max give a fixed 0.5 s interval between emissions.
    /// </summary>
    public float DelayMax = 0.5f;
    public int NrOfParticles = 1;
    public int MaxParticles = 100;
    public bool EmitAutomatically = true;
    public bool FirstInFront = true;
    public ParticleTemplate Template = new();

    public readonly List<Modifier> Modifiers = new();
    public readonly List<Particle> Particles = new();
}

/// <summary>One parsed "new:modifier" block.</summary>
internal sealed class Modifier
{
    public int Id;
    public ModScope Scope;
    public ModSchedule Schedule;
    public float RangeMin, RangeMax;
    public readonly List<ModEntry> Entries = new();

    // Runtime state (Modifier record in the original).
    public bool Fired;               // one-shot gate
    /// <summary>
    /// -1 means no persistent slot has been assigned.
    /// </summary>
    public int StateSlot = -1;       // persistent-state slot (one-shot-per-scope)
    /// <summary>
    /// NaN until a repeating schedule sets its first time; any comparison with NaN is false.
    /// </summary>
    public float NextFire = float.NaN;// repeating schedule time
}

internal sealed class ModEntry
{
    public ModVar Var;
    public ModOp Op;
    public float Min, Max;           // range lines use only Min (full range add)
}

/// <summary>Template particles for one emitter (the multiple particle sets).</summary>
internal sealed class ParticleTemplate
{
    // Spawn position offset and initial dynamics (setmove rx/ry + setrot/speed/spin).
    public float X, Y;               // offset from the emitter origin, tiles
    public float MoveX, MoveY;
    public float Angle;              // radians
    public float Speed;              // tiles/s
    public float Spin;               // rad/s
    public float Rotation;           // radians
    public float Lifetime = 1f;      // seconds
    public float Alpha = 1f;
    public float Zoom = 1f, StretchX = 1f, StretchY = 1f;
    public float Red = 1f, Green = 1f, Blue = 1f;
    /// <summary>
    /// Blend mode starts at 1 unless the particle set overrides it.
    /// </summary>
    public int Mode = 1;
    public string Image = "";
}

/// <summary>One live particle (tparticles.dll Particle record).</summary>
internal sealed class Particle
{
    public Vector2 PosPx;            // logical-pixel position (Zoom-10 space in .dll)
    public float Age;
    public float Lifetime;
    public float Angle;              // radians
    public float Speed;              // tiles/s
    public float MoveX, MoveY;       // extra per-second move
    public float Rotation, Spin;     // radians, radians/s
    public float Zoom, StretchX, StretchY;
    public float Red, Green, Blue, Alpha;
    public int Mode;
    public string ImageName = "";
    /// <summary>
    /// Empty until slots are assigned, so code must check the length before indexing.
    /// </summary>
    public float[] ModState = System.Array.Empty<float>(); // per-particle sine-seed slots
}

using System.Collections.Generic;
using System.Text.Json;
using GClient.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Particles;

/// <summary>
/// Script-commanded particle emitters, kept in one map keyed by (owner image name, image id).
/// Disposal is event-driven and explicit, with no per-frame sweep beyond removing stopped emitters
/// whose particles have all died.
/// </summary>
public sealed class ParticleEmitterManager
{
    private const int TileSize = 16;
    private const int MaxNrOfParticles = 100;
    private const int MaxMaxParticles = 1000;
    private const float MaxLifetime = 60f;      // seconds
    private const int GlobalParticleCap = 10000;// backstop across all emitters
    private const float MinDelay = 0.05f;       // floor for a re-armed delay/ticker interval, so the catch-up loops below can't spin
    private const int ScreenClipMarginPx = 64;  // slop around the view rect for the ClipToScreen path

    private readonly SortedDictionary<(string OwnerImage, int Id), TParticleEmitter> _emitters = new();
    private readonly ScriptImageManager _images;
    private readonly Dictionary<string, Texture2D> _textures = new();    // asset name -> loaded texture
    private readonly HashSet<string> _requestedTextures = new();
    private readonly System.Action<string, System.Action<string>> _resolveAsset;

    private readonly System.Random _random = new();
    private readonly List<(string Owner, int Id)> _removeKeys = new();  // scratch, reused by Update/DestroyOwnedBy
    private int _liveCount;                       // incrementally maintained: ++ on a successful spawn, -- on a death/clipped/destroyed-with-emitter
    private Texture2D? _pixel;                    // 1x1 white texture, created once on first textureless particle's draw
    private BlendState? _subtractBlend;           // subtractive blend isn't a BlendState static; lazily created once, cached
    private BlendState _activeBlend = BlendState.AlphaBlend;

    public ParticleEmitterManager(ScriptImageManager images, System.Action<string, System.Action<string>> resolveAsset)
    {
        _images = images;
        _resolveAsset = resolveAsset;
    }
    public void Set(string owner, int id, string path, JsonElement props)
    {
        TParticleEmitter? e = Resolve(owner, id, path, create: true);
        if (e == null) return;
        foreach (JsonProperty prop in props.EnumerateObject())
        {
            try { ApplyEmitterProp(e, prop.Name, prop.Value, isDrop: path.Length > 0); }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"[ptc] set {owner}:{id}{PathSuffix(path)}.{prop.Name} failed: {ex.Message}");
            }
        }
    }
    public void Emit(string owner, int id, string path)
    {
        TParticleEmitter? e = Resolve(owner, id, path, create: true);
        if (e == null || e.Stopped) return;
        SpawnBurst(e, OriginPx(owner, id, e));
    }
    public void RemoveParticles(string owner, int id, string path)
    {
        TParticleEmitter? e = Resolve(owner, id, path, create: false);
        if (e == null) return;
        // The emitter's own particles leave the global count here; the drop's particles are
        // untouched and stay counted.
        _liveCount -= e.Particles.Count;
        e.Particles.Clear();  // existing entry, in any form — keep it; Drop stays if still set
    }
    public void RemoveModifiers(string owner, int id, string path)
    {
        TParticleEmitter? e = Resolve(owner, id, path, create: false);
        if (e == null) return;
        e.Modifiers.Clear();
    }
    public void AddModifier(string owner, int id, string path, int modId, string scope, string schedule, float rangeMin, float rangeMax, JsonElement entries)
    {
        TParticleEmitter? e = Resolve(owner, id, path, create: true);
        if (e == null) return;
        Modifier m = new()
        {
            Id = modId,
            Scope = scope switch { "global" => ModScope.Global, "emit" => ModScope.Emit, _ => ModScope.Local },
            Schedule = schedule switch { "impulse" => ModSchedule.Impulse, "range" => ModSchedule.Range, _ => ModSchedule.Once },
            RangeMin = rangeMin,
            RangeMax = rangeMax,
        };
        if (m.Scope == ModScope.Local && m.Schedule != ModSchedule.Range)
            m.StateSlot = e.NextStateSlot++;
        foreach (JsonElement entry in entries.EnumerateArray())
            if (TryParseEntry(entry, out ModEntry parsed)) m.Entries.Add(parsed);
        e.Modifiers.Add(m);
    }
    public void ExtendModifier(string owner, int id, string path, int modId, JsonElement entry)
    {
        TParticleEmitter? e = Resolve(owner, id, path, create: false);
        Modifier? m = e?.Modifiers.Find(mod => mod.Id == modId);
        if (m == null)
        {
            System.Console.WriteLine($"[ptc] addmod on {owner}:{id}{PathSuffix(path)}: modifier {modId} is gone; ignored.");
            return;
        }
        if (TryParseEntry(entry, out ModEntry parsed)) m.Entries.Add(parsed);
    }
    /// <summary>
    /// Parses one [variable, operator, min, max] entry — identical schema at every scope (including global), so
    /// a scope change is just re-adding the same entries. Unknown variable names fall back to zoom, unknown
    /// operators to add.
    /// </summary>
    private static bool TryParseEntry(JsonElement entry, out ModEntry parsed)
    {
        parsed = new ModEntry();
        if (entry.ValueKind != JsonValueKind.Array || entry.GetArrayLength() < 4) return false;
        parsed.Var = entry[0].GetString() switch
        {
            "x" => ModVar.X,
            "y" => ModVar.Y,
            "movex" => ModVar.MoveX,
            "movey" => ModVar.MoveY,
            "angle" => ModVar.Angle,
            "speed" => ModVar.Speed,
            "rotation" => ModVar.Rotation,
            "spin" => ModVar.Spin,
            "stretchx" => ModVar.StretchX,
            "stretchy" => ModVar.StretchY,
            "red" => ModVar.Red,
            "green" => ModVar.Green,
            "blue" => ModVar.Blue,
            "alpha" => ModVar.Alpha,
            _ => ModVar.Zoom,
        };
        parsed.Op = entry[1].GetString() switch
        {
            "replace" => ModOp.Replace,
            "multiply" => ModOp.Multiply,
            _ => ModOp.Add,
        };
        parsed.Min = (float)entry[2].GetDouble();
        parsed.Max = (float)entry[3].GetDouble();
        return true;
    }
    public double Read(string owner, int id, string path, string prop)
    {
        TParticleEmitter? e = Resolve(owner, id, path, create: false);
        if (e == null) return 0;
        return prop switch
        {
            "currentparticlecount" => e.Particles.Count,
            "emittedparticles" => e.EmittedTotal,
            _ => 0,
        };
    }
    public void OnImageDestroyed(string owner, int id)
    {
        if (!_emitters.TryGetValue((owner, id), out TParticleEmitter? e)) return;
        if (e.ContinueAfterDestroy && LiveCountOf(e) > 0)
        {
            // particles linger and keep simulating, drawn against the image's last known position
            if (_images.TryGetImagePosition(owner, id, out Vector2 pos)) e.LastOriginPx = pos;
            e.Stopped = true;
            return;
        }
        RemoveEmitter((owner, id));
    }
    /// <summary>Removes every emitter (including its drop emitter) owned by a specific script image.</summary>
    public void DestroyOwnedBy(string owner)
    {
        _removeKeys.Clear();
        foreach ((string emitterOwner, int id) in _emitters.Keys)
            if (emitterOwner == owner) _removeKeys.Add((emitterOwner, id));
        foreach (var key in _removeKeys)
            RemoveEmitter(key);
    }

    /// <summary>Game reload / main-program reset.</summary>
    public void Clear()
    {
        _emitters.Clear();
        _liveCount = 0;
    }

    public void Update(float dt, Rectangle viewRectPx)
    {
        if (_emitters.Count == 0) return;
        // Dead and clipped particles already decrement the count as they go, but anything added or
        // removed outside these paths would drift it, so each frame starts from a fresh sum over
        // every emitter and drop.
        _liveCount = 0;  // recompute once from scratch — simpler than tracking a RemoveRange count
        foreach (TParticleEmitter e in _emitters.Values) _liveCount += LiveCountOf(e);
        _removeKeys.Clear();
        foreach (((string owner, int id), TParticleEmitter e) in _emitters)
        {
            UpdateEmitter(owner, id, e, dt, viewRectPx);
            // Removal is deferred to after the loop because the dictionary cannot be modified
            // while it is being enumerated.
            if (e.Stopped && LiveCountOf(e) == 0) _removeKeys.Add((owner, id));  // stop(continueafterdestroy): fade-out just finished → auto-clean
        }
        foreach (var key in _removeKeys) RemoveEmitter(key);
    }

    private void UpdateEmitter(string owner, int id, TParticleEmitter e, float dt, Rectangle viewRect)
    {
        // A frozen emitter's drop is also skipped, since the drop is only advanced from here.
        if (e.IsFrozen) return;  // unadvanced sim clock: no emit ticker, no age/position integration, no modifier evaluation
        e.Age += dt;
        Vector2 origin = OriginPx(owner, id, e);
        if (!e.Stopped && e.EmitAutomatically && e.NrOfParticles > 0)
        {
            // Catch-up loop: after a long frame, one burst is spawned per missed interval. For
            // example, with a delay of 0.1 and a dt of 0.35, three or four bursts fire in one
            // call. The MinDelay floor guarantees the loop ends.
            while (e.Age >= e.NextEmitAt)
            {
                SpawnBurst(e, origin);
                e.NextEmitAt += System.MathF.Max(MinDelay, Rand(e.DelayMin, e.DelayMax));
            }
        }
        // While emission is off the ticker keeps up with the clock, so switching it on fires one
        // burst and not every interval missed meanwhile.
        else e.NextEmitAt = System.MathF.Max(e.NextEmitAt, e.Age);
        foreach (Modifier m in e.Modifiers)
            if (m.Scope != ModScope.Local) EvaluateEmitterClockModifier(e, m, dt);
        UpdateParticles(e, origin, dt, viewRect);
        // Drop as its own sim: its own age and modifier set, updated against the parent's origin
        if (e.Drop != null)
        {
            TParticleEmitter d = e.Drop;
            d.Age += dt;
            foreach (Modifier m in d.Modifiers)
                if (m.Scope != ModScope.Local) EvaluateEmitterClockModifier(d, m, dt);
            // The drop has no automatic emission of its own; it only gains particles through
            // DropBurst when a parent particle dies.
            UpdateParticles(d, origin, dt, viewRect);
        }
    }
    /// <summary>
    /// The per-particle age/death/modifier/integrate/clip/compact step, shared by an emitter and its drop emitter.
    /// DropBurst only ever appends to a DIFFERENT emitter's Particles list, never the one being iterated here.
    /// </summary>
    private void UpdateParticles(TParticleEmitter e, Vector2 originPx, float dt, Rectangle viewRect)
    {
        List<Particle> particles = e.Particles;
        // In-place compaction: survivors are copied down to the write index and the tail is cut
        // once at the end, so no per-element removal shifts the list.
        int write = 0;
        for (int i = 0; i < particles.Count; i++)
        {
            Particle p = particles[i];
            p.Age += dt;
            if (p.Age >= p.Lifetime)
            {
                _liveCount--;
                // The death position is converted to absolute pixels for an attached parent,
                // because drop particles are always stored unattached.
                if (e.Drop != null) DropBurst(e.Drop, e.AttachPosition ? originPx + p.PosPx : p.PosPx);
                continue;
            }
            foreach (Modifier m in e.Modifiers)
                if (m.Scope == ModScope.Local) EvaluateLocalModifier(m, p, dt);
            // movex/movey add to the angle/speed motion rather than replacing it
            float vx = (System.MathF.Cos(p.Angle) * p.Speed + p.MoveX) * TileSize; // tiles/s -> px/s
            float vy = (-System.MathF.Sin(p.Angle) * p.Speed + p.MoveY) * TileSize; // screen Y is down, math Y is up — flip once
            p.PosPx.X += vx * dt;
            p.PosPx.Y += vy * dt;
            p.Rotation += p.Spin * dt;  // spin is radians/second
            // Atan2 uses -vy to convert back to math orientation, matching the negated rotation
            // passed to Draw.
            if (e.AutoRotation && (vx != 0 || vy != 0)) p.Rotation = System.MathF.Atan2(-vy, vx);  // overrides spin
            if (ClipParticle(e, p, originPx, viewRect)) particles[write++] = p; else _liveCount--;
        }
        particles.RemoveRange(write, particles.Count - write);
    }
    /// <summary>
    /// Cheap rect bounds test, same space as particle positions (world pixels for a world emitter,
    /// emitter-relative pixels for an attached one).
    /// <see cref="TParticleEmitter.WrapToClippingBox"/> remaps instead of culling when the bounds are valid.
    /// </summary>
    private bool ClipParticle(TParticleEmitter e, Particle p, Vector2 originPx, Rectangle viewRect)
    {
        float minX, minY, maxX, maxY;
        if (e.ClipToScreen)
        {
            // margin stops a sprite popping the instant its origin crosses the raw viewport edge
            minX = viewRect.Left - ScreenClipMarginPx; minY = viewRect.Top - ScreenClipMarginPx;
            maxX = viewRect.Right + ScreenClipMarginPx; maxY = viewRect.Bottom + ScreenClipMarginPx;
            // The screen rect is absolute, so for attached particles, whose positions are
            // emitter-relative, the bounds are moved into the same relative space.
            if (e.AttachPosition) { minX -= originPx.X; maxX -= originPx.X; minY -= originPx.Y; maxY -= originPx.Y; }
        }
        else if (e.ClippingBox is { } box)
        {
            // clippingbox coords are in tiles, relative to the emitter origin
            minX = box.X * TileSize; minY = box.Y * TileSize; maxX = box.Z * TileSize; maxY = box.W * TileSize;
            // The clipping box is relative to the origin, so for unattached particles, whose
            // positions are absolute, it is shifted to the origin.
            if (!e.AttachPosition) { minX += originPx.X; maxX += originPx.X; minY += originPx.Y; maxY += originPx.Y; }
        }
        else
        {
            return true;  // no-clip path
        }
        if (p.PosPx.X >= minX && p.PosPx.X <= maxX && p.PosPx.Y >= minY && p.PosPx.Y <= maxY) return true;
        // Torus-wrap; an empty box keeps the plain cull
        if (!e.WrapToClippingBox || maxX <= minX || maxY <= minY) return false;
        p.PosPx.X = WrapValue(p.PosPx.X, minX, maxX);
        p.PosPx.Y = WrapValue(p.PosPx.Y, minY, maxY);
        return true;
    }
    private static float WrapValue(float v, float min, float max)
    {
        float range = max - min;
        // Example: with min 0 and max 100, a value of 130 maps to 30 and a value of -10 maps to
        // 90.
        v = (v - min) % range;
        if (v < 0) v += range;  // C# % keeps the dividend's sign
        return min + v;
    }
    private void SpawnBurst(TParticleEmitter e, Vector2 originPx)
    {
        for (int i = 0; i < e.NrOfParticles; i++)
        {
            // Both the per-emitter cap and the global cap cut a burst short rather than evicting
            // existing particles. A maxparticles of 0 blocks every spawn.
            if (e.Particles.Count >= e.MaxParticles || _liveCount >= GlobalParticleCap) break;
            SpawnParticle(e, originPx, e.AttachPosition);
        }
    }
    /// <summary>Each parent particle death bursts the drop emitter's own nrofparticles at the death position,
    /// regardless of the drop's own attachposition setting.</summary>
    private void DropBurst(TParticleEmitter drop, Vector2 deathPosPx)
    {
        for (int i = 0; i < drop.NrOfParticles; i++)
        {
            if (drop.Particles.Count >= drop.MaxParticles || _liveCount >= GlobalParticleCap) break;
            SpawnParticle(drop, deathPosPx, attach: false);
        }
    }
    private void SpawnParticle(TParticleEmitter e, Vector2 basePx, bool attach)
    {
        ParticleTemplate t = e.Template;
        Particle p = new()
        {
            // When attached, store emitter-relative so the sprite stays glued as the emitter moves.
            PosPx = (attach ? Vector2.Zero : basePx) + new Vector2(t.X, t.Y) * TileSize,
            Lifetime = t.Lifetime,
            Angle = t.Angle,
            Speed = t.Speed,
            MoveX = t.MoveX,
            MoveY = t.MoveY,
            Rotation = t.Rotation,
            Spin = t.Spin,
            Zoom = t.Zoom,
            StretchX = t.StretchX,
            StretchY = t.StretchY,
            Red = t.Red,
            Green = t.Green,
            Blue = t.Blue,
            Alpha = t.Alpha,
            Mode = t.Mode,
            ImageName = t.Image,
        };
        // NextStateSlot only grows, so every particle of this emitter gets enough slots for all of
        // its stateful local modifiers.
        if (e.NextStateSlot > 0)  // only emitters having any per-particle-state modifier pay per-spawn allocation
        {
            p.ModState = new float[e.NextStateSlot];
            System.Array.Fill(p.ModState, float.NaN);  // contract: a fresh particle's state slots read as "unset"
        }
        e.Particles.Add(p);
        e.EmittedTotal++;
        _liveCount++;
    }

    /// <summary>Per-particle modifier at Scope Local: once fires a single time after rangeMin, impulse fires
    /// at random intervals within [rangeMin..rangeMax], range interpolates across the [rangeMin..rangeMax] window.</summary>
    private void EvaluateLocalModifier(Modifier m, Particle p, float dt)
    {
        switch (m.Schedule)
        {
            case ModSchedule.Once:
                // The "fired" flag lives in the particle's state slot, so each particle fires the
                // modifier once at its own age.
                if (!float.IsNaN(GetState(p, m.StateSlot)) || p.Age < m.RangeMin) return;
                foreach (ModEntry ent in m.Entries)
                    SetVar(p, ent.Var, ApplyOp(GetVar(p, ent.Var), ent.Op, Rand(ent.Min, ent.Max)));
                SetState(p, m.StateSlot, 1f);
                break;
            case ModSchedule.Impulse:
                // state = next firing age; catch-up loop fires once per missed interval
                float next = GetState(p, m.StateSlot);
                // The first firing waits one interval after the particle first reaches this
                // modifier, not one interval after the particle's birth.
                if (float.IsNaN(next)) next = p.Age + ImpulseInterval(m);
                for (; p.Age >= next; next += ImpulseInterval(m))
                    foreach (ModEntry ent in m.Entries)
                        SetVar(p, ent.Var, ApplyOp(GetVar(p, ent.Var), ent.Op, Rand(ent.Min, ent.Max)));
                SetState(p, m.StateSlot, next);
                break;
            case ModSchedule.Range:
                if (p.Age < m.RangeMin) return;
                float t = RangeT(m, p.Age);
                foreach (ModEntry ent in m.Entries)
                {
                    // the per-second rate options deliver rate*dt per frame;
                    // beyond rangeTo the value simply holds its last reached amount
                    float v = MathHelper.Lerp(ent.Min, ent.Max, t);
                    if (ent.Op == ModOp.Replace) SetVar(p, ent.Var, v);
                    else if (p.Age <= m.RangeMax) SetVar(p, ent.Var, GetVar(p, ent.Var) + v * dt);
                }
                break;
        }
    }
    /// <summary>Emitter-clock modifier (Scope global or emit).
    /// Emit-scope fires write into the emitter's own spawn template — particles already alive keep theirs.</summary>
    private void EvaluateEmitterClockModifier(TParticleEmitter e, Modifier m, float dt)
    {
        switch (m.Schedule)
        {
            case ModSchedule.Once:
                if (m.Fired || e.Age < m.RangeMin) return;
                m.Fired = true;
                FireEmitterEntries(e, m);
                break;
            case ModSchedule.Impulse:
                // NaN marks a modifier that has not been armed yet; NextFire is shared by the
                // whole emitter, not kept per particle.
                if (float.IsNaN(m.NextFire)) m.NextFire = e.Age + ImpulseInterval(m);
                for (; e.Age >= m.NextFire; m.NextFire += ImpulseInterval(m)) FireEmitterEntries(e, m);
                break;
            case ModSchedule.Range:  // emitter-level range = interpolated by the emitter's own clock
                if (e.Age < m.RangeMin) return;
                float t = RangeT(m, e.Age);
                foreach (ModEntry ent in m.Entries)
                {
                    float v = MathHelper.Lerp(ent.Min, ent.Max, t);
                    // rate options scale by the emitter's clock dt: emit-scope adds to the spawn template,
                    // global adds to every alive particle
                    bool rate = ent.Op != ModOp.Replace;
                    if (rate && e.Age > m.RangeMax) continue;  // held past rangeTo
                    if (m.Scope == ModScope.Emit)
                    {
                        ParticleTemplate template = e.Template;
                        // Emit-scope changes only the template, so they reach particles spawned
                        // later and leave particles already alive unchanged.
                        SetVar(template, ent.Var, rate ? GetVar(template, ent.Var) + v * dt : v);
                    }
                    else
                    {
                        foreach (Particle p in e.Particles)
                            SetVar(p, ent.Var, rate ? GetVar(p, ent.Var) + v * dt : v);
                    }
                }
                break;
        }
    }
    private void FireEmitterEntries(TParticleEmitter e, Modifier m)
    {
        foreach (ModEntry ent in m.Entries)
        {
            float v = Rand(ent.Min, ent.Max);
            if (m.Scope == ModScope.Emit)
            {
                ParticleTemplate t = e.Template;
                SetVar(t, ent.Var, ApplyOp(GetVar(t, ent.Var), ent.Op, v));
            }
            else
            {
                foreach (Particle p in e.Particles)
                    SetVar(p, ent.Var, ApplyOp(GetVar(p, ent.Var), ent.Op, v));
            }
        }
    }
    private static float ApplyOp(float current, ModOp op, float value) => op switch
    {
        ModOp.Replace => value,
        ModOp.Add => current + value,
        _ => current * value,
    };
    private static float RangeT(Modifier m, float clock) =>
        m.RangeMax <= m.RangeMin ? 1f : System.Math.Clamp((clock - m.RangeMin) / (m.RangeMax - m.RangeMin), 0f, 1f);
    /// <summary>Impulse interval: a fresh random one in [rangeMin, rangeMax] per firing, floored at
    /// <see cref="MinDelay"/> so the catch-up loop can't spin forever.</summary>
    private float ImpulseInterval(Modifier m) => System.MathF.Max(MinDelay, Rand(m.RangeMin, m.RangeMax));
    private float Rand(float min, float max)
    {
        // Bounds given in reverse order are swapped rather than rejected.
        if (max < min) (min, max) = (max, min);
        return min + (float)_random.NextDouble() * (max - min);
    }
    /// <summary>
    /// The unsigned cast rejects negative slots and slots past the end in one comparison. A
    /// particle with no allocated state reads NaN, meaning "unset".
    /// </summary>
    private static float GetState(Particle p, int slot) => (uint)slot < p.ModState.Length ? p.ModState[slot] : float.NaN;
    private static void SetState(Particle p, int slot, float value)
    {
        if (slot < 0) return;
        if (slot >= p.ModState.Length)
        {
            // grow defensively rather than index out of range
            int old = p.ModState.Length;
            // Array.Resize fills the new slots with 0, so the loop below resets the gap to NaN.
            // The target slot itself is assigned right after.
            System.Array.Resize(ref p.ModState, slot + 1);
            for (int i = old; i < slot; i++) p.ModState[i] = float.NaN;  // unclaimed intermediate slots stay "unset"
        }
        p.ModState[slot] = value;
    }
    private static float GetVar(Particle p, ModVar v) => v switch
    {
        ModVar.X => p.PosPx.X / TileSize,
        ModVar.Y => p.PosPx.Y / TileSize,
        ModVar.MoveX => p.MoveX,
        ModVar.MoveY => p.MoveY,
        ModVar.Angle => p.Angle,
        ModVar.Speed => p.Speed,
        ModVar.Rotation => p.Rotation,
        ModVar.Spin => p.Spin,
        ModVar.StretchX => p.StretchX,
        ModVar.StretchY => p.StretchY,
        ModVar.Red => p.Red,
        ModVar.Green => p.Green,
        ModVar.Blue => p.Blue,
        ModVar.Alpha => p.Alpha,
        _ => p.Zoom,
    };
    private static void SetVar(Particle p, ModVar v, float value)
    {
        switch (v)
        {
            case ModVar.X: p.PosPx.X = value * TileSize; break;
            case ModVar.Y: p.PosPx.Y = value * TileSize; break;
            case ModVar.MoveX: p.MoveX = value; break;
            case ModVar.MoveY: p.MoveY = value; break;
            case ModVar.Angle: p.Angle = value; break;
            case ModVar.Speed: p.Speed = value; break;
            case ModVar.Rotation: p.Rotation = value; break;
            case ModVar.Spin: p.Spin = value; break;
            case ModVar.StretchX: p.StretchX = value; break;
            case ModVar.StretchY: p.StretchY = value; break;
            case ModVar.Red: p.Red = value; break;
            case ModVar.Green: p.Green = value; break;
            case ModVar.Blue: p.Blue = value; break;
            case ModVar.Alpha: p.Alpha = value; break;
            case ModVar.Zoom: p.Zoom = value; break;
        }
    }
    private static float GetVar(ParticleTemplate t, ModVar v) => v switch
    {
        ModVar.X => t.X,
        ModVar.Y => t.Y,
        ModVar.MoveX => t.MoveX,
        ModVar.MoveY => t.MoveY,
        ModVar.Angle => t.Angle,
        ModVar.Speed => t.Speed,
        ModVar.Rotation => t.Rotation,
        ModVar.Spin => t.Spin,
        ModVar.StretchX => t.StretchX,
        ModVar.StretchY => t.StretchY,
        ModVar.Red => t.Red,
        ModVar.Green => t.Green,
        ModVar.Blue => t.Blue,
        ModVar.Alpha => t.Alpha,
        _ => t.Zoom,
    };
    private static void SetVar(ParticleTemplate t, ModVar v, float value)
    {
        switch (v)
        {
            case ModVar.X: t.X = value; break;
            case ModVar.Y: t.Y = value; break;
            case ModVar.MoveX: t.MoveX = value; break;
            case ModVar.MoveY: t.MoveY = value; break;
            case ModVar.Angle: t.Angle = value; break;
            case ModVar.Speed: t.Speed = value; break;
            case ModVar.Rotation: t.Rotation = value; break;
            case ModVar.Spin: t.Spin = value; break;
            case ModVar.StretchX: t.StretchX = value; break;
            case ModVar.StretchY: t.StretchY = value; break;
            case ModVar.Red: t.Red = value; break;
            case ModVar.Green: t.Green = value; break;
            case ModVar.Blue: t.Blue = value; break;
            case ModVar.Alpha: t.Alpha = value; break;
            case ModVar.Zoom: t.Zoom = value; break;
        }
    }
    /// <summary>
    /// Draws every emitter, its drop emitter right after it, switching the sprite batch's blend state
    /// as particle modes require.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, Matrix worldTransform, Rectangle viewRectPx)
    {
        if (_emitters.Count == 0) return;
        // The tracked blend is assumed to be AlphaBlend at the start, so the caller's batch must
        // already be open with that state.
        _activeBlend = BlendState.AlphaBlend;
        foreach (TParticleEmitter e in _emitters.Values)
        {
            DrawEmitter(spriteBatch, worldTransform, e);
            if (e.Drop != null) DrawEmitter(spriteBatch, worldTransform, e.Drop);  // drop on top of its parent
        }
        // restore AlphaBlend so an Additive/Subtract batch doesn't bleed into whatever is drawn next
        if (_activeBlend != BlendState.AlphaBlend) SwitchBlend(spriteBatch, BlendState.AlphaBlend, worldTransform);
    }
    private void DrawEmitter(SpriteBatch spriteBatch, Matrix worldTransform, TParticleEmitter e)
    {
        List<Particle> particles = e.Particles;
        if (particles.Count == 0) return;
        // The draw origin uses LastOriginPx, which is refreshed during Update, so attached
        // particles follow the position computed on the last update.
        Vector2 baseOrigin = e.LastOriginPx + e.EmissionOffset * TileSize;
        if (e.FirstInFront)
        {
            for (int i = particles.Count - 1; i >= 0; i--)
                DrawParticle(spriteBatch, worldTransform, e, particles[i], baseOrigin);
        }
        else
        {
            for (int i = 0; i < particles.Count; i++)
                DrawParticle(spriteBatch, worldTransform, e, particles[i], baseOrigin);
        }
    }
    private void DrawParticle(SpriteBatch spriteBatch, Matrix worldTransform, TParticleEmitter e, Particle p, Vector2 originPx)
    {
        float alpha = System.Math.Clamp(p.Alpha, 0f, 1f);
        if (alpha <= 0) return;
        Texture2D? tex = null;
        // With a named image, tex is either a loaded texture or the method returns. A null tex
        // below therefore always means an unnamed particle.
        if (p.ImageName.Length > 0 && !_textures.TryGetValue(p.ImageName, out tex)) return;  // named but not loaded yet (or failed): skip this frame, not a textureless rect
        BlendState blend = BlendFor(p.Mode);
        if (blend != _activeBlend) SwitchBlend(spriteBatch, blend, worldTransform);
        // p.PosPx is world-absolute for an unattached emitter, origin-relative for an attached one.
        Vector2 renderPos = e.AttachPosition ? originPx + p.PosPx : p.PosPx;
        // Color multiplied by alpha produces premultiplied alpha, which is what AlphaBlend and
        // Additive expect.
        Color color = new Color(p.Red, p.Green, p.Blue) * alpha;
        Vector2 scale = new Vector2(p.Zoom * p.StretchX, p.Zoom * p.StretchY);
        if (tex == null)
        {
            // textureless: the 1x1 pixel scaled up to tile size
            _pixel ??= CreatePixel(spriteBatch.GraphicsDevice);
            // Rotation is negated because it is stored in math orientation (Y up) while screen
            // rotation runs clockwise.
            spriteBatch.Draw(_pixel, renderPos, null, color, -p.Rotation, new Vector2(0.5f, 0.5f),
                scale * TileSize, SpriteEffects.None, 0f);
        }
        else
        {
            spriteBatch.Draw(tex, renderPos, null, color, -p.Rotation, new Vector2(tex.Width / 2f, tex.Height / 2f), scale, SpriteEffects.None, 0f);
        }
    }
    private BlendState BlendFor(int mode) => mode switch
    {
        0 => BlendState.Additive,  // addition
        2 => _subtractBlend ??= new BlendState  // subtraction
        {
            ColorBlendFunction = BlendFunction.ReverseSubtract,
            ColorSourceBlend = Blend.SourceAlpha,
            ColorDestinationBlend = Blend.One,
            AlphaBlendFunction = BlendFunction.ReverseSubtract,
            AlphaSourceBlend = Blend.Zero,
            AlphaDestinationBlend = Blend.One,
        },
        _ => BlendState.AlphaBlend,  // 1 normal/translucent
    };
    private void SwitchBlend(SpriteBatch spriteBatch, BlendState blend, Matrix worldTransform)
    {
        spriteBatch.End();
        // Each switch ends the batch and begins a new one, flushing what was drawn so far.
        // Deferred mode keeps the draw order within each run of the same blend.
        spriteBatch.Begin(sortMode: SpriteSortMode.Deferred, blendState: blend, samplerState: SamplerState.PointClamp, transformMatrix: worldTransform);
        _activeBlend = blend;
    }
    private static Texture2D CreatePixel(GraphicsDevice device)
    {
        Texture2D tex = new(device, 1, 1);
        tex.SetData(new[] { Color.White });
        return tex;
    }
    private TParticleEmitter? Resolve(string owner, int id, string path, bool create)
    {
        if (!_emitters.TryGetValue((owner, id), out TParticleEmitter? e))
        {
            if (!create) return null;
            e = new TParticleEmitter();
            if (_images.TryGetImagePosition(owner, id, out Vector2 pos)) e.LastOriginPx = pos;
            _emitters[(owner, id)] = e;
        }
        else if (create && e.Stopped)  // re-creating a fresh one from scratch, same id
        {
            RemoveEmitter((owner, id));
            return Resolve(owner, id, path, create);
        }
        if (path.Length == 0) return e;
        // "drop" is the only sub-path; any other path resolves to nothing.
        if (path != "drop") return null;
        // A drop emitter is created lazily on the first write through the "drop" path; reads
        // return null until then.
        return create ? e.Drop ??= new TParticleEmitter() : e.Drop;
    }
    private void RemoveEmitter((string Owner, int Id) key)
    {
        if (_emitters.Remove(key, out TParticleEmitter? e)) _liveCount -= LiveCountOf(e);
    }
    private static int LiveCountOf(TParticleEmitter e) => e.Particles.Count + (e.Drop?.Particles.Count ?? 0);
    /// <summary>Image gone → falls back to the last remembered position rather than garbage or a crash.</summary>
    private Vector2 OriginPx(string owner, int id, TParticleEmitter e)
    {
        // A stopped emitter keeps its frozen last position even if an image with the same key
        // reappears.
        if (!e.Stopped && _images.TryGetImagePosition(owner, id, out Vector2 pos)) e.LastOriginPx = pos;
        return e.LastOriginPx + e.EmissionOffset * TileSize;
    }
    private static string PathSuffix(string path) => path.Length > 0 ? "." + path : "";
    /// <summary>
    /// Applies one emitter property; unknown property names are ignored.
    /// </summary>
    private void ApplyEmitterProp(TParticleEmitter e, string prop, JsonElement value, bool isDrop)
    {
        switch (prop)
        {
            // The floor is also what keeps the emission catch-up loop in UpdateEmitter finite.
            case "delaymin": e.DelayMin = ClampLog(prop, (float)value.GetDouble(), MinDelay, float.MaxValue); break;
            case "delaymax": e.DelayMax = ClampLog(prop, (float)value.GetDouble(), MinDelay, float.MaxValue); break;
            // Fractional values are truncated toward zero after clamping, so 2.9 becomes 2.
            case "nrofparticles": e.NrOfParticles = (int)ClampLog(prop, (float)value.GetDouble(), 0, MaxNrOfParticles); break;
            case "maxparticles": e.MaxParticles = (int)ClampLog(prop, (float)value.GetDouble(), 0, MaxMaxParticles); break;
            case "emitautomatically": e.EmitAutomatically = value.GetBoolean(); break;
            case "isfrozen": e.IsFrozen = value.GetBoolean(); break;
            case "continueafterdestroy": e.ContinueAfterDestroy = value.GetBoolean(); break;
            case "firstinfront": e.FirstInFront = value.GetBoolean(); break;
            case "autorotation": e.AutoRotation = value.GetBoolean(); break;
            case "cliptoscreen": e.ClipToScreen = value.GetBoolean(); break;
            case "wraptoclippingbox": e.WrapToClippingBox = value.GetBoolean(); break;
            case "attachposition":
                if (isDrop) break;  // drop.*: ignored — a drop's own origin is purely a function of its parent's
                e.AttachPosition = value.GetBoolean();
                break;
            case "particle":
                foreach (JsonProperty sub in value.EnumerateObject()) ApplyTemplateProp(e.Template, sub.Name, sub.Value);
                break;
            case "emissionoffset":
                Vector2 off = e.EmissionOffset;
                foreach (JsonProperty sub in value.EnumerateObject())
                    switch (sub.Name)
                    {
                        case "xd": off.X = (float)sub.Value.GetDouble(); break;
                        case "yd": off.Y = (float)sub.Value.GetDouble(); break;
                    }
                e.EmissionOffset = off;
                break;
            case "clippingbox":
                // Fields that are not given keep their previous values; a box that has never been
                // set starts at zero, and an all-zero box culls every particle unless ClipToScreen
                // is set.
                Vector4 box = e.ClippingBox ?? Vector4.Zero;
                foreach (JsonProperty sub in value.EnumerateObject())
                    switch (sub.Name)
                    {
                        case "xd1": box.X = (float)sub.Value.GetDouble(); break;
                        case "yd1": box.Y = (float)sub.Value.GetDouble(); break;
                        case "xd2": box.Z = (float)sub.Value.GetDouble(); break;
                        case "yd2": box.W = (float)sub.Value.GetDouble(); break;
                    }
                e.ClippingBox = box;
                break;
        }
    }
    private void ApplyTemplateProp(ParticleTemplate t, string prop, JsonElement value)
    {
        switch (prop)
        {
            case "x": t.X = (float)value.GetDouble(); break;
            case "y": t.Y = (float)value.GetDouble(); break;
            case "movex": t.MoveX = (float)value.GetDouble(); break;
            case "movey": t.MoveY = (float)value.GetDouble(); break;
            case "angle": t.Angle = (float)value.GetDouble(); break;
            case "speed": t.Speed = (float)value.GetDouble(); break;
            case "spin": t.Spin = (float)value.GetDouble(); break;
            case "rotation": t.Rotation = (float)value.GetDouble(); break;
            case "lifetime": t.Lifetime = ClampLog(prop, (float)value.GetDouble(), 0f, MaxLifetime); break;
            case "alpha": t.Alpha = (float)value.GetDouble(); break;
            case "zoom": t.Zoom = (float)value.GetDouble(); break;
            case "stretchx": t.StretchX = (float)value.GetDouble(); break;
            case "stretchy": t.StretchY = (float)value.GetDouble(); break;
            case "red": t.Red = (float)value.GetDouble(); break;
            case "green": t.Green = (float)value.GetDouble(); break;
            case "blue": t.Blue = (float)value.GetDouble(); break;
            case "mode": t.Mode = (int)value.GetDouble(); break;
            case "image":
                t.Image = value.GetString() ?? "";
                RequestTexture(t.Image);
                break;
        }
    }
    private static float ClampLog(string prop, float value, float min, float max)
    {
        float clamped = System.Math.Clamp(value, min, max);
        if (clamped != value) System.Console.WriteLine($"[ptc] {prop} {value} clamped to {clamped}.");
        return clamped;
    }
    private void RequestTexture(string assetName)
    {
        // The requested set prevents duplicate in-flight requests. A failed load removes the name
        // from the set so a later reference can try again.
        if (assetName.Length == 0 || _textures.ContainsKey(assetName) || !_requestedTextures.Add(assetName)) return;
        // one asset reference per image name, cached here so repeat references never re-request
        _resolveAsset(assetName, path =>
        {
            // Already loaded means another callback finished first; the texture that is already
            // cached is kept.
            if (path == null || _textures.ContainsKey(assetName)) return;  // unresolved, or already loaded — don't reload
            try { _textures[assetName] = Texture2D.FromFile(Game1.Instance.GraphicsDevice, path); }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"[ptc] '{assetName}' failed to load: {ex.Message}");
                _requestedTextures.Remove(assetName);  // allow a retry
            }
        });
    }
}

using System;
using System.Collections.Generic;
using System.Text.Json;
using GClient.Animations;
using GClient.Audio;
using GClient.Scripting;
using GShared.Networking.Packets;
using GShared.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Projectiles;

/// <summary>
/// The client half of the server's projectiles: it runs every in-flight
/// projectile locally from its add packet, so nothing moves over the network
/// after launch. A projectile flies until it meets a wall or its lifetime runs
/// out, then stays frozen until the server's stop packet removes it and
/// notifies the scripts.
/// </summary>
public sealed class ProjectileClientManager
{
    /// <summary>
    /// Half the side of the square hitbox, in world units. The wall test uses a box 0.5 on a side
    /// around the centre.
    /// </summary>
    private const float HalfSize = 0.25f;
    private readonly GanManager _gans;
    private readonly SoundManager _sounds;
    private readonly WeaponRuntime _runtime;
    private readonly Func<string, bool> _acceptsContext;
    private readonly Func<double, double, double, double, bool> _onWall;
    private readonly Func<uint> _localPlayerId;
    private readonly Dictionary<uint, ProjectileEntity> _projectiles = [];

    public ProjectileClientManager(
        GanManager gans,
        SoundManager sounds,
        WeaponRuntime runtime,
        Func<string, bool> acceptsContext,
        Func<double, double, double, double, bool> onWall,
        Func<uint> localPlayerId)
    {
        _gans = gans;
        _sounds = sounds;
        _runtime = runtime;
        _acceptsContext = acceptsContext;
        _onWall = onWall;
        _localPlayerId = localPlayerId;
    }

    public void HandleAdd(ProjectileAddPacket add)
    {
        if (!_acceptsContext(add.LevelName))
            // a projectile from a level not shown here
            return;
        (float vx, float vy) = ProjectileMath.VelocityFor(add.Angle, add.Speed);
        var projectile = new ProjectileEntity(add.ProjectileId, add.Angle)
        {
            Center = new Vector2(add.X, add.Y),
            Velocity = new Vector2(vx, vy),
            Remaining = add.Lifetime,
            DataJson = add.DataJson.Length > 0 ? add.DataJson : "null",
        };
        projectile.Animation.SetAni(add.Gan);
        // A repeated id replaces the projectile already in flight.
        _projectiles[add.ProjectileId] = projectile;
    }

    public void HandleStop(ProjectileStopPacket stop)
    {
        // A stop for an unknown id is ignored. This covers projectiles from levels that HandleAdd
        // filtered out.
        if (!_projectiles.Remove(stop.ProjectileId, out ProjectileEntity? projectile))
            return;
        string json = projectile.DataJson;
        switch (stop.Reason)
        {
            // the landing spot goes to both the "" and the "npc" script groups
            case ProjectileStopReason.HitActor:
            case ProjectileStopReason.HitWall:
                // Coordinates are serialized through JsonSerializer so the array holds JSON
                // numbers that do not depend on locale.
                string args = $"[{JsonSerializer.Serialize(stop.X)},{JsonSerializer.Serialize(stop.Y)},{json}]";
                _runtime.TriggerGroupAction("", "onShotAt", args);
                _runtime.TriggerGroupAction("npc", "onShotAt", args);
                break;
            case ProjectileStopReason.HitNpc:
                _runtime.TriggerScriptAction(WeaponRuntime.NpcScriptKey(stop.HitId), "onShot", $"[{json}]");
                break;
            // A hit on another player triggers nothing here, but it still removes the projectile.
            case ProjectileStopReason.HitPlayer when stop.HitId == _localPlayerId():
                // only the local player's scripts hear about being shot
                _runtime.TriggerGroupAction("", "onShot", $"[{json}]");
                break;
        }
    }

    public void Update(float deltaSeconds)
    {
        foreach (ProjectileEntity projectile in _projectiles.Values)
        {
            if (!projectile.Frozen)
            {
                Vector2 next = projectile.Center + projectile.Velocity * deltaSeconds;
                // The move is tested before it is applied. A blocked projectile freezes where it
                // was and never steps into the wall.
                if (_onWall(next.X - HalfSize, next.Y - HalfSize, HalfSize * 2, HalfSize * 2))
                    projectile.Frozen = true;
                else
                {
                    projectile.Center = next;
                    // Lifetime counts down only while the projectile moves. The frame that reaches
                    // zero still moves, then freezes.
                    projectile.Remaining -= deltaSeconds;
                    if (projectile.Remaining <= 0f)
                        projectile.Frozen = true;
                }
            }
            // Animation keeps running on frozen projectiles, which stay visible until their stop
            // packet arrives.
            projectile.Animation.Update(deltaSeconds, _gans, _sounds, projectile);
        }
    }

    public void Draw(SpriteBatch spriteBatch)
    {
        foreach (ProjectileEntity projectile in _projectiles.Values)
            projectile.Animation.Draw(spriteBatch, _gans, projectile);
    }

    public void Clear() => _projectiles.Clear();
}

using System;
using System.Collections.Generic;
using GClient.Animations;
using GClient.Audio;
using GClient.Rendering;
using GClient.Scripting;
using GShared.Npcs;
using GShared.Players;
using GShared.Networking.Packets;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Npcs;

/// Owns the client-side NPCs for the level the local player is in: maps each
/// server NpcId to a local entity, keeps its live prop state (which the server
/// streams), spawns/unloads its client-side script, and drives its animation.
/// Pure consumer of the server's authoritative state — runs no NPC logic of
/// its own; client scripts react to the server's messages.
public sealed class NpcClientManager
{
    private readonly GanManager _gans;
    private readonly SoundManager _sounds;
    private readonly WeaponRuntime _runtime;
    /// World-tile origin of a level by name, or null if it isn't loaded locally.
    /// Used to place NPCs (whose positions are relative to their level's own
    /// origin) in shared world space — this is what makes cross-level NPCs work.
    private readonly Func<string, Vector2?> _levelOrigin;
    /// Whether a rectangle hits a solid (impassable) tile of the specified level.
    private readonly Func<double, double, double, double, bool> _onWall;
    private readonly Dictionary<uint, NpcEntity> _npcs = new();
    private readonly List<NpcMoveEvent> _moveEvents = new();
    private readonly List<uint> _movementFinished = new();

    public NpcClientManager(GanManager gans, SoundManager sounds, WeaponRuntime runtime,
        Func<string, Vector2?> levelOrigin, Func<double, double, double, double, bool> onWall)
    {
        _gans = gans;
        _sounds = sounds;
        _runtime = runtime;
        _levelOrigin = levelOrigin;
        _onWall = onWall;
    }

    /// NPC add from the server.
    /// localPlayer: snapshot of the player, NPC enter/leave callbacks delivered to the client script.
    public void HandleAdd(NpcAddPacket add, WeaponRuntime.PlayerSnapshot localPlayer)
    {
        // NPCs whose level has no local origin are dropped entirely; nothing is kept to apply
        // later updates to.
        var levelCoords = _levelOrigin(add.LevelName);

        // If the level isn't loaded, we don't have the level stuff loaded
        if (levelCoords == null)
        {
            return; 
        }
        // An existing NPC with the same id is torn down first, so a re-add never leaves its old
        // script or chat bubble attached.
        if (_npcs.Remove(add.NpcId, out var replaced))
        {
            RemoveEntity(replaced);
        }

        var npc = new NpcEntity(add.NpcId)
        {
            Position = new Vector2(add.X, add.Y),
            OriginTiles = levelCoords.Value,
            LevelName = add.LevelName, Image = add.Image,
            Head = add.Head, Body = add.Body, Colors = add.Colors,
            HasShape = add.HasShape, ShapeX = add.ShapeX,
            ShapeY = add.ShapeY, ShapeW = add.ShapeW, ShapeH = add.ShapeH,
        };

        bool hasClientClass = false;
        foreach (string cls in add.JoinedClasses)
        {
            if (_runtime.HasClientClass(cls))
            {
                hasClientClass = true;
                break;
            }
        }

        // A script object is needed when the NPC carries its own client JS or joins at least one
        // class that has client code.
        npc.HasClientScript = add.ClientJs.Length > 0 || hasClientClass;
        if (add.Ani.Length > 0) npc.SetAni(add.Ani);
        if (add.ShowCharacter) npc.EnableCharacter();
        npc.Blocking = add.Blocking;
        if (add.Chat.Length > 0) npc.SetChat(add.Chat);
        // The entity is registered before its script loads, so script code that runs during load
        // or onPlayerEnters can already find this NPC.
        _npcs[add.NpcId] = npc;
        if (npc.HasClientScript)
        {
            _runtime.LoadNpcScript(add.NpcId, add.ClientJs);
            // Classes are joined only after the script is loaded, because joining targets the
            // NPC's existing script object.
            foreach (string cls in add.JoinedClasses) _runtime.JoinNpcClass(add.NpcId, cls);
            // onPlayerEnters
            _runtime.TriggerScriptEvent(WeaponRuntime.NpcScriptKey(add.NpcId), "onPlayerEnters", localPlayer);
        }
    }

    /// NPC class join from the server
    /// join: server class join packet
    public void HandleClassJoin(ClassJoinPacket join)
    {
        if (!_npcs.TryGetValue(join.NpcId, out var npc)) return;
        if (!_runtime.HasClientClass(join.ClassName)) return;
        // An NPC added without client code gets an empty script here, so a later client class has
        // an object to join.
        if (!npc.HasClientScript)
        {
            _runtime.LoadNpcScript(join.NpcId, "");
            npc.HasClientScript = true;
        }
        _runtime.JoinNpcClass(join.NpcId, join.ClassName);
    }

    /// NPC class leave from the server
    /// leave: server class leave packet
    public void HandleClassLeave(ClassLeavePacket leave)
    {
        if (!_npcs.TryGetValue(leave.NpcId, out var npc) || !npc.HasClientScript) return;
        _runtime.LeaveNpcClass(leave.NpcId, leave.ClassName);
    }

    /// NPC prop changes from the server
    /// props: the server props packet
    public void HandleProps(NpcPropsChangedPacket props)
    {
        if (!_npcs.TryGetValue(props.NpcId, out var npc)) return;
        // New position invalidates any in-progress move animation.
        if (props.Mask.HasFlag(NpcPropMask.X) || props.Mask.HasFlag(NpcPropMask.Y)) npc.Move.Clear();
        if (props.Mask.HasFlag(NpcPropMask.X)) npc.Position.X = props.X;
        if (props.Mask.HasFlag(NpcPropMask.Y)) npc.Position.Y = props.Y;
        if (props.Mask.HasFlag(NpcPropMask.Direction)) npc.Direction = props.Dir;
        if (props.Mask.HasFlag(NpcPropMask.Image)) npc.Image = props.Image;
        if (props.Mask.HasFlag(NpcPropMask.Chat)) npc.SetChat(props.Chat);
        if (props.Mask.HasFlag(NpcPropMask.Head)) npc.Head = props.Head;
        if (props.Mask.HasFlag(NpcPropMask.Body)) npc.Body = props.Body;
        if (props.Mask.HasFlag(NpcPropMask.Ani)) npc.SetAni(props.Ani);
        if (props.Mask.HasFlag(NpcPropMask.Colors)) npc.Colors = props.Colors;
        if (props.Mask.HasFlag(NpcPropMask.ShowCharacter) && props.ShowCharacter) npc.EnableCharacter();
        if (props.Mask.HasFlag(NpcPropMask.Shape))
        {
            npc.HasShape = true;
            npc.ShapeX = props.ShapeX; npc.ShapeY = props.ShapeY;
            npc.ShapeW = props.ShapeW; npc.ShapeH = props.ShapeH;
        }
        if (props.Mask.HasFlag(NpcPropMask.Blocking)) npc.Blocking = props.Blocking;
    }

    /// NPC move from the server
	/// move: the server move packet
    public void HandleMove(NpcMovePacket move)
    {
        if (!_npcs.TryGetValue(move.NpcId, out var npc)) return;

        if (!float.IsFinite(move.ToX) || !float.IsFinite(move.ToY)
            || !float.IsFinite(move.Duration)) return;
        // Non-finite targets or durations drop the whole packet; a negative duration is clamped to
        // zero, which makes the move immediate.
        var seg = new NpcMoveSegment(move.ToX, move.ToY, MathF.Max(0f, move.Duration), move.Options, false);
        if (move.Mode == NpcMoveMode.Enqueue) npc.Move.Enqueue(seg);
        else npc.Move.Start(seg);
    }

    /// NPC move stop from the server
    /// stop: the server stop packet
    public void HandleMoveStop(NpcMoveStopPacket stop)
    {
        if (!_npcs.TryGetValue(stop.NpcId, out var npc)) return;
        npc.Move.Clear();
        npc.Position = new Vector2(stop.X, stop.Y);
    }

    /// NPC client trigger from the server
    /// trigger: the server trigger packet
    public void HandleClientTrigger(NpcTriggerClientPacket trigger)
    {
        if (!_npcs.TryGetValue(trigger.NpcId, out var npc) || !npc.HasClientScript) return;
        string handler = NpcActions.HandlerNameFor(trigger.Action);
        // Actions with no client handler map to an empty name and are ignored.
        if (handler.Length == 0) return;
        // Dispatch to that NPC's own client script object.
        _runtime.TriggerScriptAction(WeaponRuntime.NpcScriptKey(trigger.NpcId), handler, trigger.ParamsJson);
    }

    /// Called when the local player leaves a level: every NPC tied to it is no
    /// longer reachable from here (NPCs are level-scoped), so tear them down
    /// and unload their scripts.
    public void OnLevelLeft()
    {
        foreach (var npc in _npcs.Values) RemoveEntity(npc);
        _npcs.Clear();
    }

    /// Called when another player leaves a level: NPCs belonging to that level are
    /// destroyed, but only on THIS client's side.
    public void OnMemberLevelLeft(string levelName)
    {
        // Ids are collected first because removing from the dictionary while enumerating it would
        // throw.
        var toRemove = new List<uint>();
        foreach (var (id, npc) in _npcs)
            if (string.Equals(npc.LevelName, levelName, StringComparison.OrdinalIgnoreCase))
                toRemove.Add(id);
        foreach (uint id in toRemove)
            if (_npcs.Remove(id, out var npc))
                RemoveEntity(npc);
    }

    /// NPC removal from the server
    /// npcId: the NPC to remove
    public void HandleRemove(uint npcId)
    {
        if (_npcs.Remove(npcId, out var npc)) RemoveEntity(npc);
    }

    private void RemoveEntity(NpcEntity npc)
    {
        npc.DetachChat();
        if (npc.HasClientScript) _runtime.UnloadScript(WeaponRuntime.NpcScriptKey(npc.Id));
    }


    /// Per Frame Update
	/// We update the chat bubble, animation, and movements
    public void Update(float deltaSeconds)
    {
        // Finished ids are collected during the loop and dispatched afterwards, so a script
        // reacting to onMovementFinished can add or remove NPCs without breaking enumeration.
        _movementFinished.Clear();
        foreach (var npc in _npcs.Values)
        {
            if (npc.Move.IsMoving) AdvanceMove(npc, deltaSeconds);

            // Character animation runs whenever exists, sets hitboxes
            npc.Update(deltaSeconds, _gans, _sounds);
        }

        // Script callbacks fire after the loop, so scripts may change the NPC set.
        foreach (uint id in _movementFinished)
            if (_npcs.TryGetValue(id, out var finishedNpc) && finishedNpc.HasClientScript)
                _runtime.TriggerScriptEvent(WeaponRuntime.NpcScriptKey(id), "onMovementFinished");
    }

    /// Advance the move for this frame
    /// npc: the npc to advance the movement for
    /// deltaSeconds: how many seconds have passed since the previous frame
    private void AdvanceMove(NpcEntity npc, float deltaSeconds)
    {
        // The footprint and origin are read once per frame; the collision test below shifts
        // candidate NPC-local points into world tiles before checking walls and other NPCs.
        var (fx, fy, fw, fh) = npc.BlockFootprint(_gans);
        var origin = npc.OriginTiles;
        float x = npc.Position.X, y = npc.Position.Y;

        _moveEvents.Clear();
        npc.Move.Advance(ref x, ref y, deltaSeconds,
            (px, py) =>
            {
                float hx = px + origin.X + fx, hy = py + origin.Y + fy;
                // The moving NPC is excluded from the NPC check so it never collides with its own
                // rectangle.
                return _onWall(hx, hy, fw, fh) || RectBlockedByNpc(hx, hy, fw, fh, npc);
            },
            _moveEvents);

        // The position is written back once after Advance, which works on local copies of x and y.
        npc.Position = new Vector2(x, y);
        foreach (var moveEvent in _moveEvents)
        {
            // Finished events are checked for every segment, so several queued segments ending in
            // one frame can add the same id more than once.
            if (moveEvent.AppliesDir) npc.Direction = moveEvent.Facing.Value;

            // Only locally started moves get this callback — their wait call was still
            // pending. Fire-and-forget moves don't care.
            if (moveEvent.FiresFinished && moveEvent.Segment.Local)
                _movementFinished.Add(npc.Id);
        }
    }

    /// Draw called per frame, NPCs only.
    public void Draw(SpriteBatch spriteBatch)
    {
        foreach (var npc in _npcs.Values) npc.Draw(spriteBatch, _gans);
    }

    /// Chat bubble positioning
    /// Recalculates the CHAT bubble location to be at the head of the NPC's sprite.
    /// Based on the amount of rows the bubble has.
    public void PositionChatBubbles(Vector2 cameraOffsetPx)
    {
        foreach (var npc in _npcs.Values) npc.PositionChat(cameraOffsetPx, _gans);
    }

    /// Sets the properties of the NPC locally
    /// npcId: the NPC that was updated
	/// props: The properties that were updated
    public void ApplyLocalSet(uint npcId, System.Text.Json.JsonElement props)
    {
        if (!_npcs.TryGetValue(npcId, out var npc)) return;
        foreach (var p in props.EnumerateObject())
        {
            switch (p.Name)
            {
                // Setting x or y locally cancels the active move, the same rule as for server
                // position updates.
                case "x": if (p.Value.ValueKind == System.Text.Json.JsonValueKind.Number) { npc.Move.Clear(); npc.Position.X = (float)p.Value.GetDouble(); } break;
                case "y": if (p.Value.ValueKind == System.Text.Json.JsonValueKind.Number) { npc.Move.Clear(); npc.Position.Y = (float)p.Value.GetDouble(); } break;
                
                // Only the low two bits are kept, so any number maps onto one of four directions;
                // for example 6 becomes 2.
                case "dir": if (p.Value.ValueKind == System.Text.Json.JsonValueKind.Number) npc.Direction = (Direction)((byte)p.Value.GetDouble() & 0x03); break;
                case "moves":
                    if (p.Value.ValueKind != System.Text.Json.JsonValueKind.Array) break;

                    foreach (var segment in p.Value.EnumerateArray())
                    {
                        // Each move segment must be a four-element array of target x, target y,
                        // duration and option bits; malformed entries are skipped individually.
                        if (segment.ValueKind != System.Text.Json.JsonValueKind.Array || segment.GetArrayLength() != 4
                            || segment.EnumerateArray().Any(e => e.ValueKind != System.Text.Json.JsonValueKind.Number)) continue;
                        float tx = (float)segment[0].GetDouble();
                        float ty = (float)segment[1].GetDouble();
                        if (!float.IsFinite(tx) || !float.IsFinite(ty)) continue;

                        // Segments are marked local so their completion fires onMovementFinished
                        // back to the script.
                        npc.Move.Move(
                            npc.Position.X, npc.Position.Y,
                            tx, ty, (float)segment[2].GetDouble(),
                            (NpcMoveOptions)((byte)segment[3].GetDouble() & 0x1F),
                            out _, local: true);
                    }
                    break;
                case "image": if (p.Value.ValueKind == System.Text.Json.JsonValueKind.String) npc.Image = p.Value.GetString() ?? ""; break;
                case "chat": if (p.Value.ValueKind == System.Text.Json.JsonValueKind.String) npc.SetChat(p.Value.GetString() ?? ""); break;
                case "head": if (p.Value.ValueKind == System.Text.Json.JsonValueKind.String) npc.Head = p.Value.GetString() ?? ""; break;
                case "body": if (p.Value.ValueKind == System.Text.Json.JsonValueKind.String) npc.Body = p.Value.GetString() ?? ""; break;
                case "ani": if (p.Value.ValueKind == System.Text.Json.JsonValueKind.String) npc.SetAni(p.Value.GetString() ?? ""); break;
                // Colors are merged by index; entries that are not strings or don't parse leave
                // that slot unchanged, but still advance the index.
                case "colors":
                    if (p.Value.ValueKind != System.Text.Json.JsonValueKind.Array) break;
                    var colors = npc.Colors;
                    int idx = 0;
                    foreach (var c in p.Value.EnumerateArray())
                    {
                        if (c.ValueKind == System.Text.Json.JsonValueKind.String && GShared.Players.PlayerColors.TryParseColor(c.GetString(), out var rgb)) colors = colors.With(idx, rgb);
                        idx++;
                    } npc.Colors = colors;
                    break;
                // Only true enables the character; false has no effect here, so showing a
                // character cannot be undone through this path.
                case "showCharacter": if (p.Value.ValueKind == System.Text.Json.JsonValueKind.True) npc.EnableCharacter(); break;
                case "shape":
                    if (p.Value.ValueKind != System.Text.Json.JsonValueKind.Array || p.Value.GetArrayLength() != 4
                        || p.Value.EnumerateArray().Any(e => e.ValueKind != System.Text.Json.JsonValueKind.Number)) break;
                    npc.HasShape = true;
                    npc.ShapeX = (float)p.Value[0].GetDouble(); npc.ShapeY = (float)p.Value[1].GetDouble();
                    // Negative shape sizes are clamped to zero, while x and y offsets may be any
                    // value.
                    npc.ShapeW = MathF.Max(0, (float)p.Value[2].GetDouble()); npc.ShapeH = MathF.Max(0, (float)p.Value[3].GetDouble());
                    break;
                case "blocking": if (p.Value.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False) npc.Blocking = p.Value.ValueKind == System.Text.Json.JsonValueKind.True; break;

                case "drawaslight":
                    // Verify the element type
                    if (p.Value.ValueKind != System.Text.Json.JsonValueKind.True)
                        break;
                    npc.IsLightSource = true;
                    break;
                case "lightcolor":
                    // Verify the element type
                    if (p.Value.ValueKind != System.Text.Json.JsonValueKind.String)
                        break;
                    if (LightingSystem.TryParseRgb(p.Value.GetString(), out byte lr, out byte lg, out byte lb))
                        npc.LightColor = new Vector3(lr, lg, lb) / 255f;
                    else
                        Console.WriteLine("[npc] lightcolor '" + p.Value.GetString() + "' is not 'r,g,b'; ignored.");
                    break;
                case "lightintensity":
                    // Verify the element type
                    if (p.Value.ValueKind != System.Text.Json.JsonValueKind.Number)
                        break;
                    // Intensity is limited to 0..10; a value of zero or less stops the NPC from
                    // contributing a light in CollectLights.
                    npc.LightIntensity = Math.Clamp((float)p.Value.GetDouble(), 0f, 10f);
                    break;
                case "lightradius":
                    // Verify the element type
                    if (p.Value.ValueKind != System.Text.Json.JsonValueKind.Number)
                        break;
                    // Radius is limited to 0..48 tiles.
                    npc.LightRadius = Math.Clamp((float)p.Value.GetDouble(), 0f, 48f);
                    break;
                case "lightshape":
                    // Verify the element type
                    if (p.Value.ValueKind != System.Text.Json.JsonValueKind.String)
                        break;
                    if (LightingSystem.TryParseShape(p.Value.GetString(), out var ls))
                        npc.LightShape = ls;
                    else
                        Console.WriteLine("[npc] lightshape '" + p.Value.GetString()
                            + "' is not circle/diamond/square/cone/ring; ignored.");
                    break;
                case "lightdir":
                    // Verify the element type
                    if (p.Value.ValueKind != System.Text.Json.JsonValueKind.Number)
                        break;
                    npc.LightDir = (float)p.Value.GetDouble();
                    break;
                case "lightarc":
                    // Verify the element type
                    if (p.Value.ValueKind != System.Text.Json.JsonValueKind.Number)
                        break;
                    // Arc is kept between 1 and 360 degrees, so it is never zero.
                    npc.LightArc = Math.Clamp((float)p.Value.GetDouble(), 1f, 360f);
                    break;
                case "lightmode":
                    // Verify the element type
                    if (p.Value.ValueKind != System.Text.Json.JsonValueKind.Number)
                        break;
                    // The mode is rounded and limited to 0 or 1; for example 0.6 becomes 1.
                    npc.LightMode = Math.Clamp((int)Math.Round(p.Value.GetDouble()), 0, 1);
                    break;
            }
        }
    }
    
    /// Check if the provided wall hitbox collides with an NPC.
    /// used for checking if the player is able to walk or not.
    public bool RectBlockedByNpc(double x, double y, double w, double h, NpcEntity? except = null)
    {
        foreach (var npc in _npcs.Values)
        {
            if (ReferenceEquals(npc, except)) continue;
            if (!npc.TryGetWorldBlockRect(_gans, out var r)) continue;
            // The caller's rectangle and each NPC rectangle must be in the same world-tile space.
            if (NpcMoveQueue.RectsOverlap((float)x, (float)y, (float)w, (float)h,
                    r.X, r.Y, r.W, r.H)) return true;
        }
        return false;
    }
    
    /// Reads a property from the NPC
    /// npcId: the ID of the NPC to read
	/// prop: which property to read
    public object ReadProp(uint npcId, string prop)
    {
        // Return just zero if no NPC.
        if (!_npcs.TryGetValue(npcId, out var npc))
            return prop is "dir" or "lightintensity" or "lightradius" or "lightdir" or "lightarc" or "lightmode" or "x" or "y" ? 0d : "";
        // Unknown property names give an empty string; numeric properties come back as double.
        return prop switch
        {
            "x" => (double)npc.Position.X,
            "y" => (double)npc.Position.Y,
            "dir" => (double)(byte)npc.Direction,
            "image" => npc.Image,
            "chat" => npc.Chat,
            "head" => npc.Head,
            "body" => npc.Body,
            "colors" => string.Join(";", npc.Colors.ToStrings()),
            "ani" => npc.Ani,
            "lightcolor" => $"{(int)(npc.LightColor.X * 255f)},{(int)(npc.LightColor.Y * 255f)},{(int)(npc.LightColor.Z * 255f)}",
            "lightintensity" => (double)npc.LightIntensity,
            "lightradius" => (double)npc.LightRadius,
            "lightshape" => npc.LightShape.ToString().ToLowerInvariant(),
            "lightdir" => (double)npc.LightDir,
            "lightarc" => (double)npc.LightArc,
            "lightmode" => (double)npc.LightMode,
            "blocking" => npc.Blocking,
            _ => "",
        };
    }

    /// Gather NPCs that are supposed to draw as lights
    /// into - List of lights to add this NPC light to.
    public void CollectLights(List<GClient.Rendering.LightingSystem.LightSource> into)
    {
        foreach (var npc in _npcs.Values)
        {
            // Lights are gathered in world tiles, with direction and arc converted from degrees to
            // radians.
            if (!npc.IsLightSource || npc.LightIntensity <= 0f) continue;
            into.Add(new GClient.Rendering.LightingSystem.LightSource(
                npc.LightCenterWorldTiles(_gans), npc.LightColor, npc.LightIntensity, npc.LightRadius, npc.LightShape,
                MathHelper.ToRadians(npc.LightDir), MathHelper.ToRadians(npc.LightArc), npc.LightMode));
        }
    }
}

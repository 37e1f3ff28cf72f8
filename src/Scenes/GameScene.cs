using System.Text.Json;
using GClient.Animations;
using GClient.Audio;
using GClient.Levels;
using GClient.Npcs;
using GClient.Particles;
using GClient.Players;
using GClient.Projectiles;
using GClient.Rendering;
using GClient.Scripting;
using GShared.Animations;
using GShared.Levels;
using GShared.Networking;
using GShared.Networking.Packets;
using GShared.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using GClient.UI;

namespace GClient.Scenes;

/// <summary>
/// The in-game scene: loads and draws the current level or gmap, runs the weapon
/// and NPC scripts, and handles the local player's chat. Other players and NPCs
/// follow what the server relays.
/// </summary>
public sealed class GameScene : Scene
{
    /// <summary>Level used when the server's auth-OK leaves the start level unset.</summary>
    private const string DefaultStartLevel = "start.glvl";

    private Level? _level;
    private GmapContext? _gmap;
    private PlayerManager? _players;
    private WeaponRuntime? _weapons;
    private NpcClientManager? _npcs;
    private ProjectileClientManager? _projectiles;
    private ScriptImageManager? _images;
    private ParticleEmitterManager? _particles;
    private LightingSystem? _lighting;
    private GanManager? _gans;
    private SoundManager? _sounds;
    private readonly Camera _camera = new();
    private Action<object?>? _onPmNotified;
    private Action<string, string, WeaponFlags>? _onWeaponReady;
    private Action<string, WeaponFlags>? _onWeaponRemoved;
    private Action<ClassJoinPacket>? _onClassJoined;
    private Action<ClassLeavePacket>? _onClassLeft;
    private Action<string, string, string>? _onClientTriggered;
    private Action<string, string, string>? _onFlagChanged;
    private Action? _onFlagsReset;
    private Action<string, string>? _onCollectionReset;
    private Action<CollectionDeltaPacket>? _onCollectionChanged;
    private Action<string, string>? _onCollectionDropped;
    private Action<CollectionQueryResultPacket>? _onCollectionQueryResult;
    private Action<CollectionFetchResultPacket>? _onCollectionFetchResult;
    private Action<PaintTilePacket>? _onTilePainted;
    private Action<PlayerWarpPacket>? _onPlayerWarped;
    private Action<string>? _onLevelReloaded;
    private Action<NpcAddPacket>? _onNpcAdded;
    private Action<NpcPropsChangedPacket>? _onNpcProps;
    private Action<NpcTriggerClientPacket>? _onNpcTriggered;
    private Action<NpcRemovePacket>? _onNpcRemoved;
    private Action<NpcMovePacket>? _onNpcMoved;
    private Action<NpcMoveStopPacket>? _onNpcMoveStopped;
    private Action<PlayerAddPacket>? _onPlayerAddedNpc;
    private Action<ProjectileAddPacket>? _onProjectileAdded;
    private Action<ProjectileStopPacket>? _onProjectileStopped;
    /// <summary>Name of the level (or gmap) currently composed and drawn; "" until
    /// the first level loads.</summary>
    private string _currentLevelName = "";
    private bool _inLink;
    /// <summary>Monotonic token for the in-flight level load. Bumped on each
    /// <see cref="EnterLevel"/>; a stale load (a fast chain of warps) finds its
    /// token superseded and drops its result rather than clobbering the newest
    /// level.</summary>
    private int _enterSeq;
    /// <summary>Chat lines queued until <see cref="Update"/> dispatches
    /// onPlayerChats to the weapon and NPC scripts.</summary>
    private readonly List<(Player Player, string Text)> _pendingChats = [];
    /// <summary>Reused across frames: the npc-scope lights feeding the lighting
    /// system, refilled each Update.</summary>
    private readonly List<LightingSystem.LightSource> _lightScratch = [];

    public GameScene(SceneContext ctx) : base(ctx) { }

    /// <summary>Builds the managers and the script runtime, subscribes to the
    /// network events (detached again in <see cref="Exit"/>) and enters the start
    /// level.</summary>
    public override void Enter()
    {
        _gans = new GanManager(Ctx.Network.Assets.Request);
        _sounds = new SoundManager(
            (name, cb) => Ctx.Network.Assets.Request(name, AssetCategory.Sound, cb));
        _players = new PlayerManager(Ctx.Network, _gans, _sounds);
        _players.BeginSession(Ctx.Network.PlayerId);
        // Restore the remembered nick.
        if (Ctx.Settings.Nickname.Length > 0)
            _players.SetLocalNick(Ctx.Settings.Nickname);

        // Created before WeaponRuntime, which draws through it.
        _images = new ScriptImageManager((name, cb) =>
            Ctx.Network.Assets.Request(name, AssetCategory.LevelImage, cb));

        var localAdapter = new WeaponRuntime.LocalPlayerAdapter(
            _players, () => _currentLevelName);
        Ctx.Session.GamePlayer = localAdapter;
        _weapons = new WeaponRuntime(
            _players,
            localAdapter,
            Ctx.Gui,
            _images,
            _camera,
            Ctx.Network.Send,
            RequestLevelUpdate,
            GetTile,
            ScriptOnWall,
            TileType,
            GmapToLevel,
            LevelToGmap,
            Ctx.Network.Flags.JsonFor,
            SendClientFlag,
            Ctx.Network.Weapons.IsGranted,
            () => Ctx.Network.Collections.ActiveMirrors,
            Ctx.Network.Collections.RecordsJsonFor,
            Ctx.Network.Send);
        _npcs = new NpcClientManager(
            _gans, _sounds, _weapons, LevelOriginFor, OnWall);
        // The NPC manager needs the runtime and the runtime needs the NPC manager, so the link is
        // closed after both exist.
        _weapons.AttachNpcs(_npcs);
        // Player movement is also blocked by NPC rectangles, not just by scenery.
        _players.NpcBlocked = (x, y, w, h) => _npcs.RectBlockedByNpc(x, y, w, h);
        _particles = new ParticleEmitterManager(_images, (name, cb) =>
            Ctx.Network.Assets.Request(name, AssetCategory.LevelImage, cb));
        _weapons.AttachParticles(_particles);
        _lighting = new LightingSystem();
        _weapons.AttachLighting(_lighting);
        _onPmNotified = sender => _weapons?.TriggerPmNotification(sender);
        Ctx.Session.PmNotified += _onPmNotified;

        // Hand the network's class registry to the script runtime.
        _weapons.AttachClasses(Ctx.Network.Classes);

        _projectiles = new ProjectileClientManager(
            _gans, _sounds, _weapons,
            name => string.Equals(name, _currentLevelName, StringComparison.OrdinalIgnoreCase),
            OnWall,
            () => Ctx.Network.PlayerId);

        _chatBar = new ChatBar();
        // Submitted chat: set* commands and "showname" are handled here,
        // `/`-prefixed text goes to the session and the scripts' onPlayerChats,
        // anything else becomes the local player's chat.
        _chatBar.Submitted += text =>
        {
            // A recognised set* command is still echoed as the local player's chat, and it is not
            // passed on to the scripts.
            if (TrySetNickCommand(text) || TrySetAppearanceCommand(text)
                || TrySetColorCommand(text))
                _players.SetLocalChat(text);
            else if (text.Equals("showname", StringComparison.OrdinalIgnoreCase))
                _players.Local.ShowNameTag();
            else if (text.StartsWith('/'))
            {
                // Slash commands are queued for the scripts and are also delivered to the session.
                // They do not show as a chat bubble.
                _pendingChats.Add((_players.Local, text));
                Ctx.Session.DeliverLocalChat(text);
            }
            else
                _players.SetLocalChat(text);
        };
        _players.PlayerChatted += (player, text) => _pendingChats.Add((player, text));
        // When a player's animation changes, drop the old gani's script and load
        // the new one's. The Ani guard drops a response that arrived after the
        // player changed animation again.
        _players.PlayerAniChanged += (player, _, next) =>
        {
            // The old script is unloaded at once, even before the new gani arrives. A player
            // briefly has no gani script rather than a mismatched one.
            _weapons?.UnloadGaniScript(player.PlayerId);   // the old gani's script
            _gans.Request(next, gan =>
            {
                if (gan is null || gan.Script.Length == 0 || _weapons is null) return;
                // Gani loads are asynchronous. A response for an animation the player has already
                // left is discarded so it cannot install the wrong script.
                if (player.Ani != next) return;     // changed again before it arrived
                _weapons.LoadGaniScript(player.PlayerId, next, gan.Script);
            });
        };
        _players.PlayerLeft += player =>
            _weapons?.UnloadGaniScript(player.PlayerId);
        _onWeaponReady = (name, js, flags) =>
        {
            // Only weapons without flags are run as scripts.
            if (flags != WeaponFlags.None) return;
            // A script that throws while loading is logged and skipped, so one bad weapon does not
            // stop the others or the event dispatch.
            try { _weapons?.LoadWeapon(name, js); }
            catch (Exception ex) { Console.WriteLine($"[weapon] '{name}' failed to load: {ex.Message}"); }
        };
        _onWeaponRemoved = (name, flags) =>
        {
            // Flagged weapons were never run.
            if (flags != WeaponFlags.None) return;
            _weapons?.ForgetWeaponClassState(name);
            if (_weapons?.UnloadScript(name) == true)
                Console.WriteLine($"[weapon] '{name}' unloaded.");
            // Unloading a weapon restores default movement, camera focus and
            // ambient light.
            _players.DefaultMovementEnabled = true;
            _camera.ResetFocus();
            _lighting!.ResetAmbient();
        };
        _onClientTriggered = (scriptType, name, paramsJson) =>
        {
            // Only weapon triggers are handled; any other script type is dropped.
            if (!string.Equals(scriptType, "weapon",
                               StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"[weapon] triggerClient with unknown type '{scriptType}'; dropped.");
                return;
            }
            if (_weapons is null)
            {
                Console.WriteLine($"[weapon] triggerClient for '{name}' before any weapon loaded; dropped.");
                return;
            }
            _weapons.TriggerClientAction(name, paramsJson);
        };
        _onFlagChanged = (scope, name, json) => _weapons?.ApplyFlagDelta(scope, name, json);
        _onFlagsReset = () => _weapons?.ReseedFlags();
        _onCollectionReset = (name, scope) => _weapons?.ReseedCollection(name, scope);
        _onCollectionChanged = delta => _weapons?.ApplyCollectionDelta(delta);
        _onCollectionDropped = (name, scope) => _weapons?.DropCollection(name, scope);
        _onCollectionQueryResult = result => _weapons?.SettleCollectionQuery(result);
        _onCollectionFetchResult = result => _weapons?.SettleCollectionFetch(result);

        // The server moved us: stay on the same level, or enter whichever level
        // it named.
        _onPlayerWarped = warp =>
        {
            // Level names are compared ignoring case. A warp to the same level only moves the
            // player and does not reload anything.
            if (string.Equals(warp.Level, _currentLevelName, StringComparison.OrdinalIgnoreCase))
            {
                // Same level: just move.
                Console.WriteLine($"[level] Server moved us to ({warp.X},{warp.Y}).");
                _players.SetLocalPosition(warp.X, warp.Y);
            }
            else
            {
                Console.WriteLine($"[level] Server warped us to '{warp.Level}' ({warp.X},{warp.Y}).");
                EnterLevel(warp.Level, new Vector2(warp.X, warp.Y));
            }
        };

        // A level already on screen changed on the server: reload it.
        _onLevelReloaded = levelName =>
        {
            if (string.Equals(levelName, _currentLevelName, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"[level] '{levelName}' changed on the server; hot-reloading.");
                // The reload goes through EnterLevel, so it takes a new token and drops any load
                // still in flight.
                EnterLevel(_currentLevelName);
            }
            else if (_gmap is not null && _gmap.Map.TryFind(levelName, out int c, out int r))
            {
                // A member segment changed: drop it from the cache and re-fetch its
                // cell if it is loaded or in the window.
                Console.WriteLine($"[gmap] Member '{levelName}' changed on the server; re-requesting its cell.");
                // The cache entry must go first, or RequestMemberCell would reinstall the stale
                // data from the cache.
                _gmap.DropCached(levelName);
                _npcs!.OnMemberLevelLeft(levelName);
                // A member outside the current window is only evicted from the cache. It is
                // fetched again when the window reaches it.
                if (_gmap.Loaded.ContainsKey((c, r)) || InWindow(_gmap, (c, r)))
                    RequestMemberCell((c, r), levelName);
            }
        };
        _onTilePainted = paint =>
        {
            var data = LevelDataFor(paint.LevelName);
            if (data is null) return;                    // neither the loaded level nor in the window
            // A paint beyond the level's current layers or size is ignored, so SetTile never sees
            // indices out of range. The values are compared only against the upper bounds.
            if (paint.Layer >= data.Layers.Count
                || paint.X >= data.Width || paint.Y >= data.Height) return;   // stale geometry
            data.SetTile(paint.Layer, paint.X, paint.Y, paint.TileId);
            Console.WriteLine($"[tile] {paint.LevelName} L{paint.Layer} ({paint.X},{paint.Y}) = {paint.TileId}");
        };

        _onNpcAdded = add => _npcs.HandleAdd(add, new WeaponRuntime.PlayerSnapshot(_players.Local));
        _onNpcProps = props => _npcs.HandleProps(props);

        // Class membership: server-side targets go to the weapon runtime, the
        // rest to the NPCs.
        _onClassJoined = join =>
        {
            // Server-side class membership belongs to weapons. Every other target kind is passed
            // to the NPC manager.
            if (join.TargetKind == ClassTargetKind.ServerSide)
                _weapons?.HandleWeaponClassMembership(
                    join.WeaponName, join.ClassName, true);
            else _npcs?.HandleClassJoin(join);
        };
        _onClassLeft = leave =>
        {
            if (leave.TargetKind == ClassTargetKind.ServerSide)
                _weapons?.HandleWeaponClassMembership(
                    leave.WeaponName, leave.ClassName, false);
            else _npcs?.HandleClassLeave(leave);
        };
        _onNpcTriggered = trigger => _npcs.HandleClientTrigger(trigger);
        _onNpcRemoved = remove => _npcs.HandleRemove(remove.NpcId);
        _onNpcMoved = move => _npcs.HandleMove(move);
        _onNpcMoveStopped = stop => _npcs.HandleMoveStop(stop);
        // A player joined: tell the NPC scripts.
        _onPlayerAddedNpc = add =>
        {
            if (_weapons is null) return;
            var player = _players.Find(add.PlayerId);
            if (player is not null)
                _weapons.TriggerGroupEvent(
                    "npc", "onPlayerEnters", new WeaponRuntime.PlayerSnapshot(player));
        };
        _onProjectileAdded = add => _projectiles.HandleAdd(add);
        _onProjectileStopped = stop => _projectiles.HandleStop(stop);

        Ctx.Network.Weapons.WeaponReady += _onWeaponReady;
        Ctx.Network.Weapons.WeaponRemoved += _onWeaponRemoved;
        Ctx.Network.ClassJoined += _onClassJoined;
        Ctx.Network.ClassLeft += _onClassLeft;
        Ctx.Network.NpcAdded += _onNpcAdded;
        Ctx.Network.NpcPropsChanged += _onNpcProps;
        Ctx.Network.NpcClientTriggered += _onNpcTriggered;
        Ctx.Network.NpcRemoved += _onNpcRemoved;
        Ctx.Network.NpcMoved += _onNpcMoved;
        Ctx.Network.NpcMoveStopped += _onNpcMoveStopped;
        Ctx.Network.ProjectileAdded += _onProjectileAdded;
        Ctx.Network.ProjectileStopped += _onProjectileStopped;
        Ctx.Network.PlayerAdded += _onPlayerAddedNpc;
        Ctx.Network.ClientTriggered += _onClientTriggered;
        Ctx.Network.FlagChanged += _onFlagChanged;
        Ctx.Network.FlagsReset += _onFlagsReset;
        Ctx.Network.CollectionReset += _onCollectionReset;
        Ctx.Network.CollectionChanged += _onCollectionChanged;
        Ctx.Network.CollectionDropped += _onCollectionDropped;
        Ctx.Network.CollectionQueryResult += _onCollectionQueryResult;
        Ctx.Network.CollectionFetchResult += _onCollectionFetchResult;
        Ctx.Network.TilePainted += _onTilePainted;
        Ctx.Network.PlayerWarped += _onPlayerWarped;
        Ctx.Network.LevelReloaded += _onLevelReloaded;

        // Start where the server said to start; fall back to the default level.
        var levelName = Ctx.Network.StartLevel.Length > 0
            ? Ctx.Network.StartLevel
            : DefaultStartLevel;
        EnterLevel(levelName, new Vector2(Ctx.Network.StartX, Ctx.Network.StartY));
    }

    private bool TrySetNickCommand(string text)
    {
        if (!text.StartsWith("setnick", StringComparison.OrdinalIgnoreCase))
            return false;
        // This accepts only "setnick" alone or followed by a space. "setnickname" is not taken as
        // the command.
        if (text.Length > "setnick".Length && text["setnick".Length] != ' ')
            return false;
        // The argument starts right after "setnick", including the space, and Sanitize gets it as
        // it is. The saved nick is read back from the player, so it is whatever SetLocalNick kept.
        var nick = PlayerNick.Sanitize(text["setnick".Length..]);
        _players.SetLocalNick(nick);
        // Show the name tag so the new nick is visible.
        _players.Local.ShowNameTag();
        Ctx.Settings.Nickname = _players.Local.Nick;
        Ctx.Settings.Save();
        return true;
    }

    /// <summary>sethead and setbody: applied through SetLocalHead/SetLocalBody.
    /// An argument without a '.' is ignored.</summary>
    private bool TrySetAppearanceCommand(string text)
    {
        bool head = TryStripCommand(text, "sethead", out var arg);
        if (!head && !TryStripCommand(text, "setbody", out arg))
            return false;
        arg = arg.Trim();
        // An empty argument is still passed on to SetLocalHead or SetLocalBody. The command is
        // consumed either way, so the text never becomes chat.
        if (arg.Length > 0 && !arg.Contains('.')) return true;
        if (head) _players.SetLocalHead(arg);
        else _players.SetLocalBody(arg);
        return true;
    }

    /// <summary>setcolor SLOT COLOR: applied through SetLocalColor. A bad slot
    /// index or color token is swallowed like every set* command.</summary>
    private bool TrySetColorCommand(string text)
    {
        if (!TryStripCommand(text, "setcolor", out var arg))
            return false;
        // At most two parts are split off, so the color token can itself contain spaces.
        var parts = arg.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2
            && PlayerColors.TryParseSlot(parts[0], out int slot)
            && PlayerColors.TryParseColor(parts[1], out var color))
            _players.SetLocalColor(slot, color);
        return true;
    }

    private static bool TryStripCommand(string text, string command, out string argument)
    {
        argument = "";
        if (!text.StartsWith(command, StringComparison.OrdinalIgnoreCase)) return false;
        if (text.Length > command.Length && text[command.Length] != ' ') return false;
        // One separating space is skipped. "sethead x.png" gives "x.png", and "sethead" with
        // nothing after it gives "".
        if (text.Length > command.Length) argument = text[(command.Length + 1)..];
        return true;
    }

    public override void Exit()
    {
        Ctx.Network.Weapons.WeaponReady -= _onWeaponReady!;
        Ctx.Network.Weapons.WeaponRemoved -= _onWeaponRemoved!;
        Ctx.Network.ClassJoined -= _onClassJoined!;
        Ctx.Network.ClassLeft -= _onClassLeft!;
        Ctx.Network.NpcAdded -= _onNpcAdded!;
        Ctx.Network.NpcPropsChanged -= _onNpcProps!;
        Ctx.Network.NpcClientTriggered -= _onNpcTriggered!;
        Ctx.Network.NpcRemoved -= _onNpcRemoved!;
        Ctx.Network.NpcMoved -= _onNpcMoved!;
        Ctx.Network.NpcMoveStopped -= _onNpcMoveStopped!;
        Ctx.Network.ProjectileAdded -= _onProjectileAdded!;
        Ctx.Network.ProjectileStopped -= _onProjectileStopped!;
        Ctx.Network.PlayerAdded -= _onPlayerAddedNpc!;
        Ctx.Network.ClientTriggered -= _onClientTriggered!;
        Ctx.Network.FlagChanged -= _onFlagChanged!;
        Ctx.Network.FlagsReset -= _onFlagsReset!;
        Ctx.Network.CollectionReset -= _onCollectionReset!;
        Ctx.Network.CollectionChanged -= _onCollectionChanged!;
        Ctx.Network.CollectionDropped -= _onCollectionDropped!;
        Ctx.Network.CollectionQueryResult -= _onCollectionQueryResult!;
        Ctx.Network.CollectionFetchResult -= _onCollectionFetchResult!;
        Ctx.Network.TilePainted -= _onTilePainted!;
        Ctx.Network.PlayerWarped -= _onPlayerWarped!;
        Ctx.Network.LevelReloaded -= _onLevelReloaded!;
        Ctx.Session.PmNotified -= _onPmNotified!;
        Ctx.Session.GamePlayer = null;
        _chatBar.Close();
        // Leave the current level's NPCs and projectiles before the runtime goes.
        _npcs!.OnLevelLeft();
        _projectiles!.Clear();
        _weapons?.Dispose();
        _weapons = null;
        _images!.Clear();
        _particles!.Clear();
        _lighting!.Dispose();
        Ctx.Gui.DestroyAll();
        // Players are disposed last, after the runtime that held the local-player adapter.
        _players.Dispose();
        _level = null;
        // Level and gmap loads still in flight find their token or window gone and drop out.
        _enterSeq++;
        _gmap = null;
    }

    public override void Update(GameTime gameTime)
    {
        // Focus is sampled before HandleChatKeys. A Tab that opens the chat bar in this frame
        // still suppresses onKeyPressed, so the key does not also reach the scripts.
        bool chatOpenStart = Ctx.Gui.TextInputFocused;
        HandleChatKeys();

        // Script keyboard input and movement are off while a text field has focus.
        bool chatOpenEnd = Ctx.Gui.TextInputFocused;

        if (_weapons is not null)
        {
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

            DispatchChatEvents();
            Ctx.Gui.PollPointerEvents();               // synthesise GUI-object events
            Ctx.Gui.PollKeyboardEvents(Ctx.Game.IsActive);
            _weapons.DispatchGuiEvents();
            // An empty KeyboardState is passed when the game is not active or a text field has
            // focus, so the scripts see no keys held.
            _weapons.SetInput(Ctx.Game.IsActive && !chatOpenEnd ? Keyboard.GetState() : default);
            _weapons.SetMouseInput(Ctx.Game.IsActive ? Mouse.GetState() : default);
            _weapons.Tick(dt);
            // onKeyPressed before onUpdate.
            DispatchKeyPressed(
                Ctx.Game.IsActive && !chatOpenEnd && !chatOpenStart);
            _weapons.TriggerEvent("onUpdate", (double)dt);
            _weapons.TriggerGroupEvent("npc", "onUpdate", (double)dt);
        }
        else
        {
            // With no script runtime, GUI events and queued chats are discarded instead of piling
            // up until one exists.
            Ctx.Gui.DrainEvents();
            _pendingChats.Clear();
        }

        _players!.Update(gameTime, Ctx.Game.IsActive && !chatOpenEnd);
        UpdateGmapWindow();
        _npcs!.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
        _projectiles!.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
        _particles!.Update((float)gameTime.ElapsedGameTime.TotalSeconds, ViewRectPx());
        CheckLinkTouch();

        var screen = Ctx.Game.GraphicsDevice.Viewport;
        // The camera follows a point one tile in from the player's stored position, not the stored
        // position itself.
        _camera.Update(_players.Local.Position + new Vector2(1f), screen.Width, screen.Height);
        // The camera just decided this frame's offset; bubbles positioned before
        // it would trail a frame behind the world.
        _players.PositionOverlays(_camera.OffsetPx);
        _npcs.PositionChatBubbles(_camera.OffsetPx);

        // Rebuilt before the overlays draw, or a light born this frame would sit
        // dark for one.
        _lightScratch.Clear();
        _npcs.CollectLights(_lightScratch);
        // IsTileSolid is handed to the lighting system, which receives the lights collected just
        // above.
        _lighting!.Update(Ctx.Game.GraphicsDevice, ViewRectPx(), IsTileSolid,
                          _lightScratch);
    }

    public override Matrix WorldTransform => _camera.Transform;

    /// <summary>Sends a link-touch packet when the local player steps onto one of
    /// the level's links, once per entry.</summary>
    private void CheckLinkTouch()
    {
        // The probe point is offset from the position by 1 tile across and 1.5 tiles down, and
        // links are tested there. Over a gmap, the test uses the point's coordinates local to its
        // member level.
        float x = _players!.Local.Position.X + 1f;
        float y = _players.Local.Position.Y + 1.5f;
        float localX = x, localY = y;
        LevelData? data;
        if (_gmap is not null)
            data = _gmap.TryResolve(x, y, out int col, out int row, out localX, out localY)
                   && _gmap.Loaded.TryGetValue((col, row), out var level)
                ? level.Data : null;
        else data = _level?.Data;
        if (data is null || data.Links.Count == 0)
        {
            // With no level data, or no links, the latch is cleared, so the next link found counts
            // as a fresh entry.
            _inLink = false;
            return;
        }
        bool inLink = false;
        foreach (var link in data.Links)
        {
            if (link.Contains(localX, localY))
            {
                inLink = true;
                break;
            }
        }
        // A touch is sent only on the step from outside to inside. Standing on a link does not
        // resend it every frame.
        if (inLink && !_inLink)
            Ctx.Network.Send(new LinkTouchPacket { X = x, Y = y });
        _inLink = inLink;
    }

    /// <summary>
    /// Runs onPlayerChats for each queued chat line, on the weapon scripts first
    /// and then on the NPC scripts.
    /// </summary>
    private void DispatchChatEvents()
    {
        // The queue is copied and cleared before dispatch. Chats added by scripts while it runs
        // are handled next frame.
        if (_pendingChats.Count == 0 || _weapons is null) return;
        var pending = _pendingChats.ToArray();
        _pendingChats.Clear();
        foreach (var (player, text) in pending)
        {
            var snapshot = new WeaponRuntime.PlayerSnapshot(player);
            // Weapon scripts see each chat line before NPC scripts do.
            _weapons.TriggerEvent("onPlayerChats", snapshot, text);
            _weapons.TriggerGroupEvent("npc", "onPlayerChats", snapshot, text);
        }
    }

    /// <summary>Diffs the keyboard state against the last frame's sample (kept
    /// separate from the chat-bar latch) and fires onKeyPressed per new
    /// press.</summary>
    private void DispatchKeyPressed(bool enabled)
    {
        // The sample is refreshed even while dispatch is disabled. Otherwise, keys held while chat
        // was open would fire as new presses once it closes.
        var state = Ctx.Game.IsActive ? Keyboard.GetState() : default;
        var previous = _previousScriptKeys;
        _previousScriptKeys = state;
        if (!enabled)
            return;
        foreach (var key in state.GetPressedKeys())
        {
            if (!previous.IsKeyDown(key))
            {
                string name = ScriptKeyName(key);
                _weapons!.TriggerEvent("onKeyPressed", name);
                _weapons.TriggerGroupEvent("npc", "onKeyPressed", name);
            }
        }
    }

    /// <summary>Translates a MonoGame key to the script key name: D0-D9 become
    /// "0"-"9", every other key uses its enum name.</summary>
    private static string ScriptKeyName(Keys k) =>
        k is >= Keys.D0 and <= Keys.D9 ? ((char)('0' + (k - Keys.D0))).ToString() : k.ToString();

    private KeyboardState _previousKeys;
    private KeyboardState _previousScriptKeys;
    /// <summary>Application-owned chat bar (see <see cref="ChatBar"/>); wired in
    /// <see cref="Enter"/>, closed in <see cref="Exit"/>.</summary>
    private ChatBar _chatBar = null!;

    /// <summary>Tab toggles the chat bar, opening or discarding (see
    /// <see cref="ChatBar"/>); Enter submits while the bar is open.</summary>
    private void HandleChatKeys()
    {
        var state = Keyboard.GetState();
        bool tab = state.IsKeyDown(Keys.Tab) && _previousKeys.IsKeyUp(Keys.Tab);
        bool enter = state.IsKeyDown(Keys.Enter) && _previousKeys.IsKeyUp(Keys.Enter);
        _previousKeys = state;

        if (!Ctx.Game.IsActive) return;

        if (_chatBar.IsOpen)
        {
            if (enter) _chatBar.Submit();
            else if (tab) _chatBar.Close();
        }
        // Open only when no script text field has focus.
        else if (tab && !Ctx.Gui.TextInputFocused) _chatBar.Open();
    }

    public override void Draw(SpriteBatch spriteBatch)
    {
        Rectangle view = ViewRectPx();
        if (_gmap is not null)
        {
            // Segment sizes are in tiles, at 16 pixels per tile. A 64×64 segment covers 1024×1024
            // pixels.
            int segWpx = _gmap.SegW * 16;
            int segHpx = _gmap.SegH * 16;
            // Segments are drawn from the Loaded map. Cells still pending or dropped leave gaps in
            // the picture.
            foreach (var ((col, row), level) in _gmap.Loaded)
            {
                var bounds = new Rectangle(col * segWpx, row * segHpx,
                                           segWpx, segHpx);
                // Only segments in view cost any draw calls.
                if (bounds.Intersects(view))
                    level.Draw(spriteBatch, _gmap.OriginPx(col, row));
            }
        }
        else _level?.Draw(spriteBatch);
        _players!.DrawNameTags(spriteBatch);
        _images!.DrawUnderPlayer(spriteBatch, view);
        // NPCs are drawn before players, so players appear on top of them.
        _npcs!.Draw(spriteBatch);
        _players.Draw(spriteBatch);
        _projectiles!.Draw(spriteBatch);
        _images.DrawOverPlayer(spriteBatch, view);
        // Particles are drawn with the world transform.
        _particles!.Draw(spriteBatch, WorldTransform, view);
        // Blended over every world sprite, under the screen layers.
        _lighting!.Draw(spriteBatch, WorldTransform);
    }

    /// <summary>Draws the HUD layer (drawScreen commands) untransformed.</summary>
    public override void DrawScreen(SpriteBatch spriteBatch) =>
        _images!.DrawScreen(spriteBatch, Ctx.Game.GraphicsDevice.Viewport.Bounds);

    /// <summary>The current view in world pixels, as <see cref="Camera.OffsetPx"/>
    /// places it.</summary>
    private Rectangle ViewRectPx()
    {
        var screen = Ctx.Game.GraphicsDevice.Viewport;
        return new Rectangle((int)_camera.OffsetPx.X, (int)_camera.OffsetPx.Y,
                             screen.Width, screen.Height);
    }

    private void RequestLevelUpdate() =>
        Ctx.Network.Send(new UpdateLevelPacket());

    /// <summary>The setFlag path: the local store sees the value now, and the
    /// server is sent it so the change reaches everyone else.</summary>
    private void SendClientFlag(string name, string json)
    {
        // The local flag store is updated first, so a script reading the flag right away sees the
        // new value.
        Ctx.Network.Flags.Apply("client", name, json);
        // A null value is sent to the server as an empty string.
        Ctx.Network.Send(new SetPlayerFlagPacket(){Name = name, ValueJson = json ?? ""});
    }

    /// <summary>
    /// Reads a tile for the scripts' <c>getTile()</c>. <c>-1</c> when no level is
    /// loaded or the coordinates fall outside it. Over a gmap the lookup goes
    /// through the gmap context.
    /// </summary>
    private double GetTile(int layer, int x, int y)
    {
        if (_gmap is not null)
            return _gmap.GetTile(layer, x, y);
        if (_level is null) return -1;
        var data = _level.Data;
        // Coordinates are checked here before reading, because over a single level they come
        // straight from scripts.
        if (layer < 0 || layer >= data.Layers.Count
            || x < 0 || x >= data.Width || y < 0 || y >= data.Height)
            return -1;
        return data.GetTile(layer, x, y);
    }

    /// <summary>
    /// The scripts' wall test: blocked by scenery, or by an NPC.
    /// </summary>
    private bool ScriptOnWall(double x, double y, double w, double h)
    {
        return OnWall(x, y, w, h) || _npcs?.RectBlockedByNpc(x, y, w, h) == true;
    }

    private bool OnWall(double x, double y, double w, double h) =>
        _gmap is not null ? _gmap.RectBlocked((float)x, (float)y, (float)w, (float)h)
        : _level is null || _level.Data.RectBlocked((float)x, (float)y, (float)w, (float)h);

    /// <summary>
    /// The tile type at a position. <c>-1</c> when no level is loaded.
    /// </summary>
    private double TileType(double x, double y) =>
        _gmap is not null ? _gmap.TileType((float)x, (float)y)
        : _level is null ? -1 : _level.Data.TileType((float)x, (float)y);

    private bool IsTileSolid(int x, int y)
    {
        double type = TileType(x, y);
        // Off-board counts: light must not bleed past the level's edge.
        return type < 0 || type == LevelData.Solid;      // the only light blocker
    }

    /// <summary>A gmap-global position to the member level and local position it
    /// lands in, as JSON; null outside a gmap, for another gmap's name, or off
    /// the map.</summary>
    private string? GmapToLevel(string gmapName, double gx, double gy)
    {
        var gmap = _gmap;
        // An empty gmap name matches whichever gmap is loaded. Any other name must match it,
        // ignoring case.
        if (gmap is null || (gmapName.Length > 0
                             && !string.Equals(gmapName, gmap.Name,
                                               StringComparison.OrdinalIgnoreCase)))
            return null;
        if (!gmap.Map.TryToLocal((float)gx, (float)gy, gmap.SegW, gmap.SegH,
            out string name, out int col, out int row, out float tx, out float ty))
            return null;
        return JsonSerializer.Serialize(new { level = name, x = tx, y = ty });
    }

    /// <summary>
    /// A member level's local position to its gmap-global position, as JSON;
    /// null outside a gmap or for a level the map doesn't list.
    /// </summary>
    private string? LevelToGmap(string levelName, double x, double y)
    {
        var gmap = _gmap;
        if (gmap is null
            || !gmap.Map.TryToGlobal(levelName, (float)x, (float)y,
                                     gmap.SegW, gmap.SegH, out float gx, out float gy))
            return null;
        return JsonSerializer.Serialize(new { gmap = gmap.Name, x = gx, y = gy });
    }

    /// <summary>The decoded level a paint lands in: the loaded level, a loaded
    /// window member, or null for any other.</summary>
    private LevelData? LevelDataFor(string levelName)
    {
        if (_gmap is not null)
        {
            return _gmap.Map.TryFind(levelName, out int c, out int r)
                && _gmap.Loaded.TryGetValue((c, r), out var level)
                ? level.Data : null;
        }
        return _level is not null && string.Equals(levelName, _currentLevelName,
                                                   StringComparison.OrdinalIgnoreCase)
            ? _level.Data : null;
    }

    /// <summary>Where <paramref name="levelName"/> sits in the drawn world, in
    /// tiles: the offset its layers and positions translate by. Null for a level
    /// that is neither the current one nor a member of the loaded gmap.</summary>
    private Vector2? LevelOriginFor(string levelName)
    {
        if (_gmap is not null)
        {
            return _gmap.Map.TryFind(levelName, out int c, out int r)
                ? _gmap.OriginTiles(c, r) : null;
        }
        return string.Equals(levelName, _currentLevelName,
                             StringComparison.OrdinalIgnoreCase) ? Vector2.Zero : null;
    }

    private void EnterLevel(string levelName, Vector2? spawn = null)
    {
        // A .gmap name loads the map and its member levels instead.
        if (levelName.EndsWith(".gmap", StringComparison.OrdinalIgnoreCase))
        {
            EnterGmap(levelName, spawn);
            return;
        }
        // Each entry takes a new token. The callbacks below compare against it, so only the latest
        // warp's load reaches the world.
        int seq = ++_enterSeq;
        Ctx.Network.Levels.Request(levelName, (data, tilesetName) =>
        {
            // A later warp already started loading another level: its loader
            // owns the world now, so this one is dropped.
            if (seq != _enterSeq) return;
            if (data is null || tilesetName is null)
            {
                Console.WriteLine($"[level] Could not load '{levelName}'.");
                return;
            }

            var level = new Level(data);
            Ctx.Network.Assets.Request(tilesetName, AssetCategory.LevelImage, path =>
            {
                // The check runs again after the tileset round trip, because a newer warp may have
                // started while the tileset was in flight.
                if (seq != _enterSeq) return;
                if (path is null || !level.LoadTileset(path))
                    Console.WriteLine($"[level] Tileset '{tilesetName}' unavailable for '{levelName}'.");

                // Leave the previous level's NPCs and projectiles behind.
                _npcs!.OnLevelLeft();
                _projectiles!.Clear();
                _level = level;
                _gmap = null;
                _currentLevelName = levelName;
                _players.SetLevel(level.Data);
                _players.OnLevelEntered();
                if (spawn is { } at) _players.SetLocalPosition(at.X, at.Y);
                // A level that reports a PartOf name announces itself by that name rather than its
                // own file name. Otherwise the requested name is sent.
                string reported = _level.Data.NameIs(levelName)
                    && _level.Data.PartOf.Length > 0
                    ? _level.Data.PartOf : levelName;
                Ctx.Network.Send(new PlayerEnterLevelPacket
                {
                    LevelName = reported,
                    HasSpawn = true,
                    X = _players.Local.Position.X,
                    Y = _players.Local.Position.Y,
                });
            });
        });
    }

    /// <summary>Loads a gmap as a <see cref="GmapContext"/>, centered on the
    /// player's cell. The tileset and every window cell are requested at once;
    /// the entry finishes when all of them have answered.</summary>
    private void EnterGmap(string gmapName, Vector2? spawn)
    {
        int seq = ++_enterSeq;
        Ctx.Network.Levels.RequestGmap(gmapName, info =>
        {
            if (seq != _enterSeq) return;
            if (info is null)
            {
                Console.WriteLine($"[gmap] Could not load '{gmapName}'.");
                return;
            }
            var ctx = new GmapContext(gmapName, info.Map, info.SegWidth, info.SegHeight,
                                      info.TilesetName, info.WindowRadius);
            // The +1 offset matches the probe used by UpdateGmapWindow, so the entry center and
            // the first window check pick the same cell.
            float lx = (spawn?.X ?? _players.Local.Position.X) + 1f;
            float ly = (spawn?.Y ?? _players.Local.Position.Y) + 1f;
            (int Col, int Row) center = ctx.CellAt(lx, ly);
            // The spawn may lie outside the map, so the center is clamped to a real cell before
            // the window is built around it.
            center = (Math.Clamp(center.Col, 0, ctx.Map.Width - 1),
                      Math.Clamp(center.Row, 0, ctx.Map.Height - 1));

            var cells = new List<(int Col, int Row)>(ctx.WindowCells(center));
            // One pending answer per window cell plus one for the tileset; the entry finishes only
            // when the count reaches zero. With a window radius of 1 in the middle of the map that
            // is 9 cells, so 10. A cell near the map edge may have fewer window cells.
            int outstanding = 1 + cells.Count;          // tileset + every cell
            Action arrived = () =>
            {
                // Every answer decrements the count, even a stale one, so the count stays right.
                // Only the last answer for the newest entry installs the gmap.
                if (--outstanding == 0 && seq == _enterSeq)
                    FinishGmapEntry(ctx, center, spawn);
            };
            Ctx.Network.Assets.Request(info.TilesetName, AssetCategory.LevelImage,
                path => { if (path is null)
                              Console.WriteLine($"[gmap] Tileset '{info.TilesetName}' unavailable for '{gmapName}'.");
                          ctx.TilesetPath = path; arrived(); });
            foreach (var cell in cells)
            {
                string memberName = ctx.Map.NameAt(cell.Col, cell.Row);
                Ctx.Network.Levels.Request(memberName, (data, _) =>
                {
                    if (data is null)
                        Console.WriteLine($"[gmap] Could not load member '{memberName}'.");
                    else if (data.Width != ctx.SegW || data.Height != ctx.SegH)
                        Console.WriteLine($"[gmap] Member '{memberName}' is {data.Width}x{data.Height}, "
                            + $"expected {ctx.SegW}x{ctx.SegH}; dropped.");
                    else ctx.CacheData(memberName, data);
                    arrived();
                });
            }
        });
    }

    /// <summary>Installs a loaded gmap: the cached window members, the entry
    /// announce, the initial player placement and the remaining cell
    /// requests.</summary>
    private void FinishGmapEntry(GmapContext ctx, (int Col, int Row) center,
                                  Vector2? spawn)
    {
        Console.WriteLine($"[gmap] Entered '{ctx.Name}': {ctx.Map.Width}x{ctx.Map.Height} "
            + $"members of {ctx.SegW}x{ctx.SegH}, window radius {ctx.WindowRadius}, "
            + $"tileset '{ctx.TilesetName}'.");
        // The previous world is left only now that the whole window has answered. Until then, the
        // old level stays drawn and playable.
        _npcs!.OnLevelLeft();
        _projectiles!.Clear();
        // Clearing the single level sends every tile and wall lookup through the gmap branch.
        _level = null;      // getTile/onWall/tiletype go through the gmap now
        _gmap = ctx;
        ctx.Center = center;
        // Members whose requests succeeded are installed from the cache. Failed or mismatched
        // cells are requested again below.
        foreach ((int Col, int Row) cell in ctx.WindowCells(center))
            if (ctx.TryGetCached(ctx.Map.NameAt(cell.Col, cell.Row), out var data))
                InstallMember(ctx, cell, ctx.Map.NameAt(cell.Col, cell.Row), data);
        _currentLevelName = ctx.Name;
        _players.SetGmap(ctx);
        _players.OnLevelEntered();
        if (spawn is { } at) _players.SetLocalPosition(at.X, at.Y);
        Ctx.Network.Send(new PlayerEnterLevelPacket
        {
            LevelName = ctx.Name,
            HasSpawn = true,
            X = _players.Local.Position.X,
            Y = _players.Local.Position.Y,
        });
        // Fetch every window cell that didn't make it into the cache.
        foreach ((int Col, int Row) cell in ctx.WindowCells(center))
            if (!ctx.Loaded.ContainsKey(cell))
                RequestMemberCell(cell, ctx.Map.NameAt(cell.Col, cell.Row));
        UpdateGmapWindow();
        // This marks the player as already inside a link. Arriving on a link tile then sends no
        // touch until the player steps off and back on.
        _inLink = true;     // no link touch for the spot the player arrives on
    }

    private static int Chebyshev((int Col, int Row) a, (int Col, int Row) b) =>
        Math.Max(Math.Abs(a.Col - b.Col), Math.Abs(a.Row - b.Row));

    /// <summary>Whether a cell sits inside the window around the gmap's
    /// center.</summary>
    private static bool InWindow(GmapContext gmap, (int Col, int Row) cell) =>
        Chebyshev(cell, gmap.Center) <= gmap.WindowRadius;

    /// <summary>Scrolls the window when the local player's segment leaves the
    /// loaded center: drops the cells now outside the window and fetches the
    /// ones that entered it.</summary>
    private void UpdateGmapWindow()
    {
        var gmap = _gmap;
        if (gmap is null) return;
        var tile = _players!.Local.Position;
        (int Col, int Row) cell = gmap.CellAt(tile.X + 1f, tile.Y + 1f);
        cell = (Math.Clamp(cell.Col, 0, gmap.Map.Width - 1),
                Math.Clamp(cell.Row, 0, gmap.Map.Height - 1));
        // Work is done only when the player's cell changes. The cell is clamped to the map first,
        // so walking past the map's edge keeps the edge cell as the center.
        if (cell == gmap.Center) return;            // still inside the loaded center
        gmap.Center = cell;

        // Keys are gathered first and removed afterwards, because removing entries from Loaded
        // while enumerating it would throw.
        var drop = new List<(int Col, int Row)>();
        foreach (var key in gmap.Loaded.Keys)
            if (!InWindow(gmap, key)) drop.Add(key);
        foreach (var key in drop)
        {
            gmap.Loaded.Remove(key);
            // Each dropped member's NPCs are told that their level was left, keeping them in step
            // with what is drawn.
            _npcs!.OnMemberLevelLeft(gmap.Map.NameAt(key.Col, key.Row));
        }
        foreach ((int Col, int Row) entered in gmap.WindowCells(cell))
            if (!gmap.Loaded.ContainsKey(entered))
                RequestMemberCell(entered, gmap.Map.NameAt(entered.Col, entered.Row));
    }

    /// <summary>Fetches one member cell, de-duplicated against in-flight
    /// requests; arrivals the window has scrolled past are cached but not
    /// installed.</summary>
    private void RequestMemberCell((int Col, int Row) cell, string memberName)
    {
        var ctx = _gmap;
        // A cell already in flight is not requested twice. Scrolling back and forth would
        // otherwise stack duplicate requests.
        if (ctx is null || ctx.Pending.Contains(cell)) return;
        if (ctx.TryGetCached(memberName, out var cached))
        {
            InstallMember(ctx, cell, memberName, cached);
            return;
        }
        ctx.Pending.Add(cell);
        Ctx.Network.Levels.Request(memberName, (data, _) =>
        {
            // A response that arrives after the gmap was replaced belongs to a discarded window.
            // It is ignored, and its Pending entry goes away with the old context.
            if (_gmap != ctx) return;                // the window was discarded meanwhile
            ctx.Pending.Remove(cell);
            if (data is null)
                Console.WriteLine($"[gmap] Could not load member '{memberName}'.");
            else if (data.Width != ctx.SegW || data.Height != ctx.SegH)
                Console.WriteLine($"[gmap] Member '{memberName}' is {data.Width}x{data.Height}, "
                    + $"expected {ctx.SegW}x{ctx.SegH}; dropped.");
            else
            {
                ctx.CacheData(memberName, data);
                // The window may have scrolled away while the request was out. The data is still
                // cached so a later scroll back can install it without a fetch.
                if (InWindow(ctx, cell))
                    InstallMember(ctx, cell, memberName, data);
            }
        });
    }

    /// <summary>Makes a decoded member level drawable at its cell with the
    /// window's tileset. A member whose tileset isn't known yet is installed now
    /// and draws once its tileset request lands.</summary>
    private void InstallMember(GmapContext ctx, (int Col, int Row) cell,
                               string memberName, LevelData data)
    {
        var level = new Level(data);
        if (ctx.TilesetPath is { } tilesetPath)
        {
            if (!level.LoadTileset(tilesetPath))
                Console.WriteLine($"[gmap] Tileset '{ctx.TilesetName}' unusable for member '{memberName}'.");
        }
        else Ctx.Network.Assets.Request(ctx.TilesetName, AssetCategory.LevelImage, path =>
        {
            if (path is null || !level.LoadTileset(path))
            {
                Console.WriteLine($"[gmap] Tileset '{ctx.TilesetName}' unavailable for member '{memberName}'.");
                return;
            }
            // The first path that arrives is kept on the context, so members installed later load
            // it directly without another request.
            ctx.TilesetPath = path;
        });
        // The level is stored even when its tileset is not ready yet. The later tileset callback
        // loads into this same Level instance.
        ctx.Loaded[cell] = level;
    }
}

using System.Text.Json;
using GClient.Animations;
using GClient.Audio;
using GClient.Levels;
using GClient.Networking;
using GClient.Scripting;
using GShared.Levels;
using GShared.Networking.Packets;
using GShared.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GClient.Players;

/// <summary>
/// Owns the local player plus the remote ones. Remotes live in a dictionary
/// keyed by server id; server updates refresh their positions. The local
/// player is driven by input and echoes its position to the server.
/// Lifecycle: <see cref="BeginSession"/> when login succeeds,
/// <see cref="OnLevelEntered"/> after the bulk player load.
/// </summary>
public sealed partial class PlayerManager : IDisposable
{
    /// <summary>
    /// 0.05 s caps move packets at 20 per second.
    /// </summary>
    private const float SendInterval = 0.05f;
    private const string IdleAni = "idle";
    private const string WalkAni = "walk";

    private readonly NetworkClient _network;
    private readonly GanManager _gans;
    private readonly SoundManager _sounds;
    private Texture2D? _pixel;
    private bool _loggedIn;
    private float _sendTimer;
    private Vector2 _lastSentPosition;
    private Direction _lastSentDirection;
    private LevelData? _levelData;
    private GmapContext? _gmap;

    private readonly Action<PlayerAddPacket> _onPlayerAdded;
    private readonly Action<uint> _onPlayerRemoved;
    private readonly Action<PlayerMovedPacket> _onPlayerMoved;
    private readonly Action<uint, string> _onPlayerChatChanged;
    private readonly Action<PlayerPropsChangedPacket> _onPlayerProps;

    private readonly Dictionary<uint, Player> _remotes = new();
    private string _lastSentAni = "";
    private readonly Dictionary<string, string> _aniReplacements = new(StringComparer.Ordinal);
    private readonly List<(string, string)> _pendingAniSwaps = new();
    private int _levelWidth = 64;
    private int _levelHeight = 64;

    /// <summary>
    /// Shared starting point, reused by BeginSession to reset the local player.
    /// </summary>
    private static readonly Vector2 Spawn = new(30f, 30f);

    public Player Local { get; } = new(isLocal: true, Spawn);

    /// <summary>
    /// Whether the client moves the local player itself on arrow keys. Off
    /// while a client script owns movement — the script then drives it via the
    /// Player object.
    /// </summary>
    public bool DefaultMovementEnabled { get; set; } = true;

    public PlayerManager(NetworkClient network, GanManager gans, SoundManager sounds)
    {
        _network = network;
        _gans = gans;
        _sounds = sounds;

        Local.Animation.AniChanged += (prev, next) => PlayerAniChanged?.Invoke(Local, prev, next);

        _onPlayerAdded = add =>
        {
            // The server also announces our own player; skipping it keeps the local player out of
            // the remote set.
            if (add.PlayerId == network.PlayerId)
                return; // own echo
            Player p = new(isLocal: false, new Vector2(add.X, add.Y))
            {
                PlayerId = add.PlayerId,
                Name = add.Name,
                Nick = add.Nick,
                Direction = add.Direction,
                Head = add.Head,
                Body = add.Body,
                Colors = add.Colors,
            };
            p.Animation.AniChanged += (prev, next) => PlayerAniChanged?.Invoke(p, prev, next);
            // An empty wire animation falls back to idle. Remote names are not passed through
            // ResolveAni here.
            p.Animation.SetAni(add.Ani.Length > 0 ? add.Ani : IdleAni);
            if (add.Chat.Length > 0)
                p.SetChat(add.Chat);
            // A repeated add for a known id replaces the entry. The old object's overlays are
            // detached and PlayerLeft is raised for it first, so hooks drop the stale instance.
            if (_remotes.Remove(add.PlayerId, out Player? stale))
            {
                stale.DetachOverlays();
                PlayerLeft?.Invoke(stale);
            }
            _remotes[add.PlayerId] = p;
        };
        _onPlayerRemoved = id =>
        {
            if (_remotes.Remove(id, out Player? p))
            {
                p.DetachOverlays();
                PlayerLeft?.Invoke(p);
            }
        };
        _onPlayerMoved = moved =>
        {
            if (_remotes.TryGetValue(moved.PlayerId, out Player? p))
            {
                p.Position = new Vector2(moved.X, moved.Y);
                p.Direction = moved.Direction;
            }
        };
        _onPlayerChatChanged = (id, text) =>
        {
            // An echo of our own chat updates the local bubble without sending it back.
            if (id == network.PlayerId)
                SetLocalChat(text, sendToServer: false);
            else if (_remotes.TryGetValue(id, out Player? p))
            {
                // Compared before SetChat so PlayerChatted fires only when the text actually
                // changes.
                bool changed = p.Chat != text;
                p.SetChat(text);
                if (changed)
                    PlayerChatted?.Invoke(p, text);
            }
        };

        _onPlayerProps = props =>
        {
            if (props.PlayerId == network.PlayerId)
            {
                // Own echo (or command result) — apply locally.
                if (props.Mask.HasFlag(PlayerPropMask.Ani))
                {
                    // Marking the echoed name as sent keeps SyncAniToServer from returning the
                    // same value, unless a rename resolves it to a different name.
                    _lastSentAni = props.Ani;  // suppress the local echo
                    Local.Animation.SetAni(ResolveAni(props.Ani));
                }
                if (props.Mask.HasFlag(PlayerPropMask.Head)) Local.Head = props.Head;
                if (props.Mask.HasFlag(PlayerPropMask.Body)) Local.Body = props.Body;
                if (props.Mask.HasFlag(PlayerPropMask.Nick)) Local.Nick = props.Nick;
                if (props.Mask.HasFlag(PlayerPropMask.Colors)) Local.Colors = props.Colors;

                return;
            }

            if (!_remotes.TryGetValue(props.PlayerId, out Player? r)) return; // unknown id: ignored
            // Only applied when different, so a repeated name does not restart the running
            // animation.
            if (props.Mask.HasFlag(PlayerPropMask.Ani) && r.Ani != props.Ani) r.Animation.SetAni(props.Ani);
            if (props.Mask.HasFlag(PlayerPropMask.Head)) r.Head = props.Head;
            if (props.Mask.HasFlag(PlayerPropMask.Body)) r.Body = props.Body;
            if (props.Mask.HasFlag(PlayerPropMask.Nick)) r.Nick = props.Nick;
            if (props.Mask.HasFlag(PlayerPropMask.Colors)) r.Colors = props.Colors;
        };

        network.PlayerAdded += _onPlayerAdded;
        network.PlayerRemoved += _onPlayerRemoved;
        network.PlayerMoved += _onPlayerMoved;
        network.PlayerChatChanged += _onPlayerChatChanged;
        network.PlayerPropsChanged += _onPlayerProps;
    }

    /// <summary>Called on successful login: adopt the decorated name.</summary>
    public void BeginSession(uint playerId)
    {
        Local.PlayerId = playerId;
        Local.Name = _network.Account;
        Local.Nick = _network.Account;
        Local.Position = Spawn;
        _loggedIn = true;
        // From the session start, the local animation player resolves names through the active
        // renames.
        Local.Animation.ResolveAni = ResolveAni;
        SetLocalAni(IdleAni);
    }

    public void Dispose()
    {
        _network.PlayerAdded -= _onPlayerAdded;
        _network.PlayerRemoved -= _onPlayerRemoved;
        _network.PlayerMoved -= _onPlayerMoved;
        _network.PlayerChatChanged -= _onPlayerChatChanged;

        _network.PlayerPropsChanged -= _onPlayerProps;
        Local.DetachOverlays();
        foreach (Player p in _remotes.Values)
            p.DetachOverlays();
        _pixel?.Dispose();
    }

    /// <summary>Bounds and collision for a single level.</summary>
    public void SetLevel(LevelData level)
    {
        // Clearing the gmap makes FootprintBlocked fall through to this level's data.
        _gmap = null;
        _levelWidth = level.Width;
        _levelHeight = level.Height;
        _levelData = level;
        // Keeps the 2x2 body inside the level: width 64 allows X from 0 to 62.
        Local.Position.X = MathHelper.Clamp(Local.Position.X, 0f, _levelWidth - Player.SizeTiles);
        Local.Position.Y = MathHelper.Clamp(Local.Position.Y, 0f, _levelHeight - Player.SizeTiles);
    }

    /// <summary>
    /// Bounds + collision for a GMap level.
    /// </summary>
    public void SetGmap(GmapContext gmap)
    {
        _gmap = gmap;
        // Only one collision source is active at a time; FootprintBlocked checks the gmap first.
        _levelData = null;
        _levelWidth = gmap.MaxX;
        _levelHeight = gmap.MaxY;
        Local.Position.X = MathHelper.Clamp(Local.Position.X, 0f, _levelWidth - Player.SizeTiles);
        Local.Position.Y = MathHelper.Clamp(Local.Position.Y, 0f, _levelHeight - Player.SizeTiles);
    }

    /// <summary>
    /// Called after a level swap: remotes are level-scoped on the server, so
    /// drop the old set and let the next PLAYER_ADD_MULTIPLE repopulate.
    /// </summary>
    public void OnLevelEntered()
    {
        foreach (Player p in _remotes.Values)
        {
            p.DetachOverlays();
            PlayerLeft?.Invoke(p);
        }
        // Cleared only after every remote has been detached and announced, so hooks still see each
        // player.
        _remotes.Clear();
    }

    /// <summary>Finds any player (local included) by server id.</summary>
    public Player? Find(uint playerId)
        => playerId == Local.PlayerId ? Local
            : _remotes.TryGetValue(playerId, out Player? p) ? p : null;

    /// <summary>Raised when any player (local included) says something; `sayToMe` hooks.</summary>
    public event Action<Player, string>? PlayerChatted;

    /// <summary>Raised when a remote player leaves; HoverText tooltips hook this.</summary>
    public event Action<Player>? PlayerLeft;

    /// <summary>Raised on every animation change: (player, previous ani, new ani).</summary>
    public event Action<Player, string?, string>? PlayerAniChanged;

    /// <summary>Play an animation on the local player and sync it to the server.</summary>
    public void SetLocalAni(string name)
    {
        // An empty name is ignored, so the current animation keeps playing.
        if (name.Length == 0) return;
        Local.Animation.SetAni(ResolveAni(name));
        SyncAniToServer();
    }

    /// <summary>
    /// Name → override: the GScript animation-rename extension (`ReplaceAni`).
    /// Consulted at the point of use — when an animation is played and for the
    /// moving(walk)↔not-moving(idle) auto-switch.
    /// </summary>
    public string ResolveAni(string name)
        => _aniReplacements.TryGetValue(name, out string? replacement) ? replacement : name;

    /// <summary>
    /// Renames <paramref name="from"/> to <paramref name="to"/>;
    /// <paramref name="to"/> equal to <paramref name="from"/> deletes the rename.
    /// A local player playing the previously active animation swaps on the next Update.
    /// </summary>
    public bool ReplaceAni(string from, string to)
    {
        if (from.Length == 0 || to.Length == 0 || !IsValidImageName(from) || !IsValidImageName(to))
            return false;

        // Captured before the map changes, so the queued swap knows which name the local player
        // may be playing now.
        string activeAni = ResolveAni(from);

        if (to == from) _aniReplacements.Remove(from);
        else _aniReplacements[from] = to;

        QueueAniSwap(activeAni, to);
        return true;
    }

    /// <summary>
    /// Drops the renames of the given animation names; <c>null</c> clears them
    /// all (the script-reset sweep). A local player playing a dropped rename
    /// swaps back on the next Update.
    /// </summary>
    public void ClearAnis(IEnumerable<string>? names)
    {
        // The keys are copied first because removing from the dictionary while enumerating its own
        // Keys would throw.
        foreach (string name in names ?? new List<string>(_aniReplacements.Keys))
        {
            // Queues a swap from the replacement back to the plain name.
            if (_aniReplacements.Remove(name, out string? active))
                QueueAniSwap(active, name);
        }
    }

    /// <summary>The renames active on this level as a `{from: to}` JSON map.</summary>
    public string ReplacedAnisJson()
        => JsonSerializer.Serialize(_aniReplacements);

    private void QueueAniSwap(string oldActive, string newActive)
    {
        // A swap whose old and new names match would do nothing, so it is not queued.
        if (oldActive != newActive)
            _pendingAniSwaps.Add((oldActive, newActive));
    }

    /// <summary>Set your own nickname (display name only; wire mask bit 8).</summary>
    public void SetLocalNick(string nick)
    {
        nick = PlayerNick.Sanitize(nick);
        // If sanitizing leaves nothing, the login name is used instead of a blank tag.
        if (nick.Length == 0) nick = Local.Name; // empty -> restore login name
        Local.Nick = nick;
        if (_loggedIn && _network.IsConnected)
            _network.Send(new PlayerPropsPacket { Mask = PlayerPropMask.Nick, Nick = nick });
    }

    /// <summary>Set your own head image (wire mask bit 2); consumed in the render step.</summary>
    public void SetLocalHead(string head)
    {
        if (!IsValidImageName(head))
            return;

        Local.Head = head;
        if (_loggedIn && _network.IsConnected)
            _network.Send(new PlayerPropsPacket { Mask = PlayerPropMask.Head, Head = head });
    }

    /// <summary>Set your own body image (wire mask bit 4); consumed in the render step.</summary>
    public void SetLocalBody(string body)
    {
        if (!IsValidImageName(body))
            return;

        Local.Body = body;
        if (_loggedIn && _network.IsConnected)
            _network.Send(new PlayerPropsPacket { Mask = PlayerPropMask.Body, Body = body });
    }

    /// <summary>Sync the local player's full color set (wire mask bit 16).</summary>
    public void SetLocalColors(PlayerColors colors)
    {
        // An unchanged colour set is neither stored again nor resent.
        if (Local.Colors == colors)
            return;

        Local.Colors = colors;
        if (_loggedIn && _network.IsConnected)
            _network.Send(new PlayerPropsPacket { Mask = PlayerPropMask.Colors, Colors = colors });
    }

    /// <summary>Set one color slot of the local player (no-op for invalid).</summary>
    public void SetLocalColor(int slot, Rgb color)
    {
        if (PlayerColors.IsValidSlot(slot))
            SetLocalColors(Local.Colors.With(slot, color));
    }

    /// <summary>Filename/path characters only — no "..", no quotes.</summary>
    private static bool IsValidImageName(string name)
        => name.Length <= 120
            && !name.Contains("..")
            && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-' || c == '.' || c == '/');

    /// <summary>Set (or clear, with empty text) the local player's chat bubble,
    /// syncing to the server. <paramref name="sendToServer"/> false for echoes.</summary>
    public void SetLocalChat(string text, bool sendToServer = true)
    {
        text = ChatText.Sanitize(text);
        bool changed = Local.Chat != text;
        Local.SetChat(text);
        if (sendToServer && _loggedIn && _network.IsConnected)
            _network.Send(new PlayerChatPacket { Text = text });
        if (changed)
            PlayerChatted?.Invoke(Local, text);
    }

    public void Update(GameTime gameTime, bool acceptInput)
    {
        float delta = (float)gameTime.ElapsedGameTime.TotalSeconds;
        // Queued swaps are applied at the start of the frame, each only if the local player is
        // still playing the old name.
        foreach ((string oldAni, string newAni) in _pendingAniSwaps)
        {
            if (Local.Ani == oldAni)
                Local.Animation.SetAni(newAni);
        }
        _pendingAniSwaps.Clear();

        bool moving = false;
        if (acceptInput && DefaultMovementEnabled)
            moving = MoveLocal(Keyboard.GetState(), delta);

        // Auto walk/idle only in default-movement mode.
        if (DefaultMovementEnabled)
        {
            if (moving)
            {
                // Walk replaces only no animation or the resolved idle, so animations set by
                // scripts are not overridden.
                if (Local.Ani.Length == 0 || Local.Ani == ResolveAni(IdleAni))
                    SetLocalAni(WalkAni);
            }
            else if (Local.Ani == ResolveAni(WalkAni))
            {
                // Going back to idle happens only from the resolved walk name, for the same
                // reason.
                SetLocalAni(IdleAni);
            }
        }

        _sounds.ListenerPosition = Local.Position;
        Local.Update(delta, _gans, _sounds);
        foreach (Player r in _remotes.Values)
            r.Update(delta, _gans, _sounds);

        // Sent after the animation update, so changes made during this frame go out in the same
        // frame.
        SyncToServer(delta);
        SyncAniToServer();
    }

    /// <summary>Positions all players' overlays for this frame's camera.</summary>
    public void PositionOverlays(Vector2 cameraOffsetPx)
    {
        Local.PositionOverlays(cameraOffsetPx);
        foreach (Player r in _remotes.Values)
            r.PositionOverlays(cameraOffsetPx);
    }

    private bool MoveLocal(KeyboardState keys, float delta)
    {
        Vector2 dir = Vector2.Zero;
        if (keys.IsKeyDown(Keys.Up)) dir.Y -= 1;
        if (keys.IsKeyDown(Keys.Down)) dir.Y += 1;
        if (keys.IsKeyDown(Keys.Left)) dir.X -= 1;
        if (keys.IsKeyDown(Keys.Right)) dir.X += 1;
        if (dir == Vector2.Zero)
            return false;

        // Normalized so diagonal movement also runs at 6 tiles/s instead of about 8.5.
        dir.Normalize();
        // At 60 fps, delta is about 0.0167, so one key held moves about 0.1 tiles.
        Vector2 move = dir * Player.Speed * delta;

        // Independent axis resolution against map collision: hitting a wall
        // stops you on that axis but still lets you slide along the other one.
        bool wasBlocked = FootprintBlocked(Local.Position.X, Local.Position.Y);

        // When the current footprint is already blocked, movement is allowed anyway so the player
        // can walk out instead of sticking.
        float resX = MathHelper.Clamp(Local.Position.X + move.X,
            0, _levelWidth - Player.SizeTiles);
        if (wasBlocked || !FootprintBlocked(resX, Local.Position.Y))
            Local.Position.X = resX;

        // Y is tested with the already-resolved X, so each axis is checked against the latest
        // position.
        float resY = MathHelper.Clamp(Local.Position.Y + move.Y,
            0, _levelHeight - Player.SizeTiles);
        if (wasBlocked || !FootprintBlocked(Local.Position.X, resY))
            Local.Position.Y = resY;

        Local.Direction = FacingFrom(dir, Local.Direction);
        return true;
    }

    /// <summary>
    /// Collision footprint: the bottom 1-tile strip ((x, y+1) .. (x+2, y+2))
    /// of the top-left position. NPCs block too.
    /// </summary>
    private bool FootprintBlocked(float x, float y)
    {
        // The footprint is the 2-wide, 1-high strip at y + 1; NPCs are checked before the map.
        if (NpcBlocked?.Invoke(x, y + 1f, Player.SizeTiles, 1f) == true)
            return true;
        if (_gmap != null)
            return _gmap.RectBlocked(x, y + 1f, Player.SizeTiles, 1f);
        // With no level loaded, nothing blocks.
        return _levelData != null && _levelData.RectBlocked(x, y + 1f, Player.SizeTiles, 1f);
    }

    /// <summary>Hook: (x, y, w, h) -> blocked by an NPC?</summary>
    public Func<float, float, float, float, bool>? NpcBlocked { get; set; }

    /// <summary>Teleport/place the local player (script command; normal map collision still applies at runtime).</summary>
    public void MoveLocalTo(float x, float y)
    {
        // NaN or infinite coordinates are ignored and would otherwise corrupt the position.
        if (!float.IsFinite(x) || !float.IsFinite(y))
            return;

        // While a script owns movement, placement skips collision and only clamps to the level.
        if (!DefaultMovementEnabled)
        {
            SetLocalPosition(x, y);
            return;
        }

        bool wasBlocked = FootprintBlocked(Local.Position.X, Local.Position.Y);

        float resX = MathHelper.Clamp(x, 0, _levelWidth - Player.SizeTiles);
        if (wasBlocked || !FootprintBlocked(resX, Local.Position.Y))
            Local.Position.X = resX;

        float resY = MathHelper.Clamp(y, 0, _levelHeight - Player.SizeTiles);
        if (wasBlocked || !FootprintBlocked(Local.Position.X, resY))
            Local.Position.Y = resY;
    }

    /// <summary>Replace the local position unconditionally (used for absolute script placement and reset).</summary>
    public void SetLocalPosition(float x, float y)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y))
            return;

        // Hard world bounds: script positioning can use coordinates slightly
        // beyond map collision for screen/NPC placement, but must never let a
        // live player coordinate become negative or beyond the level.
        Local.Position.X = MathHelper.Clamp(x, 0, _levelWidth - Player.SizeTiles);
        Local.Position.Y = MathHelper.Clamp(y, 0, _levelHeight - Player.SizeTiles);
    }

    /// <summary>Replace the facing direction unconditionally.</summary>
    public void SetLocalDirection(Direction direction)
        => Local.Direction = direction;

    /// <summary>
    /// Sends a move packet at ≤20Hz, and only when something changed
    /// (direction-only changes are included — animations depend on it; and
    /// not on a fixed heartbeat, so idle connections stay quiet).
    /// </summary>
    private void SyncToServer(float delta)
    {
        _sendTimer += delta;
        // The timer keeps accumulating while offline, so the first change after login is sent at
        // once.
        if (_sendTimer < SendInterval || !_loggedIn || !_network.IsConnected)
            return;

        if (Local.Position == _lastSentPosition && Local.Direction == _lastSentDirection)
            return;

        _network.Send(new PlayerMovePacket
        {
            X = Local.Position.X,
            Y = Local.Position.Y,
            Direction = Local.Direction,
        });
        _lastSentPosition = Local.Position;
        _lastSentDirection = Local.Direction;
        // The timer resets only after a send, so a change right after a long idle spell goes out
        // immediately.
        _sendTimer = 0f;
    }

    private void SyncAniToServer()
    {
        // An empty name is never sent, and a name equal to the last one sent is not repeated.
        if (!_loggedIn || !_network.IsConnected || Local.Ani == _lastSentAni || Local.Ani.Length == 0)
            return;
        _network.Send(new PlayerPropsPacket
        {
            Mask = PlayerPropMask.Ani,
            Ani = Local.Ani,
        });
        _lastSentAni = Local.Ani;
    }

    /// <summary>Nick labels only (call after the level's colors have been drawn).</summary>
    public void DrawNameTags(SpriteBatch spriteBatch)
    {
        // Local drawn last so its tag sits above remote ones.
        foreach (Player r in _remotes.Values)
            r.DrawNameTag(spriteBatch);
        Local.DrawNameTag(spriteBatch);
    }

    /// <summary>Body sprites: remotes first, then the local player.</summary>
    public void Draw(SpriteBatch spriteBatch)
    {
        // Created lazily because the graphics device is first reachable here.
        if (_pixel == null)
        {
            _pixel = new Texture2D(spriteBatch.GraphicsDevice, 1, 1);
            _pixel.SetData(new[] { Color.White });
        }

        // Remotes first, so the local body is drawn over them.
        foreach (Player r in _remotes.Values)
            r.Draw(spriteBatch, _pixel, _gans);
        Local.Draw(spriteBatch, _pixel, _gans);
    }
}

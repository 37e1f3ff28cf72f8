using GShared.Players;

namespace GShared.Npcs;

/// <summary>How a move segment behaves: the low five bits of a script move's options (and of the
/// server's move packet).</summary>
[Flags]
public enum NpcMoveOptions : byte
{
    None = 0,
    /// <summary>Queue after the moves under way instead of replacing them.</summary>
    Cache = 1,
    /// <summary>A script move's (x, y) is the target position, not an offset from where the move starts.</summary>
    Absolute = 2,
    /// <summary>Stop, dropping the queue, when the next step would be blocked.</summary>
    BlockCheck = 4,
    /// <summary>Report the segment's end (reached or blocked) with a finished event.</summary>
    EventWhenDone = 8,
    /// <summary>Turn the NPC toward the target when the segment starts.</summary>
    ApplyDir = 16,
}

/// <summary>Whether a server move replaces the moves under way or queues after them.</summary>
public enum NpcMoveMode : byte
{
    Start,
    Enqueue,
}

/// <summary>One move to (ToX, ToY), NPC-local tiles, over Duration seconds. Local segments were
/// started by the client script.</summary>
public sealed class NpcMoveSegment(float toX, float toY, float duration, NpcMoveOptions options, bool local)
{
    public float ToX { get; } = toX;
    public float ToY { get; } = toY;
    public float Duration { get; } = duration;
    public NpcMoveOptions Options { get; } = options;
    public bool Local { get; } = local;
}

/// <summary>What happened to a segment during an advance: it turned the NPC to Facing, or it ended.</summary>
public readonly record struct NpcMoveEvent(NpcMoveSegment Segment, bool AppliesDir, Direction? Facing, bool FiresFinished);

/// <summary>
/// An NPC's moves: the segment under way first, then the queued ones. Each segment interpolates
/// linearly from where the NPC stands when it begins to its target.
/// </summary>
public sealed class NpcMoveQueue
{
    private const float TileSize = 16f;

    private readonly List<NpcMoveSegment> _segments = [];
    private bool _begun;
    private float _fromX, _fromY, _elapsed;

    public bool IsMoving => _segments.Count > 0;

    public void Clear()
    {
        _segments.Clear();
        _begun = false;
    }

    public void Start(NpcMoveSegment segment)
    {
        Clear();
        _segments.Add(segment);
    }

    public void Enqueue(NpcMoveSegment segment) => _segments.Add(segment);

    /// <summary>A script move: by (x, y) from where it starts (or to (x, y) with Absolute). A Cache
    /// move queues after the moves under way and counts from the last queued target; any other
    /// move replaces them.</summary>
    public void Move(float fromX, float fromY, float x, float y, float duration, NpcMoveOptions options,
        out NpcMoveSegment segment, bool local)
    {
        bool queue = options.HasFlag(NpcMoveOptions.Cache) && IsMoving;
        if (!options.HasFlag(NpcMoveOptions.Absolute))
        {
            x += queue ? _segments[^1].ToX : fromX;
            y += queue ? _segments[^1].ToY : fromY;
        }
        segment = new NpcMoveSegment(x, y, MathF.Max(0f, duration), options, local);
        if (queue) Enqueue(segment);
        else Start(segment);
    }

    /// <summary>Moves (x, y) on by <paramref name="dt"/> seconds, through as many segments as that
    /// time covers. <paramref name="blocked"/> tests a candidate position for BlockCheck segments;
    /// a blocked step leaves the NPC where it is and stops all moves.</summary>
    public void Advance(ref float x, ref float y, float dt, Func<float, float, bool> blocked, List<NpcMoveEvent> events)
    {
        while (_segments.Count > 0)
        {
            var seg = _segments[0];
            if (!_begun)
            {
                _begun = true;
                (_fromX, _fromY, _elapsed) = (x, y, 0f);
                if (seg.Options.HasFlag(NpcMoveOptions.ApplyDir) && (seg.ToX != x || seg.ToY != y))
                    events.Add(new NpcMoveEvent(seg, true, Facing(seg.ToX - x, seg.ToY - y), false));
            }
            float left = seg.Duration - _elapsed;
            bool done = dt >= left;
            _elapsed = done ? seg.Duration : _elapsed + dt;
            dt = done ? dt - left : 0f;
            float t = done ? 1f : _elapsed / seg.Duration;
            float nx = _fromX + (seg.ToX - _fromX) * t, ny = _fromY + (seg.ToY - _fromY) * t;
            if (seg.Options.HasFlag(NpcMoveOptions.BlockCheck) && blocked(nx, ny))
            {
                Clear();
                Finished(seg, events);
                return;
            }
            (x, y) = (nx, ny);
            if (!done) return;
            _segments.RemoveAt(0);
            _begun = false;
            Finished(seg, events);
        }
    }

    private static void Finished(NpcMoveSegment seg, List<NpcMoveEvent> events)
    {
        if (seg.Options.HasFlag(NpcMoveOptions.EventWhenDone))
            events.Add(new NpcMoveEvent(seg, false, null, true));
    }

    /// <summary>The facing along the larger of the two deltas.</summary>
    private static Direction Facing(float dx, float dy)
        => MathF.Abs(dx) > MathF.Abs(dy) ? (dx < 0 ? Direction.Left : Direction.Right)
            : (dy < 0 ? Direction.Up : Direction.Down);

    /// <summary>The rectangle, in tiles from the NPC's position, that its moves are tested with: its
    /// shape (given in pixels) when it has one, else a character's bottom strip like a player's,
    /// else the point at its position.</summary>
    public static (float x, float y, float w, float h) BlockFootprint(bool showCharacter, bool hasShape,
        float x, float y, float w, float h)
        => hasShape ? (x / TileSize, y / TileSize, w / TileSize, h / TileSize)
            : showCharacter ? (0f, 1f, 2f, 1f) : (0f, 0f, 0f, 0f);

    /// <summary>The rectangle, in tiles from the NPC's position, that blocks others: its shape
    /// (given in pixels), only when it is blocking and has one.</summary>
    public static bool TryGetBlockRect(bool blocking, bool showCharacter, bool hasShape,
        float x, float y, float w, float h, out (float X, float Y, float W, float H) rect)
    {
        rect = (x / TileSize, y / TileSize, w / TileSize, h / TileSize);
        return blocking && hasShape;
    }

    public static bool RectsOverlap(float ax, float ay, float aw, float ah, float bx, float by, float bw, float bh)
        => ax < bx + bw && bx < ax + aw && ay < by + bh && by < ay + ah;
}

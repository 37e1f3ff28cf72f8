using GShared.Players;
using Microsoft.Xna.Framework;

namespace GClient.Players;

public sealed partial class PlayerManager
{
    /// <summary>
    /// The facing for an arrow-key movement: the direction of its axis. A diagonal keeps the
    /// current facing when that is one of its two directions, and faces up or down otherwise.
    /// </summary>
    private static Direction FacingFrom(Vector2 dir, Direction current)
    {
        Direction horizontal = dir.X < 0 ? Direction.Left : Direction.Right;
        Direction vertical = dir.Y < 0 ? Direction.Up : Direction.Down;
        if (dir.Y == 0) return horizontal;
        if (dir.X == 0) return vertical;
        return current == horizontal ? horizontal : vertical;
    }
}

using GShared.Players;

namespace GClient.Projectiles;

/// <summary>Shot angles: radians, 0 to the right, counter-clockwise with y up (the screen's y is
/// flipped), as particles count them.</summary>
public static class ProjectileMath
{
    /// <summary>The facing nearest to the angle.</summary>
    public static Direction DirectionFor(float angle)
    {
        // Quarter turns counter-clockwise from the right: 0 right, 1 up, 2 left, 3 down.
        int quarter = (int)MathF.Round(angle / (MathF.PI / 2f)) & 3;
        return quarter switch { 0 => Direction.Right, 1 => Direction.Up, 2 => Direction.Left, _ => Direction.Down };
    }

    /// <summary>Velocity in tiles per second, y down.</summary>
    public static (float vx, float vy) VelocityFor(float angle, float speed)
        => (MathF.Cos(angle) * speed, -MathF.Sin(angle) * speed);
}

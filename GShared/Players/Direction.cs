namespace GShared.Players;

/// <summary>Facing; the numbers are the scripts' (DIR_NAMES) and the wire's.</summary>
public enum Direction : byte
{
    Up = 0,
    Left = 1,
    Down = 2,
    Right = 3,
}

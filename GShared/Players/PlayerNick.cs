namespace GShared.Players;

/// <summary>The rule for display nicknames.</summary>
public static class PlayerNick
{
    public const int MaxLength = 32;

    /// <summary>Control characters are dropped, the rest trimmed and cut to MaxLength; "" means no nick.</summary>
    public static string Sanitize(string nick)
    {
        var clean = string.Concat(nick.Where(c => !char.IsControl(c))).Trim();
        return clean.Length > MaxLength ? clean[..MaxLength].TrimEnd() : clean;
    }
}

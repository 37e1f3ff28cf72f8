namespace GShared.Networking.Packets;

/// <summary>The rule for chat text on both sides of the wire.</summary>
public static class ChatText
{
    public const int MaxLength = 200;

    /// <summary>Control characters become spaces; the text is trimmed and cut to MaxLength.</summary>
    public static string Sanitize(string text)
    {
        var clean = string.Concat(text.Select(c => char.IsControl(c) ? ' ' : c)).Trim();
        return clean.Length > MaxLength ? clean[..MaxLength].TrimEnd() : clean;
    }
}

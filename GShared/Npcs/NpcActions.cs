namespace GShared.Npcs;

/// <summary>Server trigger actions reach an NPC's client script as the handler "onAction" plus the
/// action with its first letter raised ("open" -> onActionOpen). An action that is not a plain name
/// (letters, digits, '_') has no client handler.</summary>
public static class NpcActions
{
    public static string HandlerNameFor(string action)
        => action.Length > 0 && action.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')
            ? "onAction" + char.ToUpperInvariant(action[0]) + action[1..]
            : "";
}

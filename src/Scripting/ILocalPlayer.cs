using GShared.Players;

namespace GClient.Scripting;

/// <summary>
/// The local character as the script hosts see it: read through the <c>player</c> proxy, written
/// by the setplayer, setlook and setcolors commands.
/// </summary>
public interface ILocalPlayer
{
    uint PlayerId { get; }
    string Account { get; }
    string Nick { get; }
    float X { get; }
    float Y { get; }
    string Chat { get; }
    Direction Direction { get; }
    string Ani { get; }
    /// <summary>Current ani replacements as a JSON object.</summary>
    string ReplacedAnisJson { get; }
    string Level { get; }
    string Head { get; }
    string Body { get; }
    PlayerColors Colors { get; }

    void MoveTo(float x, float y);
    void SetDirection(Direction direction);
    void SetChat(string text);
    void SetHead(string head);
    void SetBody(string body);
    void SetColors(PlayerColors colors);
}

using System.Globalization;

namespace GShared.Animations;

/// <summary>
/// Reads an animation from text: one command a line, words separated by spaces, '#' starting a
/// comment (outside the script).
/// <code>
///   sprite ID SOURCE X Y W H     sprite ID is the W x H pixel rectangle at (X, Y) of SOURCE: head,
///                                body (the owner's images) or an image name; defined before use
///   head IMAGE                   the image 'head' stands for when the owner has none
///   body IMAGE                   the same for 'body'
///   loop                         start again after the last frame
///   continuous                   a switch to this animation keeps the running frame
///   setbackto ANI                after the last frame (without loop), switch to ANI
///   frame [WAIT]                 starts a frame shown WAIT seconds (default 0.05)
///   up|left|down|right ID X Y [ID X Y ...]
///                                the frame's sprites for that facing, drawn in order at (X, Y)
///                                pixels from the owner's top-left; 'all' sets every facing
///   sound NAME                   the frame plays sound NAME when it starts
///   script                       the rest of the text is the animation's script
/// </code>
/// At least one frame is required. Anything else throws <see cref="InvalidDataException"/>.
/// </summary>
public static class GaniParser
{
    public const float DefaultWait = 0.05f;
    private static readonly string[] Facings = ["up", "left", "down", "right"];

    public static Gani Parse(string text)
    {
        var gani = new Gani();
        string[] lines = text.Split('\n');
        for (int n = 0; n < lines.Length; n++)
        {
            string[] f = lines[n].Split('#')[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0) continue;
            if (f[0] == "script")
            {
                gani.Script = string.Join('\n', lines[(n + 1)..]);
                break;
            }
            try
            {
                GaniFrame? frame = gani.Frames.Count > 0 ? gani.Frames[^1] : null;
                int facing = Array.IndexOf(Facings, f[0]);
                switch (f[0])
                {
                    case "sprite" when f.Length == 7:
                        gani.Sprites[Int(f[1])] = new GaniSprite(f[2], Int(f[3]), Int(f[4]), Int(f[5]), Int(f[6]));
                        break;
                    case "head" when f.Length == 2: gani.DefaultHead = f[1]; break;
                    case "body" when f.Length == 2: gani.DefaultBody = f[1]; break;
                    case "loop" when f.Length == 1: gani.Loop = true; break;
                    case "continuous" when f.Length == 1: gani.Continuous = true; break;
                    case "setbackto" when f.Length == 2: gani.SetBackTo = f[1]; break;
                    case "frame" when f.Length <= 2:
                        float wait = f.Length == 2 ? float.Parse(f[1], CultureInfo.InvariantCulture) : DefaultWait;
                        if (!(wait >= 0) || float.IsInfinity(wait)) throw new FormatException($"bad wait '{f[1]}'");
                        gani.Frames.Add(new GaniFrame { Wait = wait });
                        break;
                    case "sound" when f.Length == 2 && frame is not null: frame.Sound = f[1]; break;
                    case "all" or "up" or "left" or "down" or "right" when f.Length % 3 == 1 && frame is not null:
                        var placements = new List<GaniPlacement>();
                        for (int i = 1; i < f.Length; i += 3)
                        {
                            int id = Int(f[i]);
                            if (!gani.Sprites.ContainsKey(id)) throw new FormatException($"sprite {id} is not defined");
                            placements.Add(new GaniPlacement(id, Int(f[i + 1]), Int(f[i + 2])));
                        }
                        for (int d = 0; d < 4; d++)
                            if (facing < 0 || facing == d) frame.Directions[d] = placements;
                        break;
                    default: throw new FormatException($"'{f[0]}' with {f.Length - 1} values is not a command here");
                }
            }
            catch (Exception e) when (e is FormatException or OverflowException)
            {
                throw new InvalidDataException($"line {n + 1}: {e.Message}");
            }
        }
        return gani.Frames.Count > 0 ? gani : throw new InvalidDataException("No frames.");
    }

    private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
}

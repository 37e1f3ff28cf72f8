namespace GShared.Animations;

/// <summary>An animation: sprites cut from images, frames placing them per direction, play options
/// and a script. Read from text by <see cref="GaniParser"/>.</summary>
public sealed class Gani
{
    /// <summary>Sprite source standing for the owner's head image (<see cref="DefaultHead"/> when it has none).</summary>
    public const string HeadSource = "head";
    /// <summary>Sprite source standing for the owner's body image (<see cref="DefaultBody"/> when it has none).</summary>
    public const string BodySource = "body";

    public Dictionary<int, GaniSprite> Sprites { get; } = [];
    public List<GaniFrame> Frames { get; } = [];
    public string DefaultHead { get; set; } = "";
    public string DefaultBody { get; set; } = "";
    /// <summary>Start again after the last frame.</summary>
    public bool Loop { get; set; }
    /// <summary>Switching to this animation keeps the running frame instead of starting at frame 0.</summary>
    public bool Continuous { get; set; }
    /// <summary>The animation to switch to after the last frame when not looping; "" to stay on it.</summary>
    public string SetBackTo { get; set; } = "";
    /// <summary>The animation's script; "" when none.</summary>
    public string Script { get; set; } = "";
}

/// <summary>A Width x Height pixel rectangle at (X, Y) of Source: <see cref="Gani.HeadSource"/>,
/// <see cref="Gani.BodySource"/> or an image name.</summary>
public sealed record GaniSprite(string Source, int X, int Y, int Width, int Height);

/// <summary>Sprite <paramref name="Sprite"/> drawn at (X, Y) pixels from the owner's top-left.</summary>
public readonly record struct GaniPlacement(int Sprite, int X, int Y);

public sealed class GaniFrame
{
    /// <summary>Placements per direction, indexed by Direction (0 up, 1 left, 2 down, 3 right), drawn in order.</summary>
    public List<GaniPlacement>[] Directions { get; } = [[], [], [], []];
    /// <summary>Seconds the frame is shown.</summary>
    public float Wait { get; set; } = GaniParser.DefaultWait;
    /// <summary>Sound played when the frame starts; "" for none.</summary>
    public string Sound { get; set; } = "";
}

// Stand-in for the Gum UI library: the manager Game1 draws layers through.
using RenderingLibrary.Graphics;

namespace RenderingLibrary;

public class SystemManagers
{
    public static SystemManagers Default { get; } = new();

    public static float GlobalFontScale { get; set; } = 1f;

    public Renderer Renderer { get; } = new();

    public void Draw(Layer layer) => Renderer.Draw(layer);
}

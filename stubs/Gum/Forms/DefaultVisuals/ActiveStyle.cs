// Stand-in for the Gum UI library: the built-in nine-slice styles, applied with ApplyState. A style
// puts back the built-in art (whole texture) tinted with the owning visual's BackgroundColor.
using Gum.DataTypes.Variables;
using Gum.GueDeriving;
using Gum.Managers;
using Microsoft.Xna.Framework;

namespace Gum.Forms.DefaultVisuals.V3.Styling;

public static class ActiveStyle
{
    public static NineSliceStyles NineSlice { get; } = new();
}

public class NineSliceStyles
{
    public StateSave Panel { get; } = Style("Panel", false);

    public StateSave Bordered { get; } = Style("Bordered", true);

    private static StateSave Style(string name, bool bordered) => new(name, () => { })
    {
        ApplyTo = visual =>
        {
            if (visual is not NineSliceRuntime nine)
                return;
            nine.Texture = null;
            nine.BuiltInBordered = bordered;
            nine.TextureAddress = TextureAddress.EntireTexture;
            nine.Color = nine.Parent is StyledVisual owner ? owner.BackgroundColor : Color.White;
        },
    };
}

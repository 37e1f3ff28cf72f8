// Stand-in for the Gum UI library: the built-in control visuals. Each has a full-size Background
// nine-slice (Bordered style; a window's is the Panel style) tinted by BackgroundColor; the art is
// made at run time, there are no content files.
using Gum.DataTypes;
using Gum.DataTypes.Variables;
using Gum.Forms.Controls;
using Gum.Forms.DefaultVisuals.V3.Styling;
using Gum.GueDeriving;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using RenderingLibrary.Graphics;

namespace Gum.Forms.DefaultVisuals.V3;

public abstract class StyledVisual : InteractiveGue
{
    internal StyledVisual(StateSave style, Color color)
    {
        Background.ApplyState(style);
        AddChild(Background);
        BackgroundColor = color;
    }

    public NineSliceRuntime Background { get; } = new() { WidthUnits = DimensionUnitType.RelativeToParent, HeightUnits = DimensionUnitType.RelativeToParent };

    /// <summary>The built-in look's base colour; setting it tints the Background.</summary>
    public Color BackgroundColor
    {
        get;
        set
        {
            field = value;
            Background.Color = value;
        }
    }
}

/// <summary>States Enabled, Highlighted (hover), Pushed and Disabled, each colouring the background
/// from BackgroundColor; the button runs them through their Apply.</summary>
public class ButtonVisual : StyledVisual
{
    internal readonly TextRuntime TextInstance = new();

    public ButtonVisual() : base(ActiveStyle.NineSlice.Bordered, new Color(62, 102, 168))
    {
        TextInstance.Center(true, true);
        AddChild(TextInstance);
        ButtonCategory.States.AddRange(
        [
            new("Enabled", () => Look(BackgroundColor, 255)),
            new("Highlighted", () => Look(Color.Lerp(BackgroundColor, Color.White, 0.15f), 255)),
            new("Pushed", () => Look(Color.Lerp(BackgroundColor, Color.Black, 0.25f), 255)),
            new("Disabled", () => Look(Color.Lerp(BackgroundColor, Color.Gray, 0.6f), 120)),
        ]);
    }

    public StateSaveCategory ButtonCategory { get; } = new();

    private void Look(Color background, int textAlpha)
    {
        Background.Color = background;
        TextInstance.Alpha = textAlpha;
    }
}

/// <summary>Background plus a 28 px title bar strip across the top (no title text of its own).</summary>
public class WindowVisual : StyledVisual
{
    public WindowVisual() : base(ActiveStyle.NineSlice.Panel, new Color(38, 42, 54))
    {
        AddChild(TitleBarInstance);
    }

    public GraphicalUiElement TitleBarInstance { get; } = new RectangleRuntime(true)
    {
        WidthUnits = DimensionUnitType.RelativeToParent, Height = 28, IsFilled = true, FillColor = new Color(0, 0, 0, 70),
    };
}

/// <summary>A text input: placeholder, text and caret on one line, scrolled so the caret stays in view.</summary>
public abstract class TextInputVisual : StyledVisual
{
    private const float Pad = 8;
    internal readonly TextRuntime TextInstance = new();
    internal readonly TextRuntime PlaceholderInstance = new() { Color = new Color(150, 156, 170) };
    private readonly RectangleRuntime _caret = new(true) { IsFilled = true, Width = 2, Height = 60, HeightUnits = DimensionUnitType.PercentageOfParent };

    internal TextInputVisual() : base(ActiveStyle.NineSlice.Bordered, new Color(44, 50, 66))
    {
        ClipsChildren = true;
        foreach (var part in new GraphicalUiElement[] { PlaceholderInstance, TextInstance, _caret })
        {
            part.Center(false, true);
            part.X = Pad;
            AddChild(part);
        }
    }

    internal void Show(string text, int caret, bool focused)
    {
        TextInstance.Text = text;
        PlaceholderInstance.Visible = text.Length == 0;
        var caretX = TextInstance.Measure(text[..caret]);
        var shift = MathF.Min(0, GetAbsoluteWidth() - 2 * Pad - caretX);
        TextInstance.X = Pad + shift;
        _caret.X = Pad + shift + caretX;
        _caret.Visible = focused;
    }

    internal void ShowEnabled(bool enabled)
    {
        Background.Color = enabled ? BackgroundColor : Color.Lerp(BackgroundColor, Color.Gray, 0.4f);
        TextInstance.Alpha = enabled ? 255 : 140;
    }
}

public class TextBoxVisual : TextInputVisual
{
}

public class PasswordBoxVisual : TextInputVisual
{
}

/// <summary>ClipContainer (clipping) holds InnerPanel (the content, sized to its children and moved by
/// the scroll offset); the thumbs sit in the gutters ClipContainer leaves on the right and bottom.</summary>
public class ScrollViewerVisual : StyledVisual
{
    internal readonly ContainerRuntime ClipContainer = new()
    {
        WidthUnits = DimensionUnitType.RelativeToParent, HeightUnits = DimensionUnitType.RelativeToParent, ClipsChildren = true,
    };

    internal readonly ContainerRuntime InnerPanel = new()
    {
        WidthUnits = DimensionUnitType.RelativeToChildren, HeightUnits = DimensionUnitType.RelativeToChildren,
    };

    internal readonly RectangleRuntime VerticalThumb = Thumb(), HorizontalThumb = Thumb();

    public ScrollViewerVisual() : base(ActiveStyle.NineSlice.Bordered, new Color(44, 50, 66))
    {
        (VerticalThumb.XUnits, VerticalThumb.XOrigin, VerticalThumb.X) = (PositionUnit.FromEnd, HorizontalAlignment.Right, -4);
        (HorizontalThumb.YUnits, HorizontalThumb.YOrigin, HorizontalThumb.Y) = (PositionUnit.FromEnd, VerticalAlignment.Bottom, -4);
        ClipContainer.AddChild(InnerPanel);
        AddChild(ClipContainer);
        AddChild(VerticalThumb);
        AddChild(HorizontalThumb);
    }

    private static RectangleRuntime Thumb() => new(true) { IsFilled = true, FillColor = new Color(150, 156, 170), CornerRadius = 4 };

    internal override void Draw(Renderer renderer)
    {
        (FormsControl as ScrollViewer)?.Layout();
        base.Draw(renderer);
    }
}

// Stand-in for the Gum UI library: the base of the control visuals, and the keyboard focus. Only a
// text input (TextBox, PasswordBox) can hold the focus.
using Gum.Forms.Controls;
using RenderingLibrary.Graphics;

namespace Gum.Wireframe;

public class InteractiveGue : GraphicalUiElement
{
    /// <summary>The text input that takes the typed keys, or null.</summary>
    public static TextBoxBase? CurrentInputReceiver { get; private set; }

    internal static void Focus(TextBoxBase? box)
    {
        var old = CurrentInputReceiver;
        CurrentInputReceiver = box;
        old?.Refresh();
        box?.Refresh();
    }
}

public enum Anchor { Top, Bottom }

public enum Dock { Fill }

public static class CustomSetPropertyOnRenderable
{
    /// <summary>Makes the fonts every TextRuntime draws with.</summary>
    public static IInMemoryFontCreator? InMemoryFontCreator { get; set; }
}

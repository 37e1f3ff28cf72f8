using Gum;
using Gum.Forms;
using Gum.Forms.Controls;
using Gum.Wireframe;

namespace GClient.UI;

public sealed partial class GuiManager
{
    /// <summary>Nests a control under its <c>parent</c> control (a <c>set("parent", …)</c> move):
    /// Gum visual parenting is the relationship — moving, clipping and destruction all
    /// follow — and the child's sizes are recomputed for the parent's child space.
    /// A null or unknown parent puts the control on the screen root.</summary>
    private void Reparent(Entry entry, string? parentName)
    {
        var root = GumService.Default.Root;
        // Already in window space: nothing to move.
        if (parentName is null && entry.Parent is null
            && (entry.Control.Visual.Parent is null || ReferenceEquals(entry.Control.Visual.Parent, root)))
            return;
        // Detaching first keeps the control from ending up in two parents at once.
        Detach(entry.Control);
        if (parentName is not null && _controls.TryGetValue(parentName, out var parent))
        {
            // Children of a stretch control go into its scaled content container, not the frame.
            if (parent.Content is { } content)
                content.AddChild(entry.Control.Visual);
            else
                parent.Control.AddChild(entry.Control);
            entry.Parent = parentName;
            // New factors reapply the geometry and reach any children of this control.
            SetFactors(entry, parent.Kind == "stretch" ? parent.ChildSx : parent.Sx, parent.Kind == "stretch" ? parent.ChildSy : parent.Sy);
        }
        else
        {
            // An unknown parent name lands on the root and clears the recorded parent.
            entry.Control.AddToRoot();
            entry.Parent = null;
            // On the root, design units equal pixels.
            SetFactors(entry, 1, 1);
        }
    }

    /// <summary>Takes a control out of its visual parent, or off the screen root if it has none.</summary>
    private static void Detach(FrameworkElement control)
    {
        // Root-level controls have no visual parent, so they need the root removal instead.
        if (control.Visual.Parent is not null)
            control.Visual.Parent = null;
        else
            control.RemoveFromRoot();
    }

    /// <summary>Sets whatever text a text-kind control carries: its title for a window, its content
    /// for a button, label, textedit or password box; other kinds carry none.</summary>
    private static void SetText(Entry entry, string text)
    {
        switch (entry.Control)
        {
            // With no title label the window text is dropped.
            case Window:
                if (entry.TitleLabel is not null)
                    entry.TitleLabel.Text = text;
                break;
            case Button button:
                button.Text = text;
                break;
            case Label label:
                label.Text = text;
                break;
            case TextBox textBox:
                textBox.Text = text;
                break;
            case PasswordBox passwordBox:
                passwordBox.Password = text;
                break;
        }
    }

    /// <summary>The matching read-back for <see cref="SetText"/>: whatever text the kind carries
    /// (null for a kind without any).</summary>
    private static string? GetText(Entry entry) => entry.Control switch
    {
        Window => entry.TitleLabel?.Text,
        Button button => button.Text,
        Label label => label.Text,
        TextBox textBox => textBox.Text,
        PasswordBox passwordBox => passwordBox.Password,
        _ => null,
    };
}

// Stand-in for the Gum UI library: named visual states. A button's states are run by the button as
// Apply(); a style state (ActiveStyle) is applied to a visual through GraphicalUiElement.ApplyState.
using Gum.Wireframe;

namespace Gum.DataTypes.Variables;

public class StateSave(string name, Action apply)
{
    public string Name { get; } = name;

    public Action Apply { get; set; } = apply;

    /// <summary>Set on style states: what ApplyState does to the visual it is applied to.</summary>
    internal Action<GraphicalUiElement>? ApplyTo { get; init; }
}

public class StateSaveCategory
{
    public List<StateSave> States { get; } = [];
}

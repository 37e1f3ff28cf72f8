// Stand-in for the Gum UI library: how a visual's Width/Height value is read.
namespace Gum.DataTypes;

public enum DimensionUnitType
{
    /// <summary>The value in pixels.</summary>
    Absolute,
    /// <summary>The value as a percentage of the parent's size.</summary>
    PercentageOfParent,
    /// <summary>The parent's size plus the value.</summary>
    RelativeToParent,
    /// <summary>The extent of the children (a text's own size) plus the value.</summary>
    RelativeToChildren,
}

// Stand-in for the Gum UI library: the visual every runtime, control visual and the root derive from.
// Layout is computed on demand from the parent chain, so sizes and positions read right after a write
// are current. Position units: from the parent's left/top (default), middle, or right/bottom; the
// origin (XOrigin/YOrigin) is the point of the visual that X/Y place. Children draw in child order
// over their parent. A visual without a parent is placed against the screen's top-left.
using Gum.DataTypes;
using Gum.DataTypes.Variables;
using Gum.Forms.Controls;
using Gum.Managers;
using RenderingLibrary;
using RenderingLibrary.Graphics;

namespace Gum.Wireframe;

internal enum PositionUnit { FromStart, FromMiddle, FromEnd }

public class GraphicalUiElement
{
    private Layer? _layer;

    internal readonly List<GraphicalUiElement> Children = [];

    public float X { get; set; }

    public float Y { get; set; }

    public float Width { get; set; }

    public float Height { get; set; }

    public DimensionUnitType WidthUnits { get; set; }

    public DimensionUnitType HeightUnits { get; set; }

    internal PositionUnit XUnits { get; set; }

    internal PositionUnit YUnits { get; set; }

    public HorizontalAlignment XOrigin { get; set; }

    public VerticalAlignment YOrigin { get; set; }

    public bool Visible { get; set; } = true;

    public bool ClipsChildren { get; set; }

    public ChildrenLayout ChildrenLayout { get; set; }

    /// <summary>Moving a visual appends it last among its new parent's children.</summary>
    public GraphicalUiElement? Parent
    {
        get;
        set
        {
            if (field == value)
                return;
            field?.Children.Remove(this);
            field = value;
            value?.Children.Add(this);
        }
    }

    /// <summary>The Forms control this is the visual of.</summary>
    internal FrameworkElement? FormsControl { get; set; }

    public event EventHandler? Push;

    public event EventHandler? RollOn;

    internal void RaisePush() => Push?.Invoke(this, EventArgs.Empty);

    internal void RaiseRollOn() => RollOn?.Invoke(this, EventArgs.Empty);

    /// <summary>The cursor reports a visual that takes input or has a handler attached.</summary>
    internal bool IsInteractive => Push is not null || RollOn is not null || FormsControl?.TakesInput == true;

    public void AddChild(GraphicalUiElement child) => child.Parent = this;

    public void AddChild(FrameworkElement child) => AddChild(child.Visual);

    /// <summary>Fill is the only dock: the visual covers its parent and follows its size.</summary>
    public void Dock(Dock dock)
    {
        X = Y = 0;
        XUnits = YUnits = PositionUnit.FromStart;
        XOrigin = HorizontalAlignment.Left;
        YOrigin = VerticalAlignment.Top;
        Width = Height = 0;
        WidthUnits = HeightUnits = DimensionUnitType.RelativeToParent;
    }

    /// <summary>Centres the visual in its parent on the given axes.</summary>
    internal void Center(bool horizontally, bool vertically)
    {
        if (horizontally)
            (XUnits, XOrigin) = (PositionUnit.FromMiddle, HorizontalAlignment.Center);
        if (vertically)
            (YUnits, YOrigin) = (PositionUnit.FromMiddle, VerticalAlignment.Center);
    }

    public void AddToManagers(SystemManagers managers, Layer? layer)
    {
        RemoveFromManagers();
        _layer = layer ?? managers.Renderer.MainLayer;
        _layer.Elements.Add(this);
    }

    public void RemoveFromManagers()
    {
        _layer?.Elements.Remove(this);
        _layer = null;
    }

    public void ApplyState(StateSave state)
    {
        if (state.ApplyTo is { } applyTo)
            applyTo(this);
        else
            state.Apply();
    }

    public float GetAbsoluteWidth() => Size(Width, WidthUnits, true);

    public float GetAbsoluteHeight() => Size(Height, HeightUnits, false);

    private float Size(float value, DimensionUnitType units, bool horizontal) => units switch
    {
        DimensionUnitType.PercentageOfParent => ParentSize(horizontal) * value / 100f,
        DimensionUnitType.RelativeToParent => ParentSize(horizontal) + value,
        DimensionUnitType.RelativeToChildren => ContentSize(horizontal) + value,
        _ => value,
    };

    private float ParentSize(bool horizontal) =>
        Parent is null ? 0 : horizontal ? Parent.GetAbsoluteWidth() : Parent.GetAbsoluteHeight();

    /// <summary>The far edge of the visible children; children placed or sized by this visual's own
    /// size are left out, so the size cannot depend on itself.</summary>
    internal virtual float ContentSize(bool horizontal)
    {
        float extent = 0;
        foreach (var child in Children)
        {
            var units = horizontal ? child.WidthUnits : child.HeightUnits;
            if (!child.Visible || units is DimensionUnitType.PercentageOfParent or DimensionUnitType.RelativeToParent
                || (horizontal ? child.XUnits : child.YUnits) != PositionUnit.FromStart)
                continue;
            extent = MathF.Max(extent, horizontal ? child.LocalX + child.GetAbsoluteWidth() : child.LocalY + child.GetAbsoluteHeight());
        }
        return extent;
    }

    /// <summary>Top-left relative to the parent's top-left.</summary>
    internal float LocalX => Place(X, XUnits, (int)XOrigin, GetAbsoluteWidth(), true);

    internal float LocalY => Place(Y, YUnits, (int)YOrigin, GetAbsoluteHeight(), false);

    private float Place(float value, PositionUnit units, int origin, float size, bool horizontal) => units switch
    {
        PositionUnit.FromMiddle => ParentSize(horizontal) / 2,
        PositionUnit.FromEnd => ParentSize(horizontal),
        _ => 0,
    } + value - size * origin / 2f;

    internal float AbsoluteLeft => (Parent?.AbsoluteLeft ?? 0) + LocalX;

    internal float AbsoluteTop => (Parent?.AbsoluteTop ?? 0) + LocalY;

    internal Bounds Bounds => new(AbsoluteLeft, AbsoluteTop, GetAbsoluteWidth(), GetAbsoluteHeight());

    /// <summary>True when this and every ancestor are visible and the chain ends at <paramref name="root"/>.</summary>
    internal bool IsShownUnder(GraphicalUiElement root)
    {
        var visual = this;
        for (; visual.Parent is not null; visual = visual.Parent)
            if (!visual.Visible)
                return false;
        return visual == root && root.Visible;
    }

    internal virtual void Draw(Renderer renderer)
    {
        if (!Visible)
            return;
        var bounds = Bounds;
        DrawSelf(renderer, bounds);
        if (Children.Count == 0)
            return;
        var restore = ClipsChildren ? renderer.PushClip(bounds) : (Microsoft.Xna.Framework.Rectangle?)null;
        for (var i = 0; i < Children.Count; i++)
            Children[i].Draw(renderer);
        if (restore is { } old)
            renderer.PopClip(old);
    }

    internal virtual void DrawSelf(Renderer renderer, Bounds bounds)
    {
    }

    /// <summary>The topmost interactive visual under (x, y): later children first, within every
    /// clipping ancestor.</summary>
    internal GraphicalUiElement? HitTest(float x, float y)
    {
        if (!Visible)
            return null;
        var inside = Bounds.Contains(x, y);
        if (ClipsChildren && !inside)
            return null;
        for (var i = Children.Count - 1; i >= 0; i--)
            if (Children[i].HitTest(x, y) is { } hit)
                return hit;
        return inside && IsInteractive ? this : null;
    }
}

// Stand-in for the Gum UI library: the Forms controls. Each wraps a visual (Visual) and forwards its
// position, size and visibility to it; AddToRoot puts the visual last among the root's children.
// Decisions:
// - Width/Height written on a control always mean pixels: a control sized to its content (Label,
//   Panel) switches that axis to Absolute when it is given a size.
// - Anchor(Top) centres the control horizontally under the parent's top edge, Anchor(Bottom) over
//   its bottom edge; the X/Y already set stay as offsets from there.
// - A window's children are placed from the window's top-left (the title bar overlaps them).
// - PasswordChanged, like TextChangedByUi, is raised by typing only, not by setting the property.
// - Default sizes: Button 128x40, TextBox/PasswordBox 200x36, CheckBox 200x32, Window 320x240,
//   ScrollViewer 200x200.
using Gum.DataTypes;
using Gum.Forms.DefaultVisuals.V3;
using Gum.GueDeriving;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using RenderingLibrary.Graphics;

namespace Gum.Forms.Controls;

public enum ResizeMode { NoResize, CanResize }

public enum ScrollBarVisibility { Auto, Visible, Hidden }

/// <summary>Fixed keeps the content to the viewer's width; WrapContent lets it scroll sideways.</summary>
public enum SizeMode { Fixed, WrapContent }

public class FrameworkElement
{
    internal FrameworkElement(GraphicalUiElement visual)
    {
        Visual = visual;
        visual.FormsControl = this;
    }

    public GraphicalUiElement Visual { get; }

    public string Name { get; set; } = "";

    public float X { get => Visual.X; set => Visual.X = value; }

    public float Y { get => Visual.Y; set => Visual.Y = value; }

    public float Width
    {
        get => Visual.Width;
        set
        {
            if (Visual.WidthUnits == DimensionUnitType.RelativeToChildren)
                Visual.WidthUnits = DimensionUnitType.Absolute;
            Visual.Width = value;
        }
    }

    public float Height
    {
        get => Visual.Height;
        set
        {
            if (Visual.HeightUnits == DimensionUnitType.RelativeToChildren)
                Visual.HeightUnits = DimensionUnitType.Absolute;
            Visual.Height = value;
        }
    }

    public DimensionUnitType WidthUnits { get => Visual.WidthUnits; set => Visual.WidthUnits = value; }

    public DimensionUnitType HeightUnits { get => Visual.HeightUnits; set => Visual.HeightUnits = value; }

    public float AbsoluteLeft => Visual.AbsoluteLeft;

    public float AbsoluteTop => Visual.AbsoluteTop;

    public float ActualWidth => Visual.GetAbsoluteWidth();

    public float ActualHeight => Visual.GetAbsoluteHeight();

    public bool IsVisible { get => Visual.Visible; set => Visual.Visible = value; }

    /// <summary>A disabled control takes no clicks, focus or typing and is drawn greyed.</summary>
    public bool IsEnabled
    {
        get;
        set
        {
            field = value;
            UpdateState();
        }
    } = true;

    /// <summary>True only for the text input holding the keyboard focus; only text inputs take it.</summary>
    public bool IsFocused
    {
        get => InteractiveGue.CurrentInputReceiver == this;
        set
        {
            if (value && this is TextBoxBase { IsEnabled: true } box)
                InteractiveGue.Focus(box);
            else if (!value && IsFocused)
                InteractiveGue.Focus(null);
        }
    }

    /// <summary>Where children added to this control go.</summary>
    internal virtual GraphicalUiElement ChildHost => Visual;

    public void AddToRoot()
    {
        var root = Gum.GumService.Default.Root;
        if (Visual.Parent == root)
            Visual.Parent = null;
        Visual.Parent = root;
    }

    public void RemoveFromRoot()
    {
        if (Visual.Parent == Gum.GumService.Default.Root)
            Visual.Parent = null;
    }

    public void AddChild(FrameworkElement child) => ChildHost.AddChild(child.Visual);

    public void AddChild(GraphicalUiElement child) => ChildHost.AddChild(child);

    public void Dock(Dock dock) => Visual.Dock(dock);

    public void Anchor(Anchor anchor)
    {
        var bottom = anchor == Gum.Wireframe.Anchor.Bottom;
        Visual.Center(true, false);
        Visual.YUnits = bottom ? PositionUnit.FromEnd : PositionUnit.FromStart;
        Visual.YOrigin = bottom ? VerticalAlignment.Bottom : VerticalAlignment.Top;
    }

    /// <summary>Re-applies the look for the control's current state.</summary>
    public virtual void UpdateState()
    {
    }

    /// <summary>Whether the cursor reports this control (see Cursor.VisualOver).</summary>
    internal virtual bool TakesInput => false;

    internal virtual void OnPush(Cursor cursor)
    {
    }

    /// <summary>Each frame the primary button stays down after a push on this control.</summary>
    internal virtual void OnDrag(Cursor cursor)
    {
    }

    /// <summary>Primary button released over the control it went down on.</summary>
    internal virtual void OnClick()
    {
    }
}

public class Button : FrameworkElement
{
    public Button() : base(new ButtonVisual { Width = 128, Height = 40 }) => UpdateState();

    private ButtonVisual Look => (ButtonVisual)Visual;

    public string Text { get => Look.TextInstance.Text; set => Look.TextInstance.Text = value; }

    public event EventHandler? Click;

    internal override bool TakesInput => true;

    internal override void OnClick() => Click?.Invoke(this, EventArgs.Empty);

    /// <summary>Runs the Apply of the state for (enabled, hovered, pushed).</summary>
    public override void UpdateState()
    {
        var gum = Gum.GumService.Default;
        var name = !IsEnabled ? "Disabled"
            : gum.Cursor.VisualOver != Visual ? "Enabled"
            : gum.Cursor.PrimaryDown && gum.PushedVisual == Visual ? "Pushed"
            : "Highlighted";
        Look.ButtonCategory.States.First(s => s.Name == name).Apply();
    }
}

/// <summary>Text sized to its content; given a width it wraps at it.</summary>
public class Label : FrameworkElement
{
    public Label() : base(new TextRuntime())
    {
    }

    public string Text { get => ((TextRuntime)Visual).Text; set => ((TextRuntime)Visual).Text = value; }

    /// <summary>The TextRuntime that is the label's visual.</summary>
    public GraphicalUiElement TextComponent => Visual;
}

public class CheckBox : FrameworkElement
{
    private readonly RectangleRuntime _box = new(true) { Width = 20, Height = 20, StrokeWidth = 2, IsFilled = true, FillColor = new Color(44, 50, 66) };
    private readonly RectangleRuntime _mark = new(true) { Width = 10, Height = 10, IsFilled = true, FillColor = new Color(120, 170, 240) };
    private readonly TextRuntime _text = new() { X = 30 };

    public CheckBox() : base(new InteractiveGue { Width = 200, Height = 32 })
    {
        _box.Center(false, true);
        _mark.Center(true, true);
        _text.Center(false, true);
        _box.AddChild(_mark);
        Visual.AddChild(_box);
        Visual.AddChild(_text);
        IsChecked = false;
    }

    public string Text { get => _text.Text; set => _text.Text = value; }

    public bool? IsChecked
    {
        get;
        set
        {
            field = value;
            _mark.Visible = value == true;
        }
    }

    internal override bool TakesInput => true;

    internal override void OnClick() => IsChecked = IsChecked != true;

    public override void UpdateState() => _text.Alpha = _box.StrokeAlpha = IsEnabled ? 255 : 120;
}

/// <summary>A one-line text input: a push focuses it; typing, Backspace, Delete, Left, Right, Home
/// and End edit it while it has the focus.</summary>
public abstract class TextBoxBase : FrameworkElement
{
    private string _value = "";
    private int _caret;

    internal TextBoxBase(TextInputVisual visual) : base(visual)
    {
        (visual.Width, visual.Height) = (200, 36);
        Refresh();
    }

    private TextInputVisual Look => (TextInputVisual)Visual;

    public string Placeholder { get => Look.PlaceholderInstance.Text; set => Look.PlaceholderInstance.Text = value; }

    /// <summary>Set from code: no change event, caret to the end.</summary>
    internal string Value
    {
        get => _value;
        set
        {
            (_value, _caret) = (value, value.Length);
            Refresh();
        }
    }

    /// <summary>What the box shows for its value.</summary>
    internal virtual string Shown(string value) => value;

    internal abstract void OnUserEdit();

    internal override bool TakesInput => true;

    internal override void OnPush(Cursor cursor) => InteractiveGue.Focus(this);

    internal void Type(char c)
    {
        _value = _value.Insert(_caret++, c.ToString());
        Edited();
    }

    internal void Key(Keys key)
    {
        switch (key)
        {
            case Keys.Back when _caret > 0:
                _value = _value.Remove(--_caret, 1);
                Edited();
                break;
            case Keys.Delete when _caret < _value.Length:
                _value = _value.Remove(_caret, 1);
                Edited();
                break;
            case Keys.Left or Keys.Right or Keys.Home or Keys.End:
                _caret = key switch
                {
                    Keys.Left => Math.Max(0, _caret - 1),
                    Keys.Right => Math.Min(_value.Length, _caret + 1),
                    Keys.Home => 0,
                    _ => _value.Length,
                };
                Refresh();
                break;
        }
    }

    private void Edited()
    {
        Refresh();
        OnUserEdit();
    }

    internal void Refresh() => Look.Show(Shown(_value), _caret, IsFocused);

    public override void UpdateState() => Look.ShowEnabled(IsEnabled);
}

public class TextBox : TextBoxBase
{
    public TextBox() : base(new TextBoxVisual())
    {
    }

    public string Text { get => Value; set => Value = value; }

    /// <summary>Raised by typing, not by setting Text.</summary>
    public event EventHandler? TextChangedByUi;

    internal override void OnUserEdit() => TextChangedByUi?.Invoke(this, EventArgs.Empty);
}

/// <summary>Shows '*' for each character.</summary>
public class PasswordBox : TextBoxBase
{
    public PasswordBox() : base(new PasswordBoxVisual())
    {
    }

    public string Password { get => Value; set => Value = value; }

    public event EventHandler? PasswordChanged;

    internal override string Shown(string value) => new('*', value.Length);

    internal override void OnUserEdit() => PasswordChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>A plain container, sized to its children until given a size.</summary>
public class Panel : FrameworkElement
{
    public Panel() : base(new ContainerRuntime { WidthUnits = DimensionUnitType.RelativeToChildren, HeightUnits = DimensionUnitType.RelativeToChildren })
    {
    }
}

/// <summary>Dragging the title bar moves the window; with CanResize, dragging within 8 px of the
/// right or bottom edge resizes it.</summary>
public class Window : FrameworkElement
{
    private bool _moving, _resizeX, _resizeY;

    public Window() : base(new WindowVisual { Width = 320, Height = 240 })
    {
    }

    public ResizeMode ResizeMode { get; set; } = ResizeMode.CanResize;

    internal override bool TakesInput => true;

    internal override void OnPush(Cursor cursor)
    {
        float x = cursor.X - AbsoluteLeft, y = cursor.Y - AbsoluteTop;
        _resizeX = ResizeMode == ResizeMode.CanResize && x >= ActualWidth - 8;
        _resizeY = ResizeMode == ResizeMode.CanResize && y >= ActualHeight - 8;
        _moving = !_resizeX && !_resizeY && y < ((WindowVisual)Visual).TitleBarInstance.GetAbsoluteHeight();
    }

    internal override void OnDrag(Cursor cursor)
    {
        if (_moving)
            (X, Y) = (X + cursor.XChange, Y + cursor.YChange);
        if (_resizeX)
            Width = MathF.Max(64, ActualWidth + cursor.XChange);
        if (_resizeY)
            Height = MathF.Max(48, ActualHeight + cursor.YChange);
    }
}

/// <summary>Children go into InnerPanel; the wheel over the viewer or its content scrolls it and the
/// thumbs can be dragged. A bar set to Auto shows only while the content is larger than ClipContainer.</summary>
public class ScrollViewer : FrameworkElement
{
    private float _scrollX, _scrollY, _perThumbX, _perThumbY;
    private int _dragging; // 0 none, 1 vertical thumb, 2 horizontal thumb

    public ScrollViewer() : base(new ScrollViewerVisual { Width = 200, Height = 200 })
    {
    }

    private ScrollViewerVisual Look => (ScrollViewerVisual)Visual;

    public GraphicalUiElement InnerPanel => Look.InnerPanel;

    public GraphicalUiElement ClipContainer => Look.ClipContainer;

    public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }

    public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }

    public SizeMode HorizontalSizeMode { get; set; }

    internal override GraphicalUiElement ChildHost => InnerPanel;

    internal override bool TakesInput => true;

    internal void ScrollBy(float dx, float dy)
    {
        (_scrollX, _scrollY) = (_scrollX + dx, _scrollY + dy);
        Layout();
    }

    internal override void OnPush(Cursor cursor) =>
        _dragging = cursor.X - AbsoluteLeft >= ClipContainer.GetAbsoluteWidth() ? 1
            : cursor.Y - AbsoluteTop >= ClipContainer.GetAbsoluteHeight() ? 2 : 0;

    internal override void OnDrag(Cursor cursor)
    {
        if (_dragging == 1)
            ScrollBy(0, cursor.YChange * _perThumbY);
        else if (_dragging == 2)
            ScrollBy(cursor.XChange * _perThumbX, 0);
    }

    /// <summary>Clamps the scroll offset, moves InnerPanel by it and places the thumbs.</summary>
    internal void Layout()
    {
        float clipWidth = ClipContainer.GetAbsoluteWidth(), clipHeight = ClipContainer.GetAbsoluteHeight();
        var maxX = HorizontalSizeMode == SizeMode.WrapContent ? MathF.Max(0, InnerPanel.GetAbsoluteWidth() - clipWidth) : 0;
        var maxY = MathF.Max(0, InnerPanel.GetAbsoluteHeight() - clipHeight);
        (_scrollX, _scrollY) = (Math.Clamp(_scrollX, 0, maxX), Math.Clamp(_scrollY, 0, maxY));
        (InnerPanel.X, InnerPanel.Y) = (-_scrollX, -_scrollY);
        _perThumbY = Thumb(Look.VerticalThumb, VerticalScrollBarVisibility, maxY, _scrollY, clipHeight, ActualWidth - clipWidth, true);
        _perThumbX = Thumb(Look.HorizontalThumb, HorizontalScrollBarVisibility, maxX, _scrollX, clipWidth, ActualHeight - clipHeight, false);
    }

    /// <summary>Sizes and places a thumb along its track; returns content pixels per thumb pixel.</summary>
    private static float Thumb(RectangleRuntime thumb, ScrollBarVisibility visibility, float max, float scroll, float track, float gutter, bool vertical)
    {
        thumb.Visible = visibility == ScrollBarVisibility.Visible || (visibility == ScrollBarVisibility.Auto && max > 0);
        var length = MathF.Max(16, track * track / (track + max));
        var position = max > 0 ? (track - length) * scroll / max : 0;
        var thickness = MathF.Max(0, gutter - 8);
        if (vertical)
            (thumb.Y, thumb.Height, thumb.Width) = (position, length, thickness);
        else
            (thumb.X, thumb.Width, thumb.Height) = (position, length, thickness);
        return max / MathF.Max(1, track - length);
    }
}

// Stand-in for the Gum UI library: the service Game1 starts, the root visual, and the cursor.
// Update polls the mouse, finds the visual under the cursor, raises Push/RollOn, drives the controls
// (hover and press states, clicks, focus, window drag/resize, scrolling) and takes keyboard focus
// away from a text input that is hidden, disabled or off the root. Typed characters and editing keys
// reach the focused text input from the game window's TextInput and KeyDown events.
// Decision: ScrollWheelChange is in wheel notches (raw 120-step units), signed, up positive.
using Gum.Forms;
using Gum.Forms.Controls;
using Gum.Wireframe;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenderingLibrary;

namespace Gum;

public class GumService
{
    private GraphicsDevice? _device;
    private bool _expandToWindow;

    private GumService()
    {
        Root.AddToManagers(SystemManagers, null);
    }

    public static GumService Default { get; } = new();

    /// <summary>The screen root: controls added with AddToRoot are its children.</summary>
    public GraphicalUiElement Root { get; } = new();

    public Cursor Cursor { get; } = new();

    public SystemManagers SystemManagers => SystemManagers.Default;

    /// <summary>The visual the primary button went down on, until it is released.</summary>
    internal GraphicalUiElement? PushedVisual { get; private set; }

    /// <summary>Binds to the game's device and window; the visuals version is not used (the visuals are
    /// always the V3 ones).</summary>
    public void Initialize(Game game, DefaultVisualsVersion version)
    {
        _device = game.GraphicsDevice;
        SystemManagers.Renderer.Device = _device;
        game.Window.TextInput += (_, e) =>
        {
            // Control characters (tab, enter, backspace) are the game's or KeyDown's.
            if (e.Character >= ' ' && e.Character != (char)127 && InteractiveGue.CurrentInputReceiver is { IsEnabled: true } box)
                box.Type(e.Character);
        };
        game.Window.KeyDown += (_, e) =>
        {
            if (InteractiveGue.CurrentInputReceiver is { IsEnabled: true } box)
                box.Key(e.Key);
        };
    }

    /// <summary>Keeps the root the size of the back buffer.</summary>
    public void EnableExpandToWindow()
    {
        _expandToWindow = true;
        FitRoot();
    }

    private void FitRoot()
    {
        if (!_expandToWindow || _device is null)
            return;
        Root.Width = _device.PresentationParameters.BackBufferWidth;
        Root.Height = _device.PresentationParameters.BackBufferHeight;
    }

    public void Update(GameTime gameTime)
    {
        FitRoot();
        var cursor = Cursor;
        cursor.Update(Mouse.GetState(), gameTime.TotalGameTime.TotalSeconds);
        var previous = cursor.VisualOver;
        GraphicalUiElement? over = null;
        var layer = SystemManagers.Renderer.MainLayer.Elements;
        for (var i = layer.Count - 1; i >= 0 && over is null; i--)
            over = layer[i].HitTest(cursor.X, cursor.Y);
        cursor.VisualOver = over;
        if (over != previous)
            over?.RaiseRollOn();
        var control = over?.FormsControl;
        if (cursor.PrimaryPush)
        {
            PushedVisual = over;
            over?.RaisePush();
            if (control is not TextBoxBase)
                InteractiveGue.Focus(null);
            if (control is { IsEnabled: true })
                control.OnPush(cursor);
        }
        else if (cursor.PrimaryDown && PushedVisual?.FormsControl is { IsEnabled: true } dragged)
        {
            dragged.OnDrag(cursor);
        }
        if (cursor.PrimaryClick)
        {
            if (over == PushedVisual && control is { IsEnabled: true })
                control.OnClick();
            PushedVisual = null;
        }
        if (cursor.ScrollWheelChange != 0)
            for (var visual = over; visual is not null; visual = visual.Parent)
                if (visual.FormsControl is ScrollViewer scroll)
                {
                    scroll.ScrollBy(0, -cursor.ScrollWheelChange * 40);
                    break;
                }
        if (over != previous || cursor.PrimaryPush || cursor.PrimaryClick)
        {
            previous?.FormsControl?.UpdateState();
            control?.UpdateState();
        }
        if (InteractiveGue.CurrentInputReceiver is { } focused && !(focused.IsEnabled && focused.Visual.IsShownUnder(Root)))
            InteractiveGue.Focus(null);
    }
}

/// <summary>The mouse as of the last GumService.Update, in back-buffer pixels.</summary>
public class Cursor
{
    private readonly bool[] _down = new bool[3];
    private readonly double[] _lastClick = [-1, -1, -1];
    private int _wheel;

    public int X { get; private set; }

    public int Y { get; private set; }

    public int XChange { get; private set; }

    public int YChange { get; private set; }

    public int ScrollWheelChange { get; private set; }

    public bool PrimaryPush { get; private set; }

    public bool PrimaryDown { get; private set; }

    public bool PrimaryClick { get; private set; }

    public bool PrimaryDoubleClick { get; private set; }

    public bool SecondaryPush { get; private set; }

    public bool SecondaryDown { get; private set; }

    public bool SecondaryClick { get; private set; }

    public bool SecondaryDoubleClick { get; private set; }

    public bool MiddlePush { get; private set; }

    public bool MiddleDown { get; private set; }

    public bool MiddleClick { get; private set; }

    public bool MiddleDoubleClick { get; private set; }

    /// <summary>The topmost visual under the cursor that takes input or has a handler.</summary>
    public GraphicalUiElement? VisualOver { get; internal set; }

    internal void Update(MouseState mouse, double now)
    {
        (XChange, YChange, X, Y) = (mouse.X - X, mouse.Y - Y, mouse.X, mouse.Y);
        ScrollWheelChange = (mouse.ScrollWheelValue - _wheel) / 120;
        _wheel += ScrollWheelChange * 120;
        (PrimaryPush, PrimaryDown, PrimaryClick, PrimaryDoubleClick) = Button(0, mouse.LeftButton, now);
        (SecondaryPush, SecondaryDown, SecondaryClick, SecondaryDoubleClick) = Button(1, mouse.RightButton, now);
        (MiddlePush, MiddleDown, MiddleClick, MiddleDoubleClick) = Button(2, mouse.MiddleButton, now);
    }

    /// <summary>Push on the frame it goes down, Click on the frame it comes up; a click within 0.4 s
    /// of the previous one is also a double click.</summary>
    private (bool Push, bool Down, bool Click, bool DoubleClick) Button(int index, ButtonState state, double now)
    {
        bool down = state == ButtonState.Pressed, was = _down[index];
        _down[index] = down;
        bool click = was && !down, doubleClick = click && _lastClick[index] >= 0 && now - _lastClick[index] < 0.4;
        if (click)
            _lastClick[index] = doubleClick ? -1 : now;
        return (down && !was, down, click, doubleClick);
    }
}

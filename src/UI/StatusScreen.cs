/*
 * Shows a small status panel near the top of the window with an optional Retry and Sign out row,
 * and passes their clicks on through RetryRequested and SignOutRequested. Show sets the text,
 * toggles the buttons and resizes the panel, attaching it on first use; Hide detaches it, and
 * _attached makes repeated calls to either harmless.
 */
using Gum.Forms;
using Gum.Forms.Controls;
using Gum.GueDeriving;
using Gum.Wireframe;
using RenderingLibrary;
using XnaColor = Microsoft.Xna.Framework.Color;

namespace GClient.UI;

/// <summary>Tiny pre-login status panel — a status line with an optional Retry / Sign out row.</summary>
public sealed class StatusScreen
{
    private const int ColumnWidth = 420;

    private readonly Panel _root;
    private readonly Label _status;
    private readonly Button _retry;
    private readonly Button _signOut;
    private bool _attached;

    public event Action? RetryRequested;

    public event Action? SignOutRequested;

    public StatusScreen()
    {
        _root = new Panel { Name = "statusRoot", Width = ColumnWidth, Height = 190 };
        _root.Anchor(Anchor.Top);
        _root.Y = 40f;

        var background = new RectangleRuntime(invisible: true)
        {
            IsFilled = true,
            FillColor = new XnaColor(24, 28, 38, 230)
        };
        background.Dock(Dock.Fill);
        _root.AddChild(background);

        // The label spans 420 - 32 = 388 px, leaving a 16 px margin on each side.
        _status = new Label { Width = ColumnWidth - 32, X = 16f, Y = 16f };
        _retry = new Button { Width = 180, Text = "Retry", X = 16f, Y = 110f };
        // Sign out starts at 16 + 180 + 28 = 224, so its right edge at 404 leaves the same 16 px
        // margin as the left side.
        _signOut = new Button { Width = 180, Text = "Sign out", X = 224f, Y = 110f };

        _root.AddChild(_status);
        _root.AddChild(_retry);
        _root.AddChild(_signOut);

        _retry.Click += (_, _) => RetryRequested?.Invoke();
        _signOut.Click += (_, _) => SignOutRequested?.Invoke();
    }

    public void Show(string status, bool showActions)
    {
        _status.Text = status;
        _retry.IsVisible = showActions;
        _signOut.IsVisible = showActions;
        // The buttons sit at Y=110, so the panel keeps 190 px when they show and shrinks to 100
        // px, just the status area, when they are hidden.
        _root.Height = showActions ? 190 : 100;
        if (!_attached)
        {
            _root.AddToRoot();
            _attached = true;
        }
    }

    public void Hide()
    {
        if (_attached)
        {
            _root.RemoveFromRoot();
            _attached = false;
        }
    }
}

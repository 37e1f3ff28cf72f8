using Gum.Forms.Controls;
using GShared.Networking.Packets;

namespace GClient.UI;

/// <summary>
/// Enter-to-talk input: a hidden strip that only exists while the player is typing. Its presence in
/// the root is what routes keystrokes to the box; closing removes it entirely so the game's own
/// keyboard reads (movement, door prompts) resume the moment it closes.
/// </summary>
public sealed class ChatBar
{
    /// <summary>
    /// Sizes are in UI pixels; the bar sits Margin pixels above the bottom edge of the window.
    /// </summary>
    private const int BarWidth = 600;
    private const int BarHeight = 34;
    private const int Margin = 8;

    private readonly TextBox _box;
    private bool _attached;

    /// <summary>True while the bar is attached to the root and taking input.</summary>
    public bool IsOpen => _attached;

    /// <summary>Raised with the sanitized text when the bar is submitted.</summary>
    public event Action<string> Submitted;

    public ChatBar()
    {
        _box = new TextBox
        {
            Name = "chatBar",
            Width = BarWidth,
            Height = BarHeight,
            Placeholder = "Press Enter to chat",
        };
        _box.Anchor(Gum.Wireframe.Anchor.Bottom);
        _box.Y = -Margin;
    }

    public void Open()
    {
        // Open on an already-open bar only clears the text and refocuses, rather than adding it to
        // the root twice.
        if (!_attached)
        {
            _box.AddToRoot();
            _attached = true;
        }
        _box.Text = "";
        _box.IsFocused = true;
    }

    public void Close()
    {
        // Focus is dropped before removal so the box stops taking keystrokes even when it was
        // never attached.
        _box.IsFocused = false;
        if (_attached)
        {
            _box.RemoveFromRoot();
            _attached = false;
        }
    }

    public void Submit()
    {
        string text = ChatText.Sanitize(_box.Text);
        // Text is read and sanitized before Close, and Close runs before Submitted, so handlers
        // see the bar already closed and may reopen it.
        Close();
        Submitted?.Invoke(text);
    }
}

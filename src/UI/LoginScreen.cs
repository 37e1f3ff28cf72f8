/*
 * Builds a full-window login and sign-up form with Gum controls and hands validated input to the
 * host through events. The constructor creates, adds and anchors the controls, wires the buttons,
 * and calls ApplyMode, which sets texts and row visibility for the current mode and then calls
 * Relayout to stack the rows. Submit checks the fields and raises LoginSubmitted or
 * SignupSubmitted. The host then drives the form with SetBusy, SetStatus and SetUpdate, while Show
 * and Hide attach and detach the root panel. The _busy flag blocks submitting and mode switching
 * while it is set.
 */
using Gum.Forms;
using Gum.Forms.Controls;
using Gum.GueDeriving;
using Gum.Wireframe;
using RenderingLibrary;
using XnaColor = Microsoft.Xna.Framework.Color;

namespace GClient.UI;

/// <summary>Pre-login screen rendered with Gum forms — email/password + a Log in / Create
/// account toggle that adds/removes the account-name row.</summary>
public sealed class LoginScreen
{
    /// <summary>
    /// Shared width in pixels of every row, so all controls line up in one column.
    /// </summary>
    private const int ColumnWidth = 320;

    private readonly Panel _root;
    private readonly Label _title;
    private readonly TextBox _email;
    private readonly TextBox _accountName;
    private readonly PasswordBox _password;
    private readonly CheckBox _rememberMe;
    private readonly Button _submit;
    private readonly Button _toggleMode;
    private readonly Label _status;
    // The updater banner: a status line and an action button (hidden by default).
    private readonly Label _updateLabel;
    private readonly Button _updateButton;

    /// <summary>
    /// True while the form is in create-account mode; only the toggle button flips it, and
    /// ApplyMode, Relayout and Submit read it.
    /// </summary>
    private bool _signupMode;
    /// <summary>
    /// Set by SetBusy; while true, Submit and the mode toggle return without acting.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Tracks whether _root is on the Gum root, so Show and Hide add or remove it at most once.
    /// </summary>
    private bool _attached;

    /// <summary>(email, password, remember) — raised on a valid submit.</summary>
    public event Action<string, string, bool>? LoginSubmitted;

    /// <summary>(email, accountName, password, remember) — raised on a valid submit.</summary>
    public event Action<string, string, string, bool>? SignupSubmitted;

    /// <summary>The updater button was clicked.</summary>
    public event Action? UpdateRequested;

    public LoginScreen()
    {
        _root = new Panel { Name = "loginRoot" };
        // The root fills the whole window so the background rectangle docked into it covers
        // everything behind the form.
        _root.Dock(Dock.Fill);

        var background = new RectangleRuntime(invisible: true)
        {
            IsFilled = true,
            FillColor = new XnaColor(24, 28, 38)
        };
        background.Dock(Dock.Fill);
        _root.AddChild(background);

        _title = new Label { Width = ColumnWidth };
        // The title is drawn at double scale only when its text component is a TextRuntime;
        // otherwise it keeps the default size.
        var titleText = _title.TextComponent as TextRuntime;
        if (titleText is not null)
        {
            titleText.FontScale = 2f;
        }

        _email = new TextBox { Width = ColumnWidth, Placeholder = "Email" };
        _accountName = new TextBox { Width = ColumnWidth, Placeholder = "Account name (3-20: A-Z, 0-9, _)" };
        _password = new PasswordBox { Width = ColumnWidth, Placeholder = "Password" };
        _rememberMe = new CheckBox { Width = ColumnWidth, Text = "Remember me" };
        _submit = new Button { Width = ColumnWidth };
        _toggleMode = new Button { Width = ColumnWidth };
        _status = new Label { Width = ColumnWidth };
        if (_status.TextComponent is TextRuntime statusText)
        {
            statusText.Color = new XnaColor(235, 120, 110);
        }
        // The banner rows have fixed Y values near the top and Relayout never moves them, since
        // the form rows start at 180.
        _updateLabel = new Label { Width = ColumnWidth, Y = 40f, IsVisible = false };
        if (_updateLabel.TextComponent is TextRuntime updateText)
        {
            updateText.Color = new XnaColor(240, 200, 110);
        }

        _updateButton = new Button { Width = ColumnWidth, Y = 100f, Text = "Update now", IsVisible = false };
        _updateButton.Click += (_, _) => UpdateRequested?.Invoke();

        _root.AddChild(_title);
        _root.AddChild(_email);
        _root.AddChild(_accountName);
        _root.AddChild(_password);
        _root.AddChild(_rememberMe);
        _root.AddChild(_submit);
        _root.AddChild(_status);
        _root.AddChild(_toggleMode);
        _root.AddChild(_updateLabel);
        _root.AddChild(_updateButton);

        // Anchoring every row to the top makes the Y values set here and in Relayout offsets from
        // the top of the root.
        foreach (var element in new FrameworkElement[]
                 {
                     _title, _email, _accountName, _password, _rememberMe, _submit, _status, _toggleMode,
                     _updateLabel, _updateButton,
                 })
        {
            element.Anchor(Anchor.Top);
        }

        _submit.Click += (_, _) => Submit();
        // Switching modes is ignored while busy, and the status line is cleared so a message from
        // the other mode does not linger.
        _toggleMode.Click += (_, _) =>
        {
            if (_busy)
            {
                return;
            }

            _signupMode = !_signupMode;
            _status.Text = "";
            ApplyMode();
        };

        // Sets the initial log-in texts and row positions before the form is first shown.
        ApplyMode();
    }

    /// <summary>
    /// A null IsChecked counts as not remembered.
    /// </summary>
    public bool RememberMe => _rememberMe.IsChecked ?? false;

    /// <summary>Attach the form, set the status line, and pre-fill the remembered email.</summary>
    public void Show(string prefillEmail = "", string status = "")
    {
        // The remembered email fills the box only when it is empty, so text the user already typed
        // survives repeated Show calls.
        if (prefillEmail.Length > 0 && string.IsNullOrEmpty(_email.Text))
        {
            _email.Text = prefillEmail;
        }

        _status.Text = status;
        // Re-enables the inputs; with busy false and no status given, SetBusy leaves the status
        // just set above untouched.
        SetBusy(false);
        if (!_attached)
        {
            _root.AddToRoot();
            _attached = true;
        }

        // Debug: dump resolved layout bounds.
        if (Environment.GetEnvironmentVariable("GCLIENT_DEBUG_UI") == "1")
        {
            foreach (var (name, element) in new (string, FrameworkElement)[]
                     { ("email", _email), ("account", _accountName), ("password", _password),
                       ("remember", _rememberMe), ("submit", _submit), ("toggle", _toggleMode) })
            {
                Console.WriteLine($"[ui] {name}: x={element.AbsoluteLeft} y={element.AbsoluteTop} w={element.ActualWidth} h={element.ActualHeight}");
            }
        }
    }

    public void Hide()
    {
        // Focus is cleared on all three inputs before the root is detached, so none stays focused
        // while the form is off screen.
        _email.IsFocused = false;
        _accountName.IsFocused = false;
        _password.IsFocused = false;
        if (_attached)
        {
            _root.RemoveFromRoot();
            _attached = false;
        }
    }

    public void SetStatus(string message) => _status.Text = message;

    public void SetBusy(bool busy, string status = "")
    {
        _busy = busy;
        // The status is replaced when a message is given or when going busy, which blanks it if
        // none is given; SetBusy(false) with no message keeps the current text, such as an error
        // the host set.
        if (status.Length > 0 || busy)
        {
            _status.Text = status;
        }

        _email.IsEnabled = !busy;
        _accountName.IsEnabled = !busy;
        _password.IsEnabled = !busy;
        _rememberMe.IsEnabled = !busy;
        _submit.IsEnabled = !busy;
        _toggleMode.IsEnabled = !busy;
    }

    /// <summary>Show the updater banner (null text = hidden), optionally with the
    /// action button.</summary>
    public void SetUpdate(
        string? text,
        bool showDownload = false,
        bool enableDownload = true,
        string downloadLabel = "Update now")
    {
        _updateLabel.IsVisible = text is not null;
        _updateLabel.Text = text ?? "";
        // The button shows only along with the label, so a null text hides both whatever
        // showDownload says.
        _updateButton.IsVisible = text is not null && showDownload;
        _updateButton.IsEnabled = enableDownload;
        _updateButton.Text = downloadLabel;
    }

    public void SetRememberMe(bool remember) => _rememberMe.IsChecked = remember;

    private void ApplyMode()
    {
        _title.Text = _signupMode ? "Create account" : "Log in";
        _submit.Text = _signupMode ? "Create account" : "Log in";
        _toggleMode.Text = _signupMode ? "Back to log in" : "Create an account";
        // The account-name row shows only when signing up and the remember-me row only when
        // logging in; Relayout reserves space just for the visible one.
        _accountName.IsVisible = _signupMode;
        _rememberMe.IsVisible = !_signupMode;
        Relayout();
    }

    /// <summary>Stack the visible rows vertically with explicit Y positions.</summary>
    private void Relayout()
    {
        // Rows stack from y=180 with fixed gaps. Log-in mode gives title 180, email 250, password
        // 302, remember 354, submit 398, status 464, toggle 524. Sign-up mode puts account name at
        // 302, so password moves to 354, submit to 406, status to 472 and toggle to 532.
        float y = 180f;
        _title.Y = y;
        y += 70f;
        _email.Y = y;
        y += 52f;
        if (_signupMode)
        {
            _accountName.Y = y;
            y += 52f;
        }

        _password.Y = y;
        y += 52f;
        if (!_signupMode)
        {
            _rememberMe.Y = y;
            y += 44f;
        }

        _submit.Y = y;
        y += 66f;
        _status.Y = y;
        y += 60f;
        _toggleMode.Y = y;
    }

    /// <summary>
    /// Matches the whole string, which must be 3 to 20 ASCII letters, digits or underscores; "ab"
    /// and "a-b" fail, "Player_01" passes.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AccountNameRegex =
        new("^[A-Za-z0-9_]{3,20}$");

    private void Submit()
    {
        if (_busy)
        {
            return;
        }

        // Email and account name are trimmed but the password is taken as typed, so leading or
        // trailing spaces count toward its length.
        var email = (_email.Text ?? "").Trim();
        var accountName = (_accountName.Text ?? "").Trim();
        var password = _password.Password ?? "";

        // Basic client-side validation.
        if (email.Length == 0 || !email.Contains('@'))
        {
            // Any non-empty text containing '@' passes this check, for example "a@b".
            _status.Text = "Enter a valid email address.";
            return;
        }

        // Checks run in the order email, account name (sign-up only), password; the first failure
        // sets the status and returns, so only one message shows at a time.
        if (_signupMode && !AccountNameRegex.IsMatch(accountName))
        {
            _status.Text = "Account name must be 3-20 characters: letters, digits, underscore.";
            return;
        }

        // Sign-up needs 8 to 128 characters, so lengths 7 and 129 fail; log-in only needs a
        // non-empty password.
        if (_signupMode
            ? password.Length is < 8 or > 128
            : password.Length == 0)
        {
            _status.Text = _signupMode ? "Password must be 8-128 characters." : "Enter your password.";
            return;
        }

        // The status is cleared before the event is raised, so a handler can set its own message,
        // for example through SetBusy.
        var remember = RememberMe;
        _status.Text = "";
        if (_signupMode)
        {
            SignupSubmitted?.Invoke(email, accountName, password, remember);
        }
        else
        {
            LoginSubmitted?.Invoke(email, password, remember);
        }
    }
}

/*
 * Tests the login form without rendering it: its private text boxes, buttons and status label are
 * reached by reflection, and a press is simulated by invoking the delegate stored in Button's
 * private Click field. The form's LoginSubmitted and SignupSubmitted events are logged as strings
 * in _raised. Each test reads the status line after a submit; an empty status goes together with
 * an accepted form and a raised event.
 */
using System.Reflection;
using GClient.UI;
using Gum.Forms.Controls;

namespace GClient.Tests;

/// <summary>The login form's own rules, driven by filling its fields and firing its buttons' Click
/// handlers as a mouse click would.</summary>
public sealed class LoginScreenTests
{
    private readonly LoginScreen _screen = new();
    private readonly List<string> _raised = [];

    public LoginScreenTests()
    {
        _screen.LoginSubmitted += (email, password, remember) => _raised.Add($"login {email} {password} {remember}");
        _screen.SignupSubmitted += (email, account, password, remember) => _raised.Add($"signup {email} {account} {password} {remember}");
    }

    private T Field<T>(string name) =>
        (T)typeof(LoginScreen).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_screen)!;

    private void Click(string button)
    {
        var control = Field<Button>(button);
        ((EventHandler)typeof(Button).GetField("Click", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(control)!)(control, EventArgs.Empty);
    }

    /// <summary>Fills the form, presses submit and returns the status line.</summary>
    private string Submit(string email, string password, string account = "")
    {
        Field<TextBox>("_email").Text = email;
        // The account box is filled even in login mode; login ignores it, as the raised lines
        // show.
        Field<TextBox>("_accountName").Text = account;
        Field<PasswordBox>("_password").Password = password;
        Click("_submit");
        return Field<Label>("_status").Text;
    }

    [Fact]
    public void LoginRefusesAMissingEmailOrPasswordAndSubmitsTrimmedValues()
    {
        Assert.Equal("Enter a valid email address.", Submit("", "secret"));
        Assert.Equal("Enter a valid email address.", Submit("bob.example.org", "secret"));
        Assert.Equal("Enter your password.", Submit("bob@example.org", ""));
        _screen.SetRememberMe(true);
        // The email is trimmed but the password keeps its spaces: the raised line has two spaces
        // on each side of pw.
        Assert.Equal("", Submit(" bob@example.org ", " pw "));
        Assert.Equal(["login bob@example.org  pw  True"], _raised);
    }

    [Fact]
    public void SignupModeChecksAccountNameAndPasswordLength()
    {
        Click("_toggleMode");
        // 'ab' is under 3 characters and 'bad name' contains a space; 'short' has 5 characters,
        // below the minimum of 8.
        Assert.Equal("Account name must be 3-20 characters: letters, digits, underscore.", Submit("a@b.c", "longenough", "ab"));
        Assert.Equal("Account name must be 3-20 characters: letters, digits, underscore.", Submit("a@b.c", "longenough", "bad name"));
        Assert.Equal("Password must be 8-128 characters.", Submit("a@b.c", "short", "Good_1"));
        Assert.Equal("", Submit("a@b.c", "longenough", " Good_1 "));
        // The account name is trimmed in signup, and remember is False because nothing set it on
        // this screen, which xUnit creates fresh for each test.
        Assert.Equal(["signup a@b.c Good_1 longenough False"], _raised);
    }

    [Fact]
    public void BusyBlocksSubmitAndModeToggle()
    {
        _screen.SetBusy(true, "Logging in…");
        Assert.False(Field<Button>("_submit").IsEnabled);
        // This click is ignored while busy: the later submit still raises a login, not a signup.
        Click("_toggleMode");
        // While busy, a submit leaves the busy message in place and raises nothing.
        Assert.Equal("Logging in…", Submit("bob@example.org", "secret"));
        Assert.Empty(_raised);
        _screen.SetBusy(false);
        Submit("bob@example.org", "secret");
        Assert.Equal(["login bob@example.org secret False"], _raised);
    }
}

using GClient.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.Scenes;

// The pane between connecting screens: shows a status line, optionally with
// Retry / Sign-out actions. Session keeps owning the reconnect decision:
// RequestRetry reconnects from here; RequestSignOut returns to the login screen.
public sealed class ConnectingScene(SceneContext ctx, string status, bool canRetry = false) : Scene(ctx)
{
    private readonly string _status = status;
    private readonly bool _showActions = canRetry;
    private StatusScreen _screen = null!;

    public override void Enter()
    {
        _screen = new StatusScreen();
        // Retry and sign-out are forwarded to Session, which decides what happens next; this scene
        // only relays the button presses.
        _screen.RetryRequested += Ctx.Session.RequestRetry;
        _screen.SignOutRequested += () => Ctx.Session.RequestSignOut("Signed out.");
        _screen.Show(_status, _showActions);
    }

    /// <summary>
    /// Exit assumes Enter has already created the screen, since _screen is null until then.
    /// </summary>
    public override void Exit() => _screen.Hide();

    public override void Update(GameTime gameTime)
    {
    }

    public override void Draw(SpriteBatch spriteBatch)
    {
    }
}

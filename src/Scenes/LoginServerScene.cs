/*
 * Scene for the LoginServer state with no behaviour of its own: entering, leaving, updating and
 * drawing all do nothing, so it shows nothing.
 */
namespace GClient.Scenes;

using GClient.Networking;
using GClient.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Game scene for the LoginServer state.
/// </summary>
public sealed class LoginServerScene : Scene
{
    public LoginServerScene(SceneContext ctx)
        : base(ctx)
    {
    }

    public override void Enter()
    {
    }

    public override void Exit()
    {
    }

    public override void Update(GameTime gameTime)
    {
    }

    public override void Draw(SpriteBatch spriteBatch)
    {
    }
}

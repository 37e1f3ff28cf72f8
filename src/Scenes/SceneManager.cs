namespace GClient.Scenes;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>Owns the active scene and drives its lifecycle across transitions.</summary>
public sealed class SceneManager
{
    public Scene? Current { get; private set; }

    /// <summary>Switches to <paramref name="next"/>, exiting then entering the scenes.</summary>
    public void Switch(Scene next)
    {
        // The old scene exits before the new one enters, so a scene never sees another's screen
        // still bound; on the first switch there is nothing to exit.
        Current?.Exit();
        // Current is set before Enter so anything Enter triggers already sees the new scene as
        // current.
        Current = next;
        next.Enter();
    }

    public void Update(GameTime gameTime) => Current?.Update(gameTime);

    public void Draw(SpriteBatch spriteBatch) => Current?.Draw(spriteBatch);
}

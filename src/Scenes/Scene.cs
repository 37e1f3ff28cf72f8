namespace GClient.Scenes;

using GClient.Networking;
using GClient.Session;
using GClient.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Shared dependencies handed to every scene, so scenes can reach the connection,
/// settings, and service layers without knowing how they were wired up.
/// </summary>
public sealed class SceneContext
{
    public required Game1 Game { get; init; }
    public required NetworkClient Network { get; init; }
    public required ClientSettings Settings { get; init; }
    public required AuthService Auth { get; init; }
    public required ServerListService ServerList { get; init; }
    public required SocialClient Social { get; init; }
    public required GuiManager Gui { get; init; }
    public required ClientSession Session { get; init; }
    public required SceneManager Scenes { get; init; }
    public required UpdateService Updates { get; init; }

    /// <summary>
    /// Marshals work onto the game (render) thread. Service and network code run
    /// on worker threads, so anything that touches GUI or scene state must be
    /// queued through this instead of being read/written off-thread.
    /// </summary>
    public required Action<Action> RunOnMainThread { get; init; }
}

/// <summary>One unit of UI state (login, loading, in-game, ...) the game can switch between.</summary>
public abstract class Scene
{
    protected SceneContext Ctx { get; }

    /// <summary>
    /// The context is kept for the scene's lifetime and exposed to subclasses as Ctx.
    /// </summary>
    protected Scene(SceneContext ctx)
    {
        Ctx = ctx;
    }

    /// <summary>
    /// Called when this scene becomes the active scene. This is where the screen
    /// is shown and bindings are wired.
    /// </summary>
    public abstract void Enter();

    /// <summary>Called when switching away from this scene.</summary>
    public abstract void Exit();

    /// <summary>Per-tick logic. Event-driven scenes may do little or nothing here.</summary>
    public abstract void Update(GameTime gameTime);

    /// <summary>Drawing hook. Most scenes render through Gum, so this may be empty.</summary>
    public abstract void Draw(SpriteBatch spriteBatch);

    /// <summary>
    /// Transform the scene's game world is drawn through. <see cref="Matrix.Identity"/> draws in pixel space.
    /// </summary>
    public virtual Matrix WorldTransform => Matrix.Identity;

    /// <summary>
    /// Draws this scene's screen-space overlays. Draws nothing by default.
    /// </summary>
    public virtual void DrawScreen(SpriteBatch spriteBatch)
    {
    }
}

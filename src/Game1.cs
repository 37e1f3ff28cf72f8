using System.Collections.Concurrent;
using GClient.Networking;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Gum.Wireframe;
using Gum.Forms;
using KernSmith.Gum;
using GClient.Rendering;
using GClient.Scenes;
using GClient.Session;
using GClient.UI;
using Console = System.Console;

namespace GClient;

public class Game1 : Game
{
    private GraphicsDeviceManager _graphics;
    private SpriteBatch _spriteBatch;
    private GuiManager _gui;
    private ClientSettings _settings;
    private AuthService _auth;
    private ServerListService _serverList;
    private UpdateService _updates;
    private SocialClient _social;
    private SceneManager _scenes;
    private ClientSession _session;
    private bool _applyingResize;

    // GCLIENT_SNAPSHOT_DIR enables the screenshot tool: F10 writes the current backbuffer as a
    // PNG there.
    private static readonly string SnapshotDir = Environment.GetEnvironmentVariable("GCLIENT_SNAPSHOT_DIR") ?? "";
    /// <summary>
    /// Tracks the previous frame's F10 state so holding the key yields one snapshot rather than one
    /// per frame.
    /// </summary>
    private bool _snapshotKeyHeld;
    private bool _snapshotPending;
    private int _snapshotIndex;

    private readonly ConcurrentQueue<Action> _mainThreadActions = new();

    public NetworkClient Network { get; private set; }
    public static Game1 Instance { get; private set; }

    public Game1()
    {
        _graphics = new GraphicsDeviceManager(this);

        // The client starts at 1280x720. The window stays resizable.
        _graphics.PreferredBackBufferWidth = 1280;
        _graphics.PreferredBackBufferHeight = 720;
        Window.Title = "Mytharyn";
        Window.AllowUserResizing = true;
        // A player's drag-resize is adopted as the new back buffer size, so the client renders
        // at the window's actual size instead of being stretched.
        Window.ClientSizeChanged += OnClientSizeChanged;
        Content.RootDirectory = "Content";
        IsMouseVisible = true;

        Instance = this;
    }

    // Adopt the new client bounds as the back buffer size. ApplyChanges raises this event
    // again, which the _applyingResize guard ignores.
    private void OnClientSizeChanged(object sender, EventArgs e)
    {
        // ApplyChanges raises ClientSizeChanged again; without this guard the handler would
        // re-enter itself.
        if (_applyingResize) return;
        var bounds = Window.ClientBounds;
        // Minimizing can report a zero-sized client area, which cannot become a back buffer.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        _applyingResize = true;
        _graphics.PreferredBackBufferWidth = bounds.Width;
        _graphics.PreferredBackBufferHeight = bounds.Height;
        _graphics.ApplyChanges();
        _applyingResize = false;
    }

    protected override void Initialize()
    {
        Gum.GumService.Default.Initialize(this, DefaultVisualsVersion.V2);
        Gum.GumService.Default.EnableExpandToWindow();
        // The world overlay layer must exist before any scene creates chat bubbles that attach to
        // it.
        ChatBubble.WorldOverlayLayer = Gum.GumService.Default.SystemManagers.Renderer.AddLayer();

        // KernSmith rasterizes the fonts Gum text uses.
        Gum.Wireframe.CustomSetPropertyOnRenderable.InMemoryFontCreator = new KernSmithFontCreator(GraphicsDevice);

        // Content/Fonts holds Open Sans, registered under one family with a face per style. A
        // face that fails to register is logged and skipped.
        foreach (var (style, file) in new[]
        {
            (null as string, "OpenSans-Regular.ttf"),
            ("Bold", "OpenSans-Bold.ttf"),
            ("Italic", "OpenSans-Italic.ttf"),
            ("Bold Italic", "OpenSans-BoldItalic.ttf"),
        })
        {
            try { KernSmithFontCreator.RegisterFont("opensans", Path.Join(AppContext.BaseDirectory, "Content", "Fonts", file), style); }
            catch (Exception e) { Console.WriteLine($"[content] font '{file}' failed to register: {e.Message}"); }
        }

        _gui = new GuiManager();
        // Settings must be loaded before any service, since each one takes its URL from them.
        _settings = ClientSettings.Load();
        _auth = new AuthService(_settings.AuthUrl);
        _serverList = new ServerListService(_settings.ListerUrl);
        // GCLIENT_UPDATES forces the updater on/off for local testing in either direction.
        var overrideUpdates = Environment.GetEnvironmentVariable("GCLIENT_UPDATES") ?? "";
        _updates = new UpdateService(_settings.UpdateUrl,
            overrideUpdates.Length > 0 ? overrideUpdates == "1" : _settings.IsRelease);
        Console.WriteLine($"[update] GClient {UpdateService.CurrentVersion} ({UpdateService.Rid}), updates {(_updates.Enabled ? "on" : "off")}.");
        // Social callbacks arrive on other threads and are queued to run inside Update on the game
        // thread.
        _social = new SocialClient(_settings.SocialUrl, _mainThreadActions.Enqueue);
        Network = new NetworkClient(Path.Join(ClientSettings.DataDir, "cache"));
        Network.ChatReceived += (player, text) => Console.WriteLine($"[chat] {player}: {text}");
        _gui.AssetResolver = (name, category, cb) => Network.Assets.Request(name, category, cb);
        var systemGui = new GuiManager();

        _session = new ClientSession(Network, _settings, _serverList, _social, systemGui, _mainThreadActions.Enqueue);
        _scenes = new SceneManager();
        var ctx = new SceneContext
        {
            Game = this,
            Network = Network,
            Settings = _settings,
            Auth = _auth,
            ServerList = _serverList,
            Social = _social,
            Gui = _gui,
            Session = _session,
            Scenes = _scenes,
            Updates = _updates,
            RunOnMainThread = _mainThreadActions.Enqueue,
        };
        // Attach runs after the context is complete, so the session sees every service including
        // Scenes.
        _session.Attach(ctx);

        // Scenes are switched only after the session is attached, so the login scene can use it
        // right away.
        _scenes.Switch(new LoginScene(ctx, ""));

        base.Initialize();
    }

    protected override void LoadContent()
    {
        _spriteBatch = new SpriteBatch(GraphicsDevice);
        try { NameTag.Font = Content.Load<SpriteFont>("Fonts/NameTagFont"); }
        catch (Exception e) { Console.WriteLine($"[content] name-tag font failed to load: {e.Message}"); }
        // Script label and screen drawing take their font faces from this cache. The faces are
        // the same Open Sans the UI draws with, so script text matches the rest of the client.
        // A face that fails to register is logged and skipped.
        var scriptFonts = new ScriptFontCache(GraphicsDevice);
        foreach (var (bold, italic, file) in new[]
        {
            (false, false, "OpenSans-Regular.ttf"),
            (true, false, "OpenSans-Bold.ttf"),
            (false, true, "OpenSans-Italic.ttf"),
            (true, true, "OpenSans-BoldItalic.ttf"),
        })
        {
            try { scriptFonts.RegisterFace("", bold, italic, Path.Join(AppContext.BaseDirectory, "Content", "Fonts", file)); }
            catch (Exception e) { Console.WriteLine($"[content] script font '{file}' failed to register: {e.Message}"); }
        }
        ScriptImageManager.FontCache = scriptFonts;
        base.LoadContent();
    }

    protected override void Update(GameTime gameTime)
    {
        if (Microsoft.Xna.Framework.Input.GamePad.GetState(Microsoft.Xna.Framework.PlayerIndex.One).Buttons.Back == Microsoft.Xna.Framework.Input.ButtonState.Pressed
            || Microsoft.Xna.Framework.Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Escape))
        {
            Exit();
        }

        if (SnapshotDir.Length > 0)
        {
            // One snapshot per key press, taken at the end of the next Draw.
            var held = Microsoft.Xna.Framework.Input.Keyboard.GetState().IsKeyDown(Microsoft.Xna.Framework.Input.Keys.F10);
            if (held && !_snapshotKeyHeld) _snapshotPending = true;
            _snapshotKeyHeld = held;
        }

        Gum.GumService.Default.Update(gameTime);

        // Drains every queued action each frame, including ones enqueued by earlier actions in the
        // same drain.
        while (_mainThreadActions.TryDequeue(out var action))
            action();

        // Queued actions run before the network and scenes update, so their effects are visible in
        // this frame's update.
        Network.Update();
        _scenes.Update(gameTime);
        _session.Update(gameTime);
        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        _gui.UpdateActors(dt);
        _session.SystemGui.UpdateActors(dt);

        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        // GUI actors render into their own targets first; doing this after Clear would switch
        // render targets and lose the cleared back buffer.
        _gui.RenderActors(_spriteBatch);
        _session.SystemGui.RenderActors(_spriteBatch);

        GraphicsDevice.Clear(Color.Black);

        _spriteBatch.Begin(samplerState: SamplerState.PointClamp,
                           transformMatrix: _scenes.Current?.WorldTransform ?? Matrix.Identity);
        _scenes.Draw(_spriteBatch);
        _spriteBatch.End();

        // World space labels (speech bubbles + their im_text fragments) live on a
        // layer the engine does not draw from itself, so they share the world
        // camera and the scene that created a label is the one that sees it.
        var managers = Gum.GumService.Default.SystemManagers;
        if (ChatBubble.WorldOverlayLayer is { } worldLayer)
            managers.Draw(worldLayer);

        // Screen coordinates: script GUI actors and HUD widgets draw at 1:1 window pixels and
        // never move when the zone upscales.
        _spriteBatch.Begin(samplerState: SamplerState.PointClamp);
        _scenes.Current?.DrawScreen(_spriteBatch);
        _spriteBatch.End();

        // The main Gum layer draws last so UI controls sit over both world and screen drawing.
        managers.Draw(managers.Renderer.MainLayer);

        // The capture runs after every layer is drawn and before present, so the PNG matches what
        // the player sees.
        if (_snapshotPending)
        {
            _snapshotPending = false;
            try
            {
                int w = GraphicsDevice.PresentationParameters.BackBufferWidth;
                int h = GraphicsDevice.PresentationParameters.BackBufferHeight;
                var pixels = new Color[w * h];
                GraphicsDevice.GetBackBufferData(pixels);
                using var tex = new Texture2D(GraphicsDevice, w, h);
                tex.SetData(pixels);
                // The index restarts at zero each run, so earlier snapshots with the same name are
                // overwritten.
                string path = Path.Join(SnapshotDir, $"snapshot-{_snapshotIndex++}.png");
                using var fs = File.Create(path);
                tex.SaveAsPng(fs, w, h);
                Console.WriteLine($"[snapshot] {path}");
            }
            catch (Exception e) { Console.WriteLine($"[snapshot] failed: {e.Message}"); }
        }

        base.Draw(gameTime);
    }

    protected override void OnExiting(object sender, ExitingEventArgs args)
    {
        // Each step is null-conditional because exiting can happen before Initialize has created
        // these objects.
        _scenes?.Current?.Exit();
        _session?.Shutdown();
        Network?.Dispose();
        base.OnExiting(sender, args);
    }
}

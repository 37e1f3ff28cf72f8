using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.ClearScript;
using Gum;
using Gum.DataTypes;
using Gum.DataTypes.Variables;
using Gum.Forms;
using Gum.Forms.Controls;
using Gum.Forms.DefaultVisuals.V3;
using Gum.Forms.DefaultVisuals.V3.Styling;
using Gum.GueDeriving;
using Gum.Managers;
using Gum.Wireframe;
using GClient.Animations;
using GClient.Scripting;
using GShared.Networking;
using GShared.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GClient.UI;

/// <summary>
/// Scripted GUI over Gum: the JS surface calls <see cref="Create"/> / <see cref="Set"/> /
/// <see cref="Destroy"/>, and user actions (clicks, text edits, listened pointer and key events)
/// come back through <see cref="DrainEvents"/>. Handles are plain names and unknown ones are no-ops.
/// <para>
/// Control kinds: <c>window</c>, <c>panel</c> (plain container), <c>button</c>, <c>label</c>,
/// <c>textedit</c> and <c>password</c> (Gum's TextBox/PasswordBox), <c>scroll</c>,
/// <c>image</c> (a sprite) and <c>stretch</c> (a clipped frame whose content scales to a virtual
/// size). They nest under a parent via <c>set("parent", …)</c> as Gum children, so they move and
/// clip with it.
/// </para>
/// Sizes and positions are in design units: a child's factors come from its parent's child space,
/// and an image's own scale multiplies its size.
/// <para>
/// Controls are tracked by name, so destroying everything at disconnect is one call.
/// </para>
/// </summary>
public sealed partial class GuiManager
{
    /// <summary>Resolves an asset name (an <c>image:</c> texture, or a <c>skin:</c>) to its local path,
    /// downloading it if needed, and calls back with null when it can't be found. The callback may
    /// fire later — when a download finishes — so the control's texture is set asynchronously.</summary>
    public Action<string, AssetCategory, Action<string?>>? AssetResolver { get; set; }

    /// <summary>
    /// Succeeds only for an asset already resolved by a finished load; a name still downloading, or
    /// whose load failed, reads as not loaded.
    /// </summary>
    private bool TryGetLoadedTexture(string assetName, out Texture2D? texture)
    {
        texture = null;
        return _resolvedAssets.TryGetValue(assetName, out var path) && _textures.TryGetValue(path, out texture);
    }

    /// <summary>Whether a text input owns keyboard focus.</summary>
    public bool TextInputFocused => InteractiveGue.CurrentInputReceiver is not null;

    /// <summary>Room reserved inside a scroll control's clip area for its scrollbars.</summary>
    private const int ScrollBarThickness = 24;
    /// <summary>
    /// Built lazily on the first actor update and dropped in DestroyAll, so it is null until an
    /// actor has stepped with a resolver present.
    /// </summary>
    private GanManager? _gans;
    /// <summary>
    /// One shared 1x1 texture for every image set to an empty name, created on first use.
    /// </summary>
    private Texture2D? _whitePixel;
    /// <summary>Last polled keyboard state, for press/release edges.</summary>
    private KeyboardState _prevKeyboard;

    /// <summary>
    /// Keyed by script name; Create replaces an existing entry of the same name, so names are
    /// unique.
    /// </summary>
    private readonly Dictionary<string, Entry> _controls = [];
    private readonly List<GuiEvent> _pendingEvents = [];
    /// <summary>
    /// Keyed by local path, so two asset names that resolve to one file share one texture.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _textures = [];
    /// <summary>
    /// Asset name to the local path it resolved to; filled only after the texture at that path has
    /// loaded.
    /// </summary>
    private readonly Dictionary<string, string> _resolvedAssets = [];
    /// <summary>
    /// Names of the controls under the cursor last frame, compared each poll to find roll-on and
    /// roll-off.
    /// </summary>
    private readonly HashSet<string> _hovered = [];
    /// <summary>
    /// Per button (left, right, middle): the names that were under the cursor when it went down, or
    /// null while it is up.
    /// </summary>
    private readonly List<string>?[] _pushed = new List<string>?[3];

    /// <summary>
    /// Creates a control named <paramref name="name"/> of the given <paramref name="kind"/>.
    /// An existing control with that name is replaced; an unknown kind is logged and ignored.
    /// </summary>
    public void Create(string name, string kind)
    {
        // Replacing first means the old control's children, queued events and actor go with it
        // before the new one takes the name.
        Destroy(name);
        FrameworkElement control;
        Label? titleLabel = null;
        SpriteRuntime? sprite = null;
        RectangleRuntime? background = null;
        NineSliceRuntime? skin = null;
        ContainerRuntime? content = null;
        switch (kind)
        {
            // A window starts at 320 by 240 pixels and cannot be resized until the script sets
            // canresize.
            case "window":
                var window = new Window { Width = 320, Height = 240, ResizeMode = ResizeMode.NoResize };
                // Its title text is a Label added to the title bar.
                if (window.Visual is WindowVisual visual)
                {
                    // The label is kept in the entry so "text" writes the title rather than
                    // anything Gum puts in the bar.
                    titleLabel = new Label();
                    visual.TitleBarInstance.AddChild(titleLabel);
                    skin = visual.Background;
                }
                control = window;
                break;
            case "button":
                var button = new Button();
                // The handler captures the name, not the entry, so the event carries whatever the
                // script called the control.
                button.Click += (_, _) => _pendingEvents.Add(new GuiEvent(name, "onAction", null));
                if (button.Visual is ButtonVisual buttonVisual)
                    skin = buttonVisual.Background;
                control = button;
                break;
            case "label":
                var label = new Label();
                // the default face; fontsize sets the size
                if (label.Visual is TextRuntime labelText)
                    labelText.Font = "opensans";
                control = label;
                break;
            case "textedit":
                var box = new TextBox();
                // Only edits made through the UI raise this, so setting "text" from the script
                // queues no onTextChanged.
                box.TextChangedByUi += (_, _) => _pendingEvents.Add(new GuiEvent(name, "onTextChanged", box.Text));
                if (box.Visual is TextBoxVisual textBoxVisual)
                    skin = textBoxVisual.Background;
                control = box;
                break;
            case "password":
                var pass = new PasswordBox();
                // The event argument is the password in plain text, as the script reads it back.
                pass.PasswordChanged += (_, _) => _pendingEvents.Add(new GuiEvent(name, "onTextChanged", pass.Password));
                if (pass.Visual is PasswordBoxVisual passwordBoxVisual)
                    skin = passwordBoxVisual.Background;
                control = pass;
                break;
            case "panel":
                var panel = new Panel();
                // Clipping keeps nested children inside the panel's bounds.
                panel.Visual.ClipsChildren = true;
                // A full-size hidden nine-slice gives a panel something to skin; SetSkin makes it
                // visible and ClearSkin hides it again.
                skin = new NineSliceRuntime(true) { Width = 100, Height = 100, WidthUnits = DimensionUnitType.PercentageOfParent, HeightUnits = DimensionUnitType.PercentageOfParent, Visible = false };
                panel.AddChild(skin);
                // The background is an unfilled rectangle until the script gives it a color or
                // border; the skin stays hidden until one is set.
                background = MakeBackgroundRectangle();
                // Added after the skin, so the background rectangle draws over the skin art.
                panel.AddChild(background);
                control = panel;
                break;
            case "scroll":
                // Gum's ScrollViewer does the scrollbars and wheel scrolling. The inner panel sizes
                // to its children; the clip area leaves room for the scrollbars.
                var scroll = new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalSizeMode = SizeMode.WrapContent,
                    InnerPanel = {
                        Width = 0,
                        WidthUnits = DimensionUnitType.RelativeToChildren,
                        ChildrenLayout = ChildrenLayout.Regular
                    },
                    ClipContainer = {
                        WidthUnits = DimensionUnitType.RelativeToParent,
                        Width = -ScrollBarThickness,
                        HeightUnits = DimensionUnitType.RelativeToParent,
                        Height = -ScrollBarThickness
                    }
                };
                // Skinning a scroll control retextures Gum's own background nine-slice, not a new
                // one.
                if (scroll.Visual is ScrollViewerVisual scrollVisual)
                    skin = scrollVisual.Background;
                control = scroll;
                break;
            case "image":
                var imagePanel = new Panel();
                // The sprite fills the panel, so width and height on the control size the art.
                sprite = new SpriteRuntime(true, true) { Width = 100, Height = 100, WidthUnits = DimensionUnitType.PercentageOfParent, HeightUnits = DimensionUnitType.PercentageOfParent };
                imagePanel.AddChild(sprite);
                // Pushes (not Clicks) so the event reports where the left button went down; the
                // position is relative to the image, in its design units.
                imagePanel.Visual.Push += (_, _) =>
                {
                    var cursor = GumService.Default.Cursor;
                    // If the entry is already gone the position is left in pixels (factor 1).
                    var (ux, uy) = _controls.TryGetValue(name, out var clicked) ? UnitsOf(clicked) : (1f, 1f);
                    // Example: cursor at 250 with the image's left at 100 and a unit factor of 2
                    // reports 75.
                    _pendingEvents.Add(new GuiEvent(name, "onClick", $"{(cursor.X - imagePanel.AbsoluteLeft) / ux},{(cursor.Y - imagePanel.AbsoluteTop) / uy}"));
                };
                control = imagePanel;
                break;
            case "stretch":
                var frame = new Panel();
                frame.Visual.ClipsChildren = true;
                // Absolute units so LayoutStretch can set the content's pixel size directly from
                // the virtual size.
                content = new ContainerRuntime { WidthUnits = DimensionUnitType.Absolute, HeightUnits = DimensionUnitType.Absolute };
                frame.AddChild(content);
                control = frame;
                break;
            default:
                // Any previous control with this name was already destroyed above, so an unknown
                // kind still removes it.
                Console.WriteLine($"[gui] unknown control kind '{kind}'");
                return;
        }

        control.Name = name;
        // Every control starts on the screen root; "parent" moves it later.
        control.AddToRoot();
        // Content is set only for stretch controls; Reparent uses it to put children inside the
        // scaled container.
        _controls[name] = new Entry(name, kind, control, titleLabel, sprite, background, skin) { Content = content };
    }

    /// <summary>Unfilled, borderless rectangle behind a panel's contents; the color and border
    /// properties fill it in.</summary>
    private static RectangleRuntime MakeBackgroundRectangle() =>
        new(true, null) { Width = 100, Height = 100, WidthUnits = DimensionUnitType.PercentageOfParent, HeightUnits = DimensionUnitType.PercentageOfParent,
            IsFilled = false, StrokeWidth = 0, StrokeRed = 0, StrokeGreen = 0, StrokeBlue = 0 };

    /// <summary>
    /// Applies a property bag to the named control. Property names are keys of the bag in
    /// <see cref="Apply"/>; a bad property logs its own error without failing the rest of the bag.
    /// </summary>
    public void Set(string name, JsonElement props)
    {
        // Unknown handles are silently ignored here.
        if (!_controls.TryGetValue(name, out var entry))
            return;
        bool bringToFront = false;
        foreach (var property in props.EnumerateObject())
        {
            // Held back until every other property is applied, so the raise happens once and after
            // any reparent in the same bag.
            if (property.Name == "bringtofront")
            {
                // Only a JSON true raises; false or any other value just cancels the raise.
                bringToFront = property.Value.ValueKind == JsonValueKind.True;
                continue;
            }

            // Per-property try so one bad value (a wrong JSON type, an unknown style letter)
            // doesn't stop the rest of the bag.
            try
            {
                Apply(entry, property.Name, property.Value);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[gui] set {name}.{property.Name} failed: {ex.Message}");
            }
        }

        if (bringToFront)
            BringToFront(entry);
    }

    /// <summary>Raises a control's visual to the end of its parent's children — Gum draws a parent's
    /// children in child order, so this is "in front of the other children". Re-attaching is the
    /// raise; a control without a parent is added to the screen root.</summary>
    private static void BringToFront(Entry entry)
    {
        // Re-attaching appends the visual last among its siblings, which puts it on top.
        var visual = entry.Control.Visual;
        var parent = visual.Parent;
        if (parent is null)
        {
            // With no visual parent the control is re-added to the root, placing it last there.
            entry.Control.AddToRoot();
            return;
        }
        // Both steps are needed: setting the same parent again without clearing it first would not
        // move the visual.
        visual.Parent = null;
        visual.Parent = parent;
    }

    /// <summary>
    /// Destroys the named control and its descendants; unknown names are ignored.
    /// </summary>
    public void Destroy(string name)
    {
        // Removed before the children are walked, so a parent cycle in the names cannot recurse
        // forever.
        if (!_controls.Remove(name, out var entry))
            return;
        // Children go first; each detaches its own visual.
        foreach (var child in _controls.Values.Where(c => c.Parent == name).ToList())
            Destroy(child.Name);
        Detach(entry.Control);
        // Frees the actor's render target; the cached textures are shared and stay loaded.
        entry.Actor?.Dispose();
        // Events already queued for a destroyed control are dropped so scripts never see a dead
        // name.
        _pendingEvents.RemoveAll(e => e.Control == name);
    }

    public void DestroyAll()
    {
        // The key list is copied first because Destroy also removes descendants while this loop
        // runs.
        foreach (var name in _controls.Keys.ToList())
            Destroy(name);
        _pendingEvents.Clear();
        _hovered.Clear();
        // Clears the pressed-button lists so a release after reconnect doesn't fire mouseup on old
        // names.
        Array.Clear(_pushed);
        // The animation cache is rebuilt for the next connection.
        _gans = null;
    }

    /// <summary>
    /// Pending control events for the JS script, as a consume-once snapshot: draining clears them.
    /// </summary>
    public IReadOnlyList<GuiEvent> DrainEvents()
    {
        // Returns an empty list without allocating on the common no-event frame.
        if (_pendingEvents.Count == 0)
            return [];
        // A copy, so events the script queues while handling these go to the next drain.
        var events = _pendingEvents.ToList();
        _pendingEvents.Clear();
        return events;
    }

    /// <summary>
    /// Polls Gum's cursor — hover roll-on/-off, press/release/click of all three buttons, double
    /// clicks and wheel — and queues events for the listened ones:
    /// <c>mouseenter</c>/<c>mouseleave</c>, <c>mousedown</c>/<c>mouseup</c>/<c>click</c>/
    /// <c>doubleclick</c> (payload <c>{button:"left"|"right"|"middle"}</c>), <c>mousemove</c>,
    /// <c>mousewheel</c>. Call once per frame.
    /// Every payload carries <c>x</c>/<c>y</c> — the cursor in the control's design units.
    /// </summary>
    public void PollPointerEvents()
    {
        // Nothing to observe → skip the per-frame walk.
        if (_hovered.Count == 0 && _pushed.All(p => p is null) && _controls.Values.All(c => c.Listened.Count == 0))
            return;
        // Everything below reads Gum's cursor state as of its last update for this frame.
        var cursor = GumService.Default.Cursor;
        // The controls under the cursor: the visual it is over and that visual's ancestors.
        var hovered = new List<Entry>();
        // Walks from the visual under the cursor up to the root, so a child and all its ancestors
        // count as hovered; the list is innermost first.
        for (var visual = cursor.VisualOver; visual is not null; visual = visual.Parent)
            foreach (var e in _controls.Values)
                if (ReferenceEquals(e.Control.Visual, visual))
                {
                    // At most one entry per visual, so a visual is added once.
                    hovered.Add(e);
                    break;
                }
        foreach (var e in hovered)
            if (!_hovered.Contains(e.Name))
                Emit(e, "mouseenter", PointerPayload(e));
        // Reads the previous frame's set before it is replaced below; names destroyed since then
        // get no mouseleave.
        foreach (var name in _hovered)
            if (!hovered.Any(e => e.Name == name) && _controls.TryGetValue(name, out var left))
                Emit(left, "mouseleave", PointerPayload(left));
        // Rebuilt from this frame's hits so next frame compares against the current hover.
        _hovered.Clear();
        foreach (var e in hovered)
            _hovered.Add(e.Name);
        // Sent only on frames the cursor moved.
        if (cursor.XChange != 0 || cursor.YChange != 0)
            foreach (var e in hovered)
                Emit(e, "mousemove", PointerPayload(e));
        // mousedown fires on the controls under the cursor; mouseup on every control the button
        // went down on; click (and doubleclick) where it went down and the cursor still is.
        bool[] pushed = [cursor.PrimaryPush, cursor.SecondaryPush, cursor.MiddlePush];
        // Down is the held state, used to tell when a tracked press has been released.
        bool[] down = [cursor.PrimaryDown, cursor.SecondaryDown, cursor.MiddleDown];
        bool[] click = [cursor.PrimaryClick, cursor.SecondaryClick, cursor.MiddleClick];
        bool[] doubleClick = [cursor.PrimaryDoubleClick, cursor.SecondaryDoubleClick, cursor.MiddleDoubleClick];
        // Index 0 left, 1 right, 2 middle, matching ButtonNames.
        for (var b = 0; b < 3; b++)
        {
            if (pushed[b])
            {
                foreach (var e in hovered)
                    Emit(e, "mousedown", ButtonPayload(e, b));
                // Recorded even if nobody listens, so a later release knows where the press began;
                // an empty list is kept when nothing was hovered.
                _pushed[b] = hovered.Select(e => e.Name).ToList();
            }
            else if (_pushed[b] is { } names)
            {
                // Release is when the button is no longer down; while it stays held the list is
                // kept.
                if (!down[b])
                {
                    // Goes to every control the press started on, even if the cursor has since
                    // left it.
                    foreach (var name in names)
                        if (_controls.TryGetValue(name, out var em))
                            Emit(em, "mouseup", ButtonPayload(em, b));
                    // Click needs the control both under the press and under the cursor now;
                    // doubleclick comes only with a click.
                    if (click[b])
                        foreach (var e in hovered)
                            if (names.Contains(e.Name))
                            {
                                Emit(e, "click", ButtonPayload(e, b));
                                if (doubleClick[b])
                                    Emit(e, "doubleclick", ButtonPayload(e, b));
                            }
                    // Cleared on release whether or not a click fired.
                    _pushed[b] = null;
                }
            }
        }
        // The delta is Gum's raw wheel change, positive or negative, passed through unscaled.
        if (cursor.ScrollWheelChange != 0)
            foreach (var e in hovered)
            {
                var (x, y) = CursorInControl(e);
                Emit(e, "mousewheel", new { delta = cursor.ScrollWheelChange, x, y });
            }

        void Emit(Entry e, string ev, object payload)
        {
            // Unlistened events are never queued, so controls without listeners cost only the
            // payload build.
            if (e.Listened.Contains(ev))
                _pendingEvents.Add(new GuiEvent(e.Name, ev, JsonSerializer.Serialize(payload)));
        }

        // Design units, one decimal.
        (double X, double Y) CursorInControl(Entry e)
        {
            // The control's scale is included, so the position is in its own design units.
            var (ux, uy) = UnitsOf(e);
            // Example: cursor 12.37 pixels right of the control at a factor of 1.5 rounds to 8.2.
            return (Math.Round((cursor.X - e.Control.AbsoluteLeft) / ux, 1),
                    Math.Round((cursor.Y - e.Control.AbsoluteTop) / uy, 1));
        }

        // Builds the payload before Emit checks listeners, so every hovered control pays for its
        // payload.
        object PointerPayload(Entry e)
        {
            var (x, y) = CursorInControl(e);
            return new { x, y };
        }

        // b indexes ButtonNames, so it must be 0 to 2.
        object ButtonPayload(Entry e, int b)
        {
            var (x, y) = CursorInControl(e);
            return new { button = ButtonNames[b], x, y };
        }
    }

    // Order matches Gum's button flags (Primary, Secondary, Middle).
    private static readonly string[] ButtonNames = ["left", "right", "middle"];

    /// <summary>Polls the keyboard for keys going down/up and queues keydown/keyup for the focused
    /// control and its ancestors that listen for them — key names are lower-case, digits as
    /// "0"…"9", with shift/control flags. Call once per frame.</summary>
    public void PollKeyboardEvents(bool active = true)
    {
        // When inactive the state reads as no keys down, so held keys report their release.
        var now = active ? Keyboard.GetState() : default;
        // The stored state advances every call, even when nothing is focused, so edges are not
        // replayed later.
        var previous = _prevKeyboard;
        _prevKeyboard = now;
        var downNow = now.GetPressedKeys();
        var downBefore = previous.GetPressedKeys();
        // Skips the focus search on frames with no key held now or before.
        if (downNow.Length == 0 && downBefore.Length == 0)
            return;
        // The first focused control found receives keys; only one is expected to be focused.
        Entry? focused = null;
        foreach (var entry in _controls.Values)
            if (entry.Control.IsFocused)
            {
                focused = entry;
                break;
            }
        // With nothing focused, presses are dropped but the stored state has still advanced.
        if (focused is null)
            return;
        // Dispatch to the focused entry and any ancestor entry that has a listener — the focused
        // entry itself first.
        var chain = new List<Entry>();
        // Innermost first, so the focused control's event is queued before its ancestors'.
        for (var visual = focused.Control.Visual; visual is not null; visual = visual.Parent)
            foreach (var entry in _controls.Values)
                if (ReferenceEquals(entry.Control.Visual, visual))
                {
                    chain.Add(entry);
                    break;
                }
        // Nothing in the chain listens, so no event is built.
        if (!chain.Any(e => e.Listened.Contains("keydown") || e.Listened.Contains("keyup")))
            return;
        // Modifier flags come from the current state, so a keyup of shift itself reports shift
        // false.
        var shift = now.IsKeyDown(Keys.LeftShift) || now.IsKeyDown(Keys.RightShift);
        var control = now.IsKeyDown(Keys.LeftControl) || now.IsKeyDown(Keys.RightControl);
        // Every listening entry in the chain gets the same event; there is no stop-propagation.
        void EmitKey(string ev, Keys key)
        {
            string? json = null;
            foreach (var entry in chain)
                if (entry.Listened.Contains(ev))
                {
                    // One serialise per edge, shared by every receiving entry.
                    json ??= JsonSerializer.Serialize(new { key = KeyName(key), shift, control });
                    _pendingEvents.Add(new GuiEvent(entry.Name, ev, json));
                }
        }
        // A key down now but not before is a press.
        foreach (var key in downNow)
            if (!previous.IsKeyDown(key))
                EmitKey("keydown", key);
        // A key down before but not now is a release; with active false every held key is released
        // here.
        foreach (var key in downBefore)
            if (!now.IsKeyDown(key))
                EmitKey("keyup", key);
    }

    /// <summary>
    /// The top-row digit keys become "0" to "9"; every other key is its enum name lower-cased, so
    /// numpad digits read like "numpad5".
    /// </summary>
    private static string KeyName(Keys k) => k is >= Keys.D0 and <= Keys.D9
        ? ((char)('0' + (k - Keys.D0))).ToString()
        : k.ToString().ToLowerInvariant();

    /// <summary>Measures how the client's text renderer will lay out text — wraps it to
    /// <paramref name="wrapWidth"/> (none when 0) and returns the metrics as json:
    /// <c>{width,height,lineheight,lines:[…]}</c>. A detached label's text visual does the measuring;
    /// with no fontsize it uses that label's default size.</summary>
    public string MeasureText(string text, string font, double fontsize, string style, double wrapWidth)
    {
        // One detached text visual is reused for every measurement and is never added to the
        // screen.
        if (_measurer is null)
        {
            // A Label's visual is preferred so measurements use the same defaults as label
            // controls.
            _measurer = new Label().Visual as TextRuntime ?? new TextRuntime(true, null);
            // Saved once so a fontsize of 0 or less measures at the label default.
            _measurerDefaultSize = _measurer.FontSize;
        }
        var visual = _measurer;
        // An unknown style letter throws from here, out of MeasureText to its caller.
        var (bold, italic, centered) = ParseStyle(style);
        // Empty font means the same default face labels use.
        visual.Font = font.Length > 0 ? font : "opensans";
        // Fontsize is clamped to 1 to 256, the same range as the label property; fractions
        // truncate.
        visual.FontSize = fontsize > 0 ? (int)Math.Clamp(fontsize, 1, 256) : _measurerDefaultSize;
        visual.IsBold = bold;
        visual.IsItalic = italic;
        // Wrapped measurement uses a fixed width; unwrapped text sizes to its content.
        if (wrapWidth > 0)
        {
            // Units are set before width so the wrap width is read as pixels.
            visual.WidthUnits = DimensionUnitType.Absolute;
            visual.Width = (float)wrapWidth;
        }
        else
        {
            // Width 0 with relative-to-children units lets the text take its natural width on one
            // line per break.
            visual.Width = 0;
            visual.WidthUnits = DimensionUnitType.RelativeToChildren;
        }
        // Clearing first forces a full wrap pass even when the text is unchanged.
        visual.Text = "";
        // The fresh text triggers the renderer's wrap pass that the metrics below read.
        visual.Text = text;
        // If the visual has no text renderer everything reports zero and no lines.
        double width = 0, height = 0, lineHeight = 0;
        var lines = new List<string>();
        if (visual.RenderableComponent is RenderingLibrary.Graphics.Text renderText)
        {
            width = renderText.WrappedTextWidth;
            height = renderText.WrappedTextHeight;
            // Wrapped text breaks exactly where the renderer does; trailing line breaks are dropped.
            lines.AddRange(renderText.WrappedText.Select(l => l.TrimEnd('\n', '\r')));
            // The advance between baselines as the font draws them, at the text's effective scale.
            var scale = renderText.FontScale * RenderingLibrary.SystemManagers.GlobalFontScale;
            // A bitmap font gives its own line height; otherwise the renderer's pixel height is
            // scaled the same way.
            lineHeight = renderText.BitmapFont?.EffectiveLineHeight(scale, renderText.LineHeightMultiplier)
                ?? renderText.LineHeightInPixels * renderText.LineHeightMultiplier * scale;
        }
        // Example result: {"width":120,"height":36,"lineheight":18,"lines":["a","b"]}.
        return JsonSerializer.Serialize(new { width, height, lineheight = lineHeight, lines });
    }

    private TextRuntime? _measurer;
    private int _measurerDefaultSize;

    /// <summary>
    /// Reads a property of the named control back for scripts, in the units <see cref="Set"/> takes;
    /// null for an unknown control or a property its kind doesn't have.
    /// </summary>
    public object? GetProp(string name, string prop)
    {
        if (!_controls.TryGetValue(name, out var entry))
            return null;
        switch (prop)
        {
            case "text":
                return GetText(entry);
            case "x":
                // Divides back by the parent factor, so a script reads the same design x it set.
                return (double)(entry.Control.X / entry.Sx);
            case "y":
                return (double)(entry.Control.Y / entry.Sy);
            case "width":
                // Returns the script-set width when there is one, else the current pixel width
                // converted to design units.
                return (double)(entry.BaseWidth ?? entry.Control.Width / UnitsOf(entry).X);
            case "height":
                return (double)(entry.BaseHeight ?? entry.Control.Height / UnitsOf(entry).Y);
            case "scale" when entry.Sprite is not null:
                return (double)entry.Scale;
            case "virtualwidth" when entry.Kind == "stretch":
                // An unset virtual size reads as the control's design size, the same fallback
                // LayoutStretch uses.
                return (double)(entry.VirtualW ?? DesignWidth(entry));
            case "virtualheight" when entry.Kind == "stretch":
                return (double)(entry.VirtualH ?? DesignHeight(entry));
            case "stretchmode" when entry.Kind == "stretch":
                return entry.StretchMode;
            case "absx":
                // Absolute values are screen pixels, not design units.
                return (double)entry.Control.AbsoluteLeft;
            case "absy":
                return (double)entry.Control.AbsoluteTop;
            case "visible":
                return entry.Control.IsVisible;
            case "font" when entry.Control is Label && entry.Control.Visual is TextRuntime fontText:
                return fontText.Font;
            case "fontsize" when entry.Control is Label && entry.Control.Visual is TextRuntime sizeText:
                // Reports the design size the script set, not the scaled pixel size.
                return (double)(entry.BaseFontSize ?? sizeText.FontSize);
            case "style" when entry.Control is Label && entry.Control.Visual is TextRuntime styleText:
                // Built in a fixed b, i, c order, so "ib" set by the script reads back as "bi".
                return (styleText.IsBold ? "b" : "") + (styleText.IsItalic ? "i" : "")
                    + (styleText.HorizontalAlignment == RenderingLibrary.Graphics.HorizontalAlignment.Center ? "c" : "");
            case "color":
                if (entry.Control is Label && entry.Control.Visual is TextRuntime colorText)
                    return $"{colorText.Red},{colorText.Green},{colorText.Blue},{colorText.Alpha}";
                if (entry.Kind == "window")
                    return entry.Tint is { } tint ? $"{tint.R},{tint.G},{tint.B},{tint.A}" : null;
                // An unfilled background reads as null, matching an empty color on set.
                return entry.Background is { IsFilled: true } fill
                    ? $"{fill.FillRed},{fill.FillGreen},{fill.FillBlue},{fill.FillAlpha}"
                    : null;
            case "bordercolor":
                return entry.Background is { } stroke
                    ? $"{stroke.StrokeRed},{stroke.StrokeGreen},{stroke.StrokeBlue},{stroke.StrokeAlpha}"
                    : null;
            case "bordersize":
                // The border value is the script's design value when set, else the rectangle's
                // pixel width.
                return entry.Background is null ? null : (double)(entry.BaseBorderSize ?? entry.Background.StrokeWidth);
            case "borderradius":
                return entry.Background is null ? null : (double)(entry.BaseBorderRadius ?? entry.Background.CornerRadius);
            case "skin" when entry.Skin is not null:
                // Empty while the built-in skin shows.
                return entry.SkinAsset;
            case "skinrect" when entry.Skin is not null:
                return entry.SkinRect;
            case "skinborder" when entry.Skin is not null:
                return entry.SkinBorder;
            case "skinrecthover" when entry.Kind == "button":
                return entry.SkinRectHover;
            case "skinrectpressed" when entry.Kind == "button":
                return entry.SkinRectPressed;
            case "actor.ani":
                // Every actor property is null when no actor is on the control.
                return entry.Actor?.Animation.AniName;
            case "actor.head":
                return entry.Actor?.Head;
            case "actor.body":
                return entry.Actor?.Body;
            case "actor.colors":
                // Colors read back joined by semicolons.
                return entry.Actor is { } colored ? string.Join(";", colored.Colors.ToStrings()) : null;
            case "actor.dir":
                return entry.Actor is { } turned ? ClientScriptHost.DirName(turned.Direction) : null;
            case "actor.x":
                return entry.Actor is { } movedX ? (double)movedX.OffsetPx.X : null;
            case "actor.y":
                return entry.Actor is { } movedY ? (double)movedY.OffsetPx.Y : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Applies one scripted property to a control. Properties the control's kind doesn't have, and
    /// unknown ones, are ignored; bad values are logged.
    /// </summary>
    private void Apply(Entry entry, string prop, JsonElement value)
    {
        switch (prop)
        {
            case "x":
                // A non-number throws here and Set logs it; every position and size rebuilds the
                // full geometry.
                entry.BaseX = (float)value.GetDouble();
                ApplyGeometry(entry);
                break;
            case "y":
                entry.BaseY = (float)value.GetDouble();
                ApplyGeometry(entry);
                break;
            case "width":
                entry.BaseWidth = (float)value.GetDouble();
                ApplyGeometry(entry);
                break;
            case "height":
                entry.BaseHeight = (float)value.GetDouble();
                ApplyGeometry(entry);
                break;
            case "scale" when entry.Sprite is not null:
            {
                // Scale must be positive and finite; zero would make design units divide by zero
                // in UnitsOf.
                var scale = value.GetDouble();
                if (scale > 0 && double.IsFinite(scale))
                {
                    entry.Scale = (float)scale;
                    ApplyGeometry(entry);
                }
                else
                {
                    Console.WriteLine($"[gui] scale must be a positive number, got {scale}.");
                }
                break;
            }
            // The "when" guards both names, since it binds to the whole or-pattern.
            case "virtualwidth" or "virtualheight" when entry.Kind == "stretch":
            {
                var size = value.GetDouble();
                // Written negated so NaN is rejected too.
                if (!(size > 0) || !double.IsFinite(size))
                {
                    Console.WriteLine($"[gui] {prop} must be a positive number, got {size}.");
                    break;
                }
                if (prop == "virtualwidth")
                    entry.VirtualW = (float)size;
                else
                    entry.VirtualH = (float)size;
                LayoutStretch(entry);
                break;
            }
            case "stretchmode" when entry.Kind == "stretch":
            {
                // A non-string throws; null reads as empty and is rejected as an unknown mode.
                var mode = value.GetString() ?? "";
                if (mode is "stretch" or "fit" or "fill")
                {
                    entry.StretchMode = mode;
                    LayoutStretch(entry);
                }
                else
                {
                    Console.WriteLine($"[gui] stretchmode must be 'stretch', 'fit' or 'fill', got '{mode}'.");
                }
                break;
            }
            case "visible":
                // Gum hides the control and its children together.
                entry.Control.IsVisible = value.GetBoolean();
                break;
            case "text":
                SetText(entry, value.GetString() ?? "");
                break;
            case "placeholder" when entry.Control is TextBoxBase textInput:
                // The pattern covers text boxes and password boxes.
                textInput.Placeholder = value.GetString() ?? "";
                break;
            case "canresize" when entry.Control is Window resizable:
                resizable.ResizeMode = value.GetBoolean() ? ResizeMode.CanResize : ResizeMode.NoResize;
                break;
            case "parent":
                // Anything not a string (null, a number) moves the control back to the screen
                // root.
                Reparent(entry, value.ValueKind == JsonValueKind.String ? value.GetString() : null);
                break;
            case "listen":
                // Listeners accumulate; no call removes a name from the set.
                foreach (var listened in value.EnumerateArray())
                    if (listened.ValueKind == JsonValueKind.String)
                        entry.Listened.Add(listened.GetString()!);
                // Key events need no hook, as keyboard polling finds controls by focus, not by
                // cursor.
                if (!entry.EventHooked && entry.Listened.Any(ev => ev != "keydown" && ev != "keyup"))
                {
                    // Hooked only once, so repeated listens don't stack handlers.
                    entry.EventHooked = true;
                    // A handler makes Gum treat the visual as interactive, so the cursor reports it.
                    entry.Control.Visual.RollOn += (_, _) => { };
                }
                break;
            case "image":
                SetImage(entry, value.GetString() ?? "");
                break;
            case "imagerect":
                SetImageRect(entry, value.GetString() ?? "");
                break;
            case "actor":
                SetActor(entry, value);
                break;
            case "tint" when entry.Sprite is { } tinted:
            {
                var parts = (value.GetString() ?? "").Split(',');
                // Each part must parse as a byte 0 to 255; alpha is a separate property for
                // images.
                if (parts.Length == 3 && byte.TryParse(parts[0], out var red) && byte.TryParse(parts[1], out var green) && byte.TryParse(parts[2], out var blue))
                {
                    tinted.Red = red;
                    tinted.Green = green;
                    tinted.Blue = blue;
                }
                else
                {
                    Console.WriteLine("[gui] tint must be 'r,g,b' (0-255).");
                }
                break;
            }
            case "alpha" when entry.Sprite is not null:
                // Example: 0.5 becomes 127, since the product truncates.
                entry.Sprite.Alpha = (int)(Math.Clamp(value.GetDouble(), 0, 1) * 255);
                break;
            case "font" when entry.Control is Label && entry.Control.Visual is TextRuntime fontText:
            {
                var face = value.GetString() ?? "";
                // Empty font restores the default face.
                fontText.Font = face.Length > 0 ? face : "opensans";
                break;
            }
            case "fontsize" when entry.Control is Label:
                // Clamped to 1 to 256 before scaling; ApplyGeometry applies the smaller parent
                // factor.
                entry.BaseFontSize = (int)Math.Clamp(value.GetDouble(), 1, 256);
                ApplyGeometry(entry);
                break;
            case "style" when entry.Control is Label && entry.Control.Visual is TextRuntime styleText:
            {
                // An unknown style letter throws here, leaving the previous style in place.
                var (bold, italic, centered) = ParseStyle(value.GetString() ?? "");
                styleText.IsBold = bold;
                styleText.IsItalic = italic;
                // Anything without c goes back to left alignment.
                styleText.HorizontalAlignment = centered
                    ? RenderingLibrary.Graphics.HorizontalAlignment.Center
                    : RenderingLibrary.Graphics.HorizontalAlignment.Left;
                break;
            }
            case "color":
            {
                // Text color for a label, a tint for a window's skin, else the panel background fill.
                if (entry.Control is Label && entry.Control.Visual is TextRuntime colorText)
                {
                    if (TryParseColor(value.GetString() ?? "", out var r, out var g, out var b, out var a))
                    {
                        colorText.Red = r;
                        colorText.Green = g;
                        colorText.Blue = b;
                        colorText.Alpha = a;
                    }
                    else
                    {
                        Console.WriteLine("[gui] color must be 'r,g,b' or 'r,g,b,a' (0-255).");
                    }
                    // Return, not break, because the window and fill paths below must not run for
                    // a label.
                    return;
                }
                if (entry.Kind == "window" && entry.Skin is { } nine)
                {
                    var spec = value.GetString() ?? "";
                    // An empty color clears the tint: a skinned window shows its art untinted,
                    // otherwise Gum's panel style comes back.
                    if (spec.Length == 0)
                    {
                        entry.Tint = null;
                        if (entry.SkinTexture is not null)
                            nine.Color = Color.White;
                        else
                            nine.ApplyState(ActiveStyle.NineSlice.Panel);
                        return;
                    }
                    if (TryParseColor(spec, out var r, out var g, out var b, out var a))
                    {
                        // The tint is kept in the entry so ApplySkinLayout can reapply it after a
                        // skin change.
                        entry.Tint = new Color(r, g, b, a);
                        nine.Color = entry.Tint.Value;
                    }
                    else
                    {
                        Console.WriteLine("[gui] color must be 'r,g,b' or 'r,g,b,a' (0-255).");
                    }
                    return;
                }
                // Other kinds without a background ignore color.
                if (entry.Background is not { } background)
                    return;
                var fill = value.GetString() ?? "";
                if (fill.Length == 0)
                {
                    // Turning the fill off keeps the last fill color for a later border-only look.
                    background.IsFilled = false;
                    return;
                }
                if (TryParseColor(fill, out var fr, out var fg, out var fb, out var fa))
                {
                    background.FillRed = fr;
                    background.FillGreen = fg;
                    background.FillBlue = fb;
                    background.FillAlpha = fa;
                    background.IsFilled = true;
                }
                else
                {
                    Console.WriteLine("[gui] color must be 'r,g,b' or 'r,g,b,a' (0-255).");
                }
                break;
            }
            case "bordercolor" when entry.Background is { } bordered:
            {
                if (TryParseColor(value.GetString() ?? "", out var r, out var g, out var b, out var a))
                {
                    bordered.StrokeRed = r;
                    bordered.StrokeGreen = g;
                    bordered.StrokeBlue = b;
                    bordered.StrokeAlpha = a;
                }
                else
                {
                    Console.WriteLine("[gui] bordercolor must be 'r,g,b' or 'r,g,b,a' (0-255).");
                }
                break;
            }
            case "bordersize" when entry.Background is not null:
                // Negative sizes become 0.
                entry.BaseBorderSize = Math.Max(0f, (float)value.GetDouble());
                ApplyGeometry(entry);
                break;
            case "borderradius" when entry.Background is not null:
                entry.BaseBorderRadius = Math.Max(0f, (float)value.GetDouble());
                ApplyGeometry(entry);
                break;
            case "skin" when entry.Skin is not null:
                // Applying may finish later, when the download completes.
                SetSkin(entry, value.GetString() ?? "");
                break;
            case "skinrect" when entry.Skin is not null:
                entry.SkinRect = value.GetString() ?? "";
                // A new rect reshapes the idle skin and, on buttons, every state that falls back
                // to it.
                ApplySkinLayout(entry);
                RefreshButtonSkinStates(entry);
                break;
            case "skinborder" when entry.Skin is not null:
                // The border is in art pixels and does not scale with the design factors.
                entry.SkinBorder = value.GetDouble();
                ApplySkinLayout(entry);
                break;
            case "skinrecthover" when entry.Kind == "button" && entry.Skin is not null:
                entry.SkinRectHover = value.GetString() ?? "";
                RefreshButtonSkinStates(entry);
                break;
            case "skinrectpressed" when entry.Kind == "button" && entry.Skin is not null:
                entry.SkinRectPressed = value.GetString() ?? "";
                RefreshButtonSkinStates(entry);
                break;
        }
    }

    /// <summary>Script-facing view of the GUI, handed to scripts: reads control properties through
    /// <see cref="GetProp"/> and measures text.</summary>
    public sealed class GuiHostView(GuiManager gui)
    {
        /// <summary>
        /// The script-side member names are lower-case.
        /// </summary>
        [ScriptMember("get")]
        public object? Get(string name, string prop)
            => gui.GetProp(name, prop);

        [ScriptMember("measure")]
        public string Measure(string text, string font, double fontsize, string style, double width)
            => gui.MeasureText(text, font, fontsize, style, width);
    }

    /// <summary>
    /// Arg is null for button actions, text for edits, and a JSON payload for listened pointer and
    /// key events.
    /// </summary>
    public readonly record struct GuiEvent(string Control, string Event, string? Arg);
}

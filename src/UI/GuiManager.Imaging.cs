using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Gum.DataTypes.Variables;
using Gum.Forms.Controls;
using Gum.Forms.DefaultVisuals.V3;
using Gum.Forms.DefaultVisuals.V3.Styling;
using Gum.GueDeriving;
using Gum.Managers;
using Gum.Wireframe;
using GClient.Animations;
using GShared.Networking;
using GShared.Players;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.UI;

public sealed partial class GuiManager
{
    /// <summary>Sets an image control's texture: the named asset, reached through the
    /// <see cref="AssetResolver"/> (the texture loads once its local copy is ready, so it may land
    /// frames later); empty shows a white pixel. While an actor draws on the control the name is
    /// only remembered, so clearing the actor restores the art. Controls without a sprite are
    /// unaffected.</summary>
    private void SetImage(Entry entry, string assetName)
    {
        if (entry.Sprite is null)
            return;
        // Remembered before the actor check, so clearing the actor brings back the latest name.
        entry.ImageAsset = assetName;
        // An actor owns the panel's texture (the composited pose); the entry remembers the
        // name so clearing the actor puts the art back.
        if (entry.Actor is not null)
            return;
        if (assetName.Length == 0)
        {
            // The white pixel is made once and shared by every image with an empty name.
            if (_whitePixel is null)
            {
                _whitePixel = new Texture2D(Game1.Instance.GraphicsDevice, 1, 1);
                _whitePixel.SetData(new[] { Color.White });
            }
            entry.Sprite.Texture = _whitePixel;
            return;
        }
        if (TryGetLoadedTexture(assetName, out var texture))
        {
            entry.Sprite.Texture = texture;
            return;
        }
        // No resolver yet: nothing is queued, so the image stays blank until set again.
        if (AssetResolver is null)
        {
            Console.WriteLine($"[gui] image '{assetName}' requested before assets are available.");
            return;
        }
        // Resolves locally or downloads. The entry is re-found by name in the callback —
        // it may have been destroyed in the meantime.
        string controlName = entry.Name;
        AssetResolver(assetName, AssetCategory.Texture, path =>
        {
            // A missing asset leaves the previous texture in place.
            if (path is null)
            {
                Console.WriteLine($"[gui] image asset '{assetName}' not found.");
                return;
            }
            // A control destroyed or recreated as a non-image kind under this name skips the load.
            if (!_controls.TryGetValue(controlName, out var target) || target.Sprite is null)
                return;
            // Another control may already have loaded this path, so the texture is reused.
            if (!_textures.TryGetValue(path, out var loaded))
            {
                try
                {
                    loaded = Texture2D.FromFile(Game1.Instance.GraphicsDevice, path);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[gui] image '{assetName}' failed to load: {ex.Message}");
                    return;
                }
                _textures[path] = loaded;
            }
            // Recorded even if this control moved on, so later requests for the name hit the
            // cache.
            _resolvedAssets[assetName] = path;
            // Skip if an actor owns the panel now or the image moved on while the download
            // ran — the newest set wins.
            if (target.Actor is null && target.ImageAsset == assetName)
                target.Sprite.Texture = loaded;
        });
    }

    /// <summary>Puts a scripted character pose on an image control: its animation, head, body,
    /// colors, direction and offset. The pose is stepped in <see cref="UpdateActors"/> and
    /// composited into the sprite's texture in <see cref="RenderActors"/>. A non-object clears it
    /// and the image art returns.</summary>
    private void SetActor(Entry entry, JsonElement value)
    {
        if (entry.Sprite is null)
            return;
        if (value.ValueKind != JsonValueKind.Object)
        {
            ClearActor(entry);
            return;
        }
        var actor = entry.Actor;
        if (actor is null)
        {
            // The first actor switches the sprite to whole-texture mapping; any image rect is kept
            // for ClearActor.
            entry.Actor = actor = new GuiActor();
            // The composited pose fills the sprite whole.
            entry.Sprite.TextureAddress = TextureAddress.EntireTexture;
            entry.Sprite.Texture = null; // actor owns the panel texture
        }
        else if (value.TryGetProperty("reset", out var reset) && reset.ValueKind == JsonValueKind.True)
        {
            // Reset applies only to an actor that already exists; the properties in the same
            // object apply after it.
            actor.Reset();
        }
        foreach (var prop in value.EnumerateObject())
        {
            switch (prop.Name)
            {
                case "ani":
                    var ani = prop.Value.GetString() ?? "";
                    // An empty animation name plays "idle".
                    actor.Animation.SetAni(ani.Length > 0 ? ani : "idle");
                    break;
                case "head":
                    actor.Head = prop.Value.GetString() ?? ""; // empty: no head piece
                    break;
                case "body":
                    actor.Body = prop.Value.GetString() ?? ""; // empty: no body piece
                    break;
                case "colors":
                    if (prop.Value.ValueKind != JsonValueKind.Array)
                        break;
                    // Non-string entries become nulls for FromStrings to handle.
                    actor.Colors = PlayerColors.FromStrings(prop.Value.EnumerateArray()
                        .Select(c => c.ValueKind == JsonValueKind.String ? c.GetString() : null).ToList());
                    break;
                case "dir":
                    // An unknown direction name leaves the direction unchanged.
                    if (GClient.Scripting.ClientScriptHost.TryParseDirection(prop.Value.GetString(), out var direction))
                        actor.Direction = direction;
                    break;
                case "x":
                    // Offsets are stored as given and later scaled with the drawing by the
                    // control's unit factors.
                    actor.OffsetPx.X = (float)prop.Value.GetDouble();
                    break;
                case "y":
                    actor.OffsetPx.Y = (float)prop.Value.GetDouble();
                    break;
            }
        }
    }

    /// <summary>Drops a scripted pose and restores the image art.</summary>
    private void ClearActor(Entry entry)
    {
        if (entry.Actor is null || entry.Sprite is null)
            return;
        // Frees the actor's render target, which the sprite must no longer point at.
        entry.Actor.Dispose();
        entry.Actor = null;
        // The render target is gone; hand the sprite the image art (or the white pixel) again.
        entry.Sprite.Texture = null;
        // A control that never had an image set keeps no texture.
        if (entry.ImageAsset is not null)
            SetImage(entry, entry.ImageAsset);
        // Re-apply the image rect remembered while the actor owned the sprite.
        SetImageRect(entry, entry.ImageRect);
    }

    /// <summary>Steps every actor's animation, once per update.</summary>
    public void UpdateActors(float deltaSeconds)
    {
        // Updates each actor with the same shared animation source.
        foreach (var entry in _controls.Values)
        {
            var actor = entry.Actor;
            if (actor is not null)
            {
                // Created on first use; without a resolver there is none, so this frame updates no
                // actors.
                _gans ??= CreateGanManager();
                if (_gans is null)
                    return;
                actor.Animation.Update(deltaSeconds, _gans, null, actor);
            }
        }
    }

    /// <summary>Composites each visible actor's pose into its own render target and shows that on
    /// the control's sprite; restores the back buffer afterwards.</summary>
    public void RenderActors(SpriteBatch spriteBatch)
    {
        // No actor has been updated since the last DestroyAll, so nothing to draw.
        if (_gans is null)
            return;
        var device = spriteBatch.GraphicsDevice;
        var dirty = false;
        foreach (var entry in _controls.Values)
        {
            var actor = entry.Actor;
            // Hidden controls keep their last render target but skip drawing.
            if (actor is null || entry.Sprite is null || !entry.Control.IsVisible)
                continue;
            // Target size: the visual's absolute size, at least a pixel.
            var width = Math.Max(1, (int)Math.Ceiling(entry.Control.Visual.GetAbsoluteWidth()));
            var height = Math.Max(1, (int)Math.Ceiling(entry.Control.Visual.GetAbsoluteHeight()));
            // Rebuilt only when the pixel size changes; disposing the old one first keeps one
            // target per actor.
            if (actor.Target is null || actor.Target.Width != width || actor.Target.Height != height)
            {
                actor.Target?.Dispose();
                actor.Target = new RenderTarget2D(device, width, height);
            }
            device.SetRenderTarget(actor.Target);
            // Marks that the back buffer must be restored once the loop ends.
            dirty = true;
            device.Clear(Color.Transparent);
            var (unitsX, unitsY) = UnitsOf(entry);
            spriteBatch.Begin(
                SpriteSortMode.Deferred, null,
                // Point filtering keeps the pixel art sharp when scaled.
                SamplerState.PointClamp, null, null, null, Matrix.CreateScale(unitsX, unitsY, 1f));
            actor.Animation.Draw(spriteBatch, _gans, actor);
            spriteBatch.End();
            // The target is reassigned every frame the actor draws.
            entry.Sprite.Texture = actor.Target;
        }
        // Left untouched when no actor drew, so the caller's target stays bound.
        if (dirty)
            device.SetRenderTarget(null);
    }

    /// <summary>The actors' animation source, loading through the <see cref="AssetResolver"/>;
    /// null while there is no resolver.</summary>
    private GanManager? CreateGanManager() => AssetResolver is null ? null : new GanManager(AssetResolver);

    /// <summary>Points the control's sprite at the part of its texture named by
    /// <paramref name="rect"/>; empty means the whole texture.</summary>
    private static void SetImageRect(Entry entry, string rect)
    {
        if (entry.Sprite is null)
            return;
        // While an actor owns the sprite only remember the rect; ClearActor re-applies it.
        entry.ImageRect = rect;
        if (entry.Actor is not null)
            return;
        if (rect.Length == 0)
        {
            entry.Sprite.TextureAddress = TextureAddress.EntireTexture;
            return;
        }
        // A malformed rect is logged and the previous texture window stays.
        if (!TryParseRect(rect, out int left, out int top, out int width, out int height))
        {
            Console.WriteLine($"[gui] imagerect must be 'left,top,width,height', got '{rect}'.");
            return;
        }
        entry.Sprite.TextureAddress = TextureAddress.Custom;
        entry.Sprite.TextureLeft = left;
        entry.Sprite.TextureTop = top;
        entry.Sprite.TextureWidth = width;
        entry.Sprite.TextureHeight = height;
    }

    /// <summary>Parses 'left,top,width,height'; fractional values truncate.</summary>
    private static bool TryParseRect(string rect, out int left, out int top, out int width, out int height)
    {
        left = top = width = height = 0;
        var parts = rect.Split(',');
        // Exactly four numbers, with a dot for decimals whatever the culture.
        if (parts.Length != 4
            || !float.TryParse(parts[0], CultureInfo.InvariantCulture, out var l) || !float.TryParse(parts[1], CultureInfo.InvariantCulture, out var t)
            || !float.TryParse(parts[2], CultureInfo.InvariantCulture, out var w) || !float.TryParse(parts[3], CultureInfo.InvariantCulture, out var h))
            return false;
        // Example: "1.9,2,30.5,40" yields 1, 2, 30, 40.
        left = (int)l; top = (int)t; width = (int)w; height = (int)h;
        return true;
    }

    /// <summary>Puts a skin's texture behind the control.</summary>
    private void ApplySkinTexture(Entry entry, Texture2D texture)
    {
        entry.SkinTexture = texture;
        // Callers only reach here when the entry has a skin.
        entry.Skin!.Texture = texture;
        entry.Skin.Visible = true;
        // Must come before layout so the saved color is the built-in one, not white.
        UntintVisual(entry);
        ApplySkinLayout(entry);
        RefreshButtonSkinStates(entry);
    }

    /// <summary>Points a control's skin at art reached through the resolver (same download and texture
    /// caches as images); empty restores the built-in skin.</summary>
    private void SetSkin(Entry entry, string assetName)
    {
        if (assetName.Length == 0)
        {
            ClearSkin(entry);
            return;
        }
        if (AssetResolver is null)
        {
            Console.WriteLine($"[gui] skin '{assetName}' requested before assets are available.");
            return;
        }
        // Stored first so a later download for an older name can be told apart and dropped.
        entry.SkinAsset = assetName;
        // A cached texture applies at once, without waiting on the resolver.
        if (entry.Skin is not null && TryGetLoadedTexture(assetName, out var ready))
        {
            ApplySkinTexture(entry, ready!);
            return;
        }
        string controlName = entry.Name;
        AssetResolver(assetName, AssetCategory.Texture, path =>
        {
            if (path is null)
            {
                Console.WriteLine($"[gui] skin asset '{assetName}' not found.");
                return;
            }
            // A skin changed or cleared since this request makes the callback skip it.
            if (!_controls.TryGetValue(controlName, out var target) || target.Skin is null || target.SkinAsset != assetName)
                return;
            if (!_textures.TryGetValue(path, out var loaded))
            {
                try
                {
                    loaded = Texture2D.FromFile(Game1.Instance.GraphicsDevice, path);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[gui] skin '{assetName}' failed to load: {ex.Message}");
                    return;
                }
                _textures[path] = loaded;
            }
            _resolvedAssets[assetName] = path;
            ApplySkinTexture(target, loaded!);
        });
    }

    /// <summary>Applies the skin's rect, border and tint — re-applied with every skin texture, so
    /// a second skin doesn't inherit the first one's layout.</summary>
    private static void ApplySkinLayout(Entry entry)
    {
        if (entry.SkinTexture is null || entry.Skin is not { } nine)
            return;
        ApplyNineSliceRect(nine, entry.SkinRect);
        // Null returns to the nine-slice's own border width.
        nine.CustomFrameTextureCoordinateWidth = entry.SkinBorder is { } border ? (float)border : null;
        // Without a tint the skin art shows in its own colors.
        nine.Color = entry.Tint ?? Color.White;
    }

    /// <summary>Points a nine-slice's texture window at "left,top,width,height"; empty =
    /// the whole texture.</summary>
    private static void ApplyNineSliceRect(NineSliceRuntime nine, string rect)
    {
        if (rect.Length == 0)
        {
            nine.TextureAddress = TextureAddress.EntireTexture;
        }
        else if (TryParseRect(rect, out int left, out int top, out int width, out int height))
        {
            nine.TextureAddress = TextureAddress.Custom;
            nine.TextureLeft = left;
            nine.TextureTop = top;
            nine.TextureWidth = width;
            nine.TextureHeight = height;
        }
        else
        {
            Console.WriteLine($"[gui] skinrect must be 'left,top,width,height', got '{rect}'.");
        }
    }

    /// <summary>Gum's button visual restyles its background per state. With per-state skin rects,
    /// each state instead points the skin at the rect for that state so hover and press show in the
    /// skin art; without them the saved built-in states are restored.</summary>
    private static void RefreshButtonSkinStates(Entry entry)
    {
        if (entry.Control is not Button button || button.Visual is not ButtonVisual visual || entry.SkinTexture is null || entry.Skin is not { } nine)
            return;
        // Either rect switches the button to per-state skin rects.
        if (entry.SkinRectHover.Length > 0 || entry.SkinRectPressed.Length > 0)
        {
            // Saved only once, so repeated refreshes keep Gum's originals rather than the
            // replacements.
            entry.SavedButtonStateApplies ??= visual.ButtonCategory.States
                .Select(s => (s.Name, s.Apply)).ToList();
            foreach (var state in visual.ButtonCategory.States)
            {
                string stateName = state.Name;
                // The state name is copied into a local so each closure keeps its own name.
                state.Apply = () =>
                {
                    string rect = stateName switch
                    {
                        "Pushed" => FirstNonEmpty(entry.SkinRectPressed, entry.SkinRectHover, entry.SkinRect),
                        "Highlighted" or "HighlightedFocused" => FirstNonEmpty(entry.SkinRectHover, entry.SkinRect),
                        _ => entry.SkinRect,
                    };
                    ApplyNineSliceRect(nine, rect);
                    // Per-state skins ignore any tint and show the art in its own colors.
                    nine.Color = Color.White;
                };
            }
        }
        else
        {
            RestoreButtonStates(entry, visual);
        }
        // Reapplies the current state so the new rects show without waiting for pointer movement.
        button.UpdateState();
    }

    /// <summary>Puts back the state applies an entry's skin rects replaced.</summary>
    private static void RestoreButtonStates(Entry entry, ButtonVisual visual)
    {
        if (entry.SavedButtonStateApplies is null)
            return;
        foreach (var state in visual.ButtonCategory.States)
            foreach (var (name, apply) in entry.SavedButtonStateApplies)
                if (state.Name == name)
                    state.Apply = apply;
        entry.SavedButtonStateApplies = null;
    }

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var v in values)
            if (v.Length > 0)
                return v;
        return "";
    }

    /// <summary>Removes a skin: a panel's skin is hidden; other kinds get Gum's built-in styling,
    /// background color, tint and button states back.</summary>
    private static void ClearSkin(Entry entry)
    {
        entry.SkinAsset = "";
        // A control that was never skinned has nothing to restore beyond the name.
        bool wasSkinned = entry.SkinTexture is not null;
        entry.SkinTexture = null;
        if (!wasSkinned)
            return;
        var nine = entry.Skin!;
        if (entry.Kind == "panel")
        {
            nine.Visible = false;
            nine.Texture = null;
            return;
        }
        var styles = ActiveStyle.NineSlice;
        // A window goes back to the panel style; other skinned kinds to the bordered style.
        nine.ApplyState(entry.Kind == "window" ? styles.Panel : styles.Bordered);
        nine.CustomFrameTextureCoordinateWidth = null;
        // Restore the visual's own color, then the tint.
        if (entry.SavedVisualColor is { } saved)
        {
            SetVisualBackgroundColor(entry.Control, saved);
            entry.SavedVisualColor = null;
        }
        // The tint is reapplied after the style, which would otherwise reset the color.
        if (entry.Tint is { } tint)
            nine.Color = tint;
        if (entry.Control is Button button && button.Visual is ButtonVisual buttonVisual)
        {
            RestoreButtonStates(entry, buttonVisual);
            button.UpdateState();
        }
        else if (entry.Control is TextBox or PasswordBox or ScrollViewer)
        {
            // Refreshes Gum's state styling after the built-in look is back.
            entry.Control.UpdateState();
        }
    }

    /// <summary>Saves a control's own background color (once) and sets it to white, so the skin art
    /// shows in its own colors; <see cref="ClearSkin"/> restores the saved color.</summary>
    private static void UntintVisual(Entry entry)
    {
        // Saved only once, so a second skin doesn't save white as the original.
        entry.SavedVisualColor ??= GetVisualBackgroundColor(entry.Control);
        // Visuals with no known background color, such as a panel, are left alone.
        if (entry.SavedVisualColor is not null)
            SetVisualBackgroundColor(entry.Control, Color.White);
    }

    private static Color? GetVisualBackgroundColor(FrameworkElement control)
    {
        switch (control.Visual)
        {
            case ButtonVisual button:
                return button.BackgroundColor;
            case WindowVisual window:
                return window.BackgroundColor;
            case TextBoxVisual textBox:
                return textBox.BackgroundColor;
            case PasswordBoxVisual passwordBox:
                return passwordBox.BackgroundColor;
            case ScrollViewerVisual scroll:
                return scroll.BackgroundColor;
            default:
                return null;
        }
    }

    private static void SetVisualBackgroundColor(FrameworkElement control, Color color)
    {
        switch (control.Visual)
        {
            case ButtonVisual button:
                button.BackgroundColor = color;
                break;
            case WindowVisual window:
                window.BackgroundColor = color;
                break;
            case TextBoxVisual textBox:
                textBox.BackgroundColor = color;
                break;
            case PasswordBoxVisual passwordBox:
                passwordBox.BackgroundColor = color;
                break;
            case ScrollViewerVisual scroll:
                scroll.BackgroundColor = color;
                break;
        }
    }
}

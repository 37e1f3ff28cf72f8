using System;
using System.Collections.Generic;
using GClient.Animations;
using Gum.Forms.Controls;
using Gum.Forms.DefaultVisuals.V3;
using Gum.GueDeriving;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GClient.UI;

public sealed partial class GuiManager
{
    /// <summary>One live control: the Gum control plus the pieces its scripted properties steer
    /// (the image's sprite, the window's title label) and the event interests scripts
    /// register via set("listen").</summary>
    private sealed class Entry(string name, string kind, FrameworkElement control, Label? titleLabel, SpriteRuntime? sprite = null, RectangleRuntime? background = null, NineSliceRuntime? skin = null)
    {
        /// <summary>
        /// The script handle; also the key in the controls dictionary.
        /// </summary>
        public string Name { get; } = name;
        public string Kind { get; } = kind;
        public FrameworkElement Control { get; } = control;
        public Label? TitleLabel { get; } = titleLabel;
        public SpriteRuntime? Sprite { get; } = sprite;
        /// <summary>Unfilled rectangle behind a panel's contents; null for other kinds.</summary>
        public RectangleRuntime? Background { get; } = background;
        /// <summary>Nine-slice backing a control can be skinned through (a window, panel, button,
        /// text box or scroll control); null for kinds without one.</summary>
        public NineSliceRuntime? Skin { get; } = skin;
        /// <summary>The image asset last set; restored when an actor is cleared.</summary>
        public string? ImageAsset { get; set; }
        /// <summary>The part of the image shown, 'left,top,width,height'; empty = the whole texture.</summary>
        public string ImageRect { get; set; } = "";
        /// <summary>The control's own scale, multiplied into its size.</summary>
        public float Scale { get; set; } = 1f;
        /// <summary>Design-to-pixel factors from the parent's child space.</summary>
        public float Sx { get; set; } = 1f;
        /// <summary>
        /// Both are 1 for a control on the screen root.
        /// </summary>
        public float Sy { get; set; } = 1f;
        /// <summary>A stretch control's mode: stretch, fit or fill.</summary>
        public string StretchMode { get; set; } = "stretch";
        /// <summary>The factors a stretch control gives its children.</summary>
        public float ChildSx { get; set; } = 1f;
        /// <summary>
        /// Differ from Sx/Sy only on stretch controls; other kinds pass their own factors down.
        /// </summary>
        public float ChildSy { get; set; } = 1f;
        /// <summary>Set while this entry draws an actor instead of its <see cref="ImageAsset"/>:
        /// the scripted pose composites off-screen and the panel shows the result —
        /// clearing it drops the render target and restores the image.</summary>
        public GuiActor? Actor { get; set; }
        /// <summary>The size as the script set it, in design units; null until set.</summary>
        public float? BaseWidth { get; set; }
        /// <summary>
        /// Null means the size was never set, so Gum's default layout size stands.
        /// </summary>
        public float? BaseHeight { get; set; }
        /// <summary>Script-set design position; applied multiplied by the parent factor.</summary>
        public float? BaseX { get; set; }
        /// <summary>
        /// Null leaves Gum's own placement.
        /// </summary>
        public float? BaseY { get; set; }
        /// <summary>Script-set design font size, before scaling.</summary>
        public int? BaseFontSize { get; set; }
        /// <summary>
        /// Border values are in design units and are scaled by the smaller parent factor.
        /// </summary>
        public float? BaseBorderSize { get; set; }
        public float? BaseBorderRadius { get; set; }
        /// <summary>A stretch control's inner container, where its children go.</summary>
        public ContainerRuntime? Content { get; set; }
        /// <summary>
        /// Null makes the virtual size the control's own design size, a factor of 1.
        /// </summary>
        public float? VirtualW { get; set; }
        public float? VirtualH { get; set; }
        /// <summary>Skin art asset name (empty = the built-in skin).</summary>
        public string SkinAsset { get; set; } = "";
        /// <summary>The part of the skin art used, 'left,top,width,height'; empty = the whole texture.</summary>
        public string SkinRect { get; set; } = "";
        /// <summary>Per-state button rects (empty = <see cref="SkinRect"/>): highlight falls back to the idle
        /// rect, press falls back to hover then idle.</summary>
        public string SkinRectHover { get; set; } = "";
        /// <summary>
        /// Empty means the idle or hover rect stands in, as per the fallback above.
        /// </summary>
        public string SkinRectPressed { get; set; } = "";
        /// <summary>The skin's border width in the art; null leaves the nine-slice default.</summary>
        public double? SkinBorder { get; set; }
        /// <summary>The applied skin texture; null while the built-in skin shows.</summary>
        public Texture2D? SkinTexture { get; set; }
        /// <summary>The visual's own background color, saved while a skin replaces it and restored
        /// when the skin is cleared; null = not saved.</summary>
        public Color? SavedVisualColor { get; set; }
        /// <summary>
        /// The window color set by script; a skin texture is drawn through it.
        /// </summary>
        public Color? Tint { get; set; }
        /// <summary>The button's original state applies, saved while per-state skin rects replace them
        /// (null = the originals are in place; see <see cref="Button.UpdateState"/>).</summary>
        public List<(string Name, Action Apply)>? SavedButtonStateApplies { get; set; }
        /// <summary>The parent control's script name, or null for window space.</summary>
        public string? Parent { get; set; }
        /// <summary>
        /// Set once the cursor hook is added so it is never added twice.
        /// </summary>
        public bool EventHooked { get; set; }
        /// <summary>Event names the script asked for via set("listen", …); the event polls only
        /// queue notifications for controls with listeners.</summary>
        public HashSet<string> Listened { get; } = [];
    }
}

using System;
using RenderingLibrary.Math.Geometry;
using System.Linq;
using Gum.DataTypes;
using Gum.Forms.Controls;
using Gum.GueDeriving;
using Gum.Managers;
using Gum.Wireframe;
using Microsoft.Xna.Framework;

namespace GClient.UI;

public sealed partial class GuiManager
{
    /// <summary>Applies a control's script-set position, size, font size and border, given in design
    /// units, scaled to pixels: positions by the parent's factors, sizes also by the control's own
    /// scale, text and borders by the smaller factor.</summary>
    private void ApplyGeometry(Entry entry)
    {
        // The units already include the control's own scale; positions use only the parent factor.
        var (unitsX, unitsY) = UnitsOf(entry);
        if (entry.BaseX is { } x)
            entry.Control.X = x * entry.Sx;
        if (entry.BaseY is { } y)
            entry.Control.Y = y * entry.Sy;
        if (entry.BaseWidth is { } width)
        {
            entry.Control.Width = width * unitsX;
            // Units switch to absolute only once a size is set, so Gum's default sizing holds
            // until then.
            entry.Control.WidthUnits = DimensionUnitType.Absolute;
        }
        if (entry.BaseHeight is { } height)
        {
            entry.Control.Height = height * unitsY;
            entry.Control.HeightUnits = DimensionUnitType.Absolute;
        }
        // Text and borders use the smaller factor so they never stretch past the tighter axis.
        var uniform = UniformOf(entry);
        if (entry.BaseFontSize is { } size && entry.Control is Label label && label.Visual is TextRuntime text)
            text.FontSize = Math.Clamp((int)MathF.Round(size * uniform), 1, 256);
        if (entry.Background is { } background)
        {
            if (entry.BaseBorderSize is { } border)
                background.StrokeWidth = border * uniform;
            if (entry.BaseBorderRadius is { } radius)
                background.CornerRadius = radius * uniform;
        }
        // A stretch control relays its content after every geometry change.
        if (entry.Kind == "stretch")
            LayoutStretch(entry);
    }

    /// <summary>Sizes and centres a stretch control's content for its virtual size: stretch scales
    /// each axis on its own, fit keeps the smaller factor on both, fill the larger; the children are
    /// rescaled when the factors change.</summary>
    private void LayoutStretch(Entry s)
    {
        if (s.Content is not { } content)
            return;
        // Script-set sizes use the design size times the parent factor, skipping the own scale.
        float extentWidth = s.BaseWidth is { } w ? w * s.Sx : s.Control.Visual.GetAbsoluteWidth();
        float extentHeight = s.BaseHeight is { } h ? h * s.Sy : s.Control.Visual.GetAbsoluteHeight();
        float designWidth = s.VirtualW ?? DesignWidth(s), designHeight = s.VirtualH ?? DesignHeight(s);
        // A zero design size keeps the parent factor rather than dividing by zero.
        float sx = designWidth > 0 ? extentWidth / designWidth : s.Sx;
        float sy = designHeight > 0 ? extentHeight / designHeight : s.Sy;
        // Example: a 400 by 300 frame with a 200 by 200 virtual size gives 2 and 1.5; fit uses
        // 1.5, fill 2.
        if (s.StretchMode == "fit")
            sx = sy = MathF.Min(sx, sy);
        else if (s.StretchMode == "fill")
            sx = sy = MathF.Max(sx, sy);
        content.Width = designWidth * sx;
        content.Height = designHeight * sy;
        // Centred on both axes; with fill the overflow is clipped by the frame.
        content.X = (extentWidth - designWidth * sx) / 2;
        content.Y = (extentHeight - designHeight * sy) / 2;
        if (MathF.Abs(sx - s.ChildSx) < 0.00001f && MathF.Abs(sy - s.ChildSy) < 0.00001f)
            return; // steady-state layout must not pay for unchanged children scaling
        // Recorded before relayout so children read the new factors.
        s.ChildSx = sx;
        s.ChildSy = sy;
        RelayoutChildren(s);
    }

    /// <summary>Gives a parent's children its child-space factors: a stretch control's content
    /// factors, otherwise the parent's own.</summary>
    private void RelayoutChildren(Entry parent)
    {
        float sx = parent.Kind == "stretch" ? parent.ChildSx : parent.Sx, sy = parent.Kind == "stretch" ? parent.ChildSy : parent.Sy;
        // Copied to a list so geometry changes during the walk don't disturb the enumeration.
        foreach (var child in _controls.Values.Where(c => c.Parent == parent.Name).ToList())
            SetFactors(child, sx, sy);
    }

    /// <summary>Sets a control's factors and reapplies its geometry, passing them on down the tree;
    /// unchanged factors stop the walk.</summary>
    private void SetFactors(Entry entry, float sx, float sy)
    {
        // Factors within 0.00001 count as unchanged, which stops the walk down subtrees.
        if (MathF.Abs(entry.Sx - sx) < 0.00001f && MathF.Abs(entry.Sy - sy) < 0.00001f)
            return;
        entry.Sx = sx;
        entry.Sy = sy;
        ApplyGeometry(entry);
        // A stretch control's children are relaid inside LayoutStretch.
        if (entry.Kind != "stretch")
            RelayoutChildren(entry);
    }


    /// <summary>Parses a text style string: 'b' bold, 'i' italic, 'c' centred.
    /// Throws on an unknown letter; <see cref="Set"/> logs it and moves on.</summary>
    private static (bool Bold, bool Italic, bool Centered) ParseStyle(string style)
    {
        bool bold = false, italic = false, centered = false;
        foreach (char c in style)
        {
            // Letters are case-insensitive and repeats are harmless.
            switch (char.ToLowerInvariant(c))
            {
                case 'b': bold = true; break;
                case 'i': italic = true; break;
                case 'c': centered = true; break;
                default: throw new FormatException($"style knows 'b', 'i', 'c', got '{c}' in '{style}'");
            }
        }
        return (bold, italic, centered);
    }

    /// <summary>Parses 'r,g,b' or 'r,g,b,a' (0–255; alpha optional, default 255); false for
    /// anything else.</summary>
    private static bool TryParseColor(string spec, out byte r, out byte g, out byte b, out byte a)
    {
        r = g = b = 0;
        a = 255;
        var parts = spec.Split(',');
        // Three or four parts only; spaces around a number are allowed by byte parsing.
        if (parts.Length is not 3 and not 4)
            return false;
        if (parts.Length == 4 && !byte.TryParse(parts[3], out a))
            return false;
        return byte.TryParse(parts[0], out r) && byte.TryParse(parts[1], out g) && byte.TryParse(parts[2], out b);
    }

    /// <summary>
    /// Example: scale 2 under parent factors 1.5 and 1 gives 3 and 2.
    /// </summary>
    private static (float X, float Y) UnitsOf(Entry entry) => (entry.Scale * entry.Sx, entry.Scale * entry.Sy);

    /// <summary>The smaller factor, for text and border sizes.</summary>
    private static float UniformOf(Entry entry) => Math.Min(entry.Sx, entry.Sy);

    /// <summary>A control's design width: its script-set width, or its current width in design units.</summary>
    private static float DesignWidth(Entry entry) => entry.BaseWidth ?? entry.Control.Visual.GetAbsoluteWidth() / entry.Sx;

    /// <summary>A control's design height: its script-set height, or its current height in design units.</summary>
    private static float DesignHeight(Entry entry) => entry.BaseHeight ?? entry.Control.Visual.GetAbsoluteHeight() / entry.Sy;
}

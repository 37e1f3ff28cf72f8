using System.Globalization;

namespace GShared.Players;

public readonly record struct Rgb(byte R, byte G, byte B);

/// <summary>
/// The five body colours in slot order: 0 skin, 1 coat, 2 sleeves, 3 shoes, 4 belt. Scripts see
/// each slot as the text "r,g,b".
/// </summary>
public readonly record struct PlayerColors(Rgb Skin, Rgb Coat, Rgb Sleeves, Rgb Shoes, Rgb Belt)
{
    public const int SlotCount = 5;

    public static PlayerColors Default { get; } = new(
        new Rgb(255, 214, 170), new Rgb(255, 255, 255), new Rgb(200, 30, 30), new Rgb(60, 40, 20), new Rgb(20, 20, 20));

    public static bool IsValidSlot(int slot) => slot is >= 0 and < SlotCount;

    public static bool TryParseSlot(string text, out int slot) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out slot) && IsValidSlot(slot);

    /// <summary>Parses "r,g,b" with 0-255 values; spaces around each number are allowed.</summary>
    public static bool TryParseColor(string? text, out Rgb color)
    {
        color = default;
        var parts = text?.Split(',');
        if (parts is not { Length: 3 }) return false;
        var values = new byte[3];
        for (var i = 0; i < 3; i++)
            if (!byte.TryParse(parts[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out values[i]))
                return false;
        color = new Rgb(values[0], values[1], values[2]);
        return true;
    }

    /// <summary>A copy with one slot replaced; an invalid slot leaves the copy unchanged.</summary>
    public PlayerColors With(int slot, Rgb color) => slot switch
    {
        0 => this with { Skin = color },
        1 => this with { Coat = color },
        2 => this with { Sleeves = color },
        3 => this with { Shoes = color },
        4 => this with { Belt = color },
        _ => this,
    };

    /// <summary>One slot as "r,g,b", or "" for an invalid slot.</summary>
    public string Format(int slot)
    {
        if (!IsValidSlot(slot)) return "";
        var c = slot switch { 0 => Skin, 1 => Coat, 2 => Sleeves, 3 => Shoes, _ => Belt };
        return $"{c.R},{c.G},{c.B}";
    }

    public string[] ToStrings() => [Format(0), Format(1), Format(2), Format(3), Format(4)];

    /// <summary>Slots from "r,g,b" strings; a missing, null or unparsable entry keeps the default.</summary>
    public static PlayerColors FromStrings(IReadOnlyList<string?> colors)
    {
        var result = Default;
        for (var i = 0; i < SlotCount && i < colors.Count; i++)
            if (TryParseColor(colors[i], out var color))
                result = result.With(i, color);
        return result;
    }
}

// Stand-in for the Gum UI library: the laid-out text a TextRuntime draws.
// Decision: with no font (no creator, or the creator returned null) text is still measured, with
// fallback metrics of 0.6 x FontSize per character and 1.4 x FontSize per line, and is not drawn.
namespace RenderingLibrary.Graphics;

/// <summary>The laid-out string of a TextRuntime: lines wrapped at its width, and their metrics.</summary>
public class Text
{
    private string _raw = "";
    private float? _wrapWidth;
    private int _fallbackSize;
    private float _fontScale = 1f;
    private bool _dirty = true;
    private readonly List<string> _lines = [];
    private float _width;

    public BitmapFont? BitmapFont { get; private set; }

    public float FontScale => _fontScale;

    public float LineHeightMultiplier => 1f;

    public int LineHeightInPixels => BitmapFont?.LineHeightInPixels ?? (int)MathF.Ceiling(_fallbackSize * 1.4f);

    public IEnumerable<string> WrappedText => Lines;

    public float WrappedTextWidth
    {
        get
        {
            _ = Lines;
            return _width;
        }
    }

    public float WrappedTextHeight => Lines.Count * LineHeight;

    internal float Scale => _fontScale * SystemManagers.GlobalFontScale;

    internal float LineHeight => LineHeightInPixels * LineHeightMultiplier * Scale;

    /// <summary>Takes the runtime's current values; a change marks the wrap for redoing.</summary>
    internal void Set(string raw, BitmapFont? font, int fallbackSize, float fontScale, float? wrapWidth)
    {
        if (raw == _raw && font == BitmapFont && fallbackSize == _fallbackSize && fontScale == _fontScale && wrapWidth == _wrapWidth)
            return;
        (_raw, BitmapFont, _fallbackSize, _fontScale, _wrapWidth, _dirty) = (raw, font, fallbackSize, fontScale, wrapWidth, true);
    }

    internal float Measure(string s) =>
        (BitmapFont is { } font ? font.Font.MeasureString(s).X : s.Length * _fallbackSize * 0.6f) * Scale;

    /// <summary>Each '\n' starts a line; with a wrap width, words move down when the line would
    /// pass it (a single word longer than the width keeps its own line).</summary>
    internal List<string> Lines
    {
        get
        {
            if (!_dirty)
                return _lines;
            _dirty = false;
            _lines.Clear();
            if (_raw.Length > 0)
                foreach (var paragraph in _raw.Replace("\r", "").Split('\n'))
                {
                    if (_wrapWidth is not { } wrap)
                    {
                        _lines.Add(paragraph);
                        continue;
                    }
                    var line = "";
                    foreach (var word in paragraph.Split(' '))
                    {
                        var candidate = line.Length == 0 ? word : line + " " + word;
                        if (line.Length > 0 && Measure(candidate) > wrap)
                        {
                            _lines.Add(line);
                            line = word;
                        }
                        else
                        {
                            line = candidate;
                        }
                    }
                    _lines.Add(line);
                }
            _width = _lines.Count == 0 ? 0 : _lines.Max(Measure);
            return _lines;
        }
    }
}

// Stand-in for the renderer: font families by name and estimated text metrics. No font files and
// no glyph rasterizer; no GPU.
using Galvolia.Graphics;

namespace Galvolia.Media;

public sealed class FontManager
{
    // The estimates: every glyph advances this much of the font size, every line this much.
    internal const float AdvanceRatio = 0.6f;
    internal const float LineHeightRatio = 1.2f;

    private readonly Lock _gate = new();
    private readonly List<string> _families = ["Sans Serif", "Serif", "Monospace"];

    public static FontManager Default { get; } = new();

    public IReadOnlyList<string> Families
    {
        get
        {
            lock (_gate)
                return _families.ToArray();
        }
    }

    public string DefaultFamily => _families[0];

    public void Register(string family)
    {
        lock (_gate)
        {
            if (!_families.Contains(family, StringComparer.OrdinalIgnoreCase))
                _families.Add(family);
        }
    }

    // The registered spelling of a family, or the default for an unknown or empty one.
    public string Resolve(string? family)
    {
        lock (_gate)
            return _families.FirstOrDefault(f => string.Equals(f, family, StringComparison.OrdinalIgnoreCase)) ?? DefaultFamily;
    }

    // Every family has the same estimated metrics here.
    public Size MeasureText(string text, string family, float fontSize)
    {
        string[] lines = text.Split('\n');
        return new Size(lines.Max(l => l.Length) * fontSize * AdvanceRatio, lines.Length * fontSize * LineHeightRatio);
    }
}

// Stand-in for the renderer: colour and keying effects. No GPU; OpacityEffect and Invert carry a
// colour map the software preview applies, the rest draw the input unchanged.
using System.Numerics;

namespace Galvolia.Graphics.Effects;

public sealed class HighContrast : FilterEffect;
public sealed class HueRotate : FilterEffect;
public sealed class Lighting : FilterEffect;
public sealed class LumaColor : FilterEffect;
public sealed class Saturate : FilterEffect;
public sealed class Threshold : FilterEffect;
public sealed class EdgeDetection : FilterEffect;
public sealed class Brightness : FilterEffect;
public sealed class Gamma : FilterEffect;
public sealed class ColorGrading : FilterEffect;
public sealed class Curves : FilterEffect;
public sealed class FilmGrain : FilterEffect;
public sealed class Vignette : FilterEffect;
public sealed class LutEffect : FilterEffect;
public sealed class BlendEffect : FilterEffect;
public sealed class Negaposi : FilterEffect;
public sealed class ChromaKey : FilterEffect;
public sealed class ColorKey : FilterEffect;
public sealed class LumaKey : FilterEffect;

public sealed class OpacityEffect : FilterEffect
{
    public IProperty<float> Opacity { get; } = Property.CreateValue(1f);

    protected internal override Func<Vector4, Vector4>? CreateColorMap()
    {
        float opacity = Math.Clamp(Opacity.Value, 0, 1);
        return c => c with { W = c.W * opacity };
    }
}

public sealed class Invert : FilterEffect
{
    protected internal override Func<Vector4, Vector4>? CreateColorMap() => static c => new Vector4(1 - c.X, 1 - c.Y, 1 - c.Z, c.W);
}

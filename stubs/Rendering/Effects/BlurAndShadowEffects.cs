// Stand-in for the renderer: blur, light, shadow and outline effects. No GPU; they record an
// operation and the software preview draws the input unchanged.
namespace Galvolia.Graphics.Effects;

public sealed class Blur : FilterEffect { public IProperty<float> Radius { get; } = Property.CreateValue(10f); }
public sealed class Sharpen : FilterEffect;
public sealed class RadialBlur : FilterEffect;
public sealed class Bokeh : FilterEffect;
public sealed class Bloom : FilterEffect;
public sealed class LightRays : FilterEffect;
public sealed class DropShadow : FilterEffect;
public sealed class InnerShadow : FilterEffect;
public sealed class FlatShadow : FilterEffect;
public sealed class StrokeEffect : FilterEffect;
public sealed class Clipping : FilterEffect;
public sealed class DiagonalClipping : FilterEffect;
public sealed class Dilate : FilterEffect;
public sealed class Erode : FilterEffect;

// Stand-in for the renderer: layout, animation and distortion effects. No GPU; they record an
// operation and the software preview draws the input unchanged.
namespace Galvolia.Graphics.Effects;

public sealed class SplitEffect : FilterEffect;
public sealed class PartsSplitEffect : FilterEffect;
public sealed class DelayAnimationEffect : FilterEffect;
public sealed class RangeAnimatorEffect : FilterEffect;
public sealed class RepeatEffect : FilterEffect;
public sealed class TransformEffect : FilterEffect;
public sealed class MosaicEffect : FilterEffect;
public sealed class ColorShift : FilterEffect;
public sealed class LensChromaticAberration : FilterEffect;
public sealed class ShakeEffect : FilterEffect;
public sealed class DisplacementMapEffect : FilterEffect;
public sealed class MeshWarp : FilterEffect;
public sealed class CornerPin : FilterEffect;
public sealed class Puppet : FilterEffect;
public sealed class WaveRefraction : FilterEffect;
public sealed class PolarCoordinates : FilterEffect;
public sealed class PathFollowEffect : FilterEffect;
public sealed class TextOnPathEffect : FilterEffect;
public sealed class LayerEffect : FilterEffect;
public sealed class PixelSortEffect : FilterEffect;

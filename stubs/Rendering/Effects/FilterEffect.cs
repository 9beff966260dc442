// Stand-in for the renderer: the filter effect base and the context its resource records into.
// No GPU: applying an effect wraps each fragment in a recorded operation.
using System.Numerics;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Filter;
using Galvolia.Graphics.Rendering;
using Galvolia.Graphics.Shaders;
using Galvolia.Media;

namespace Galvolia.Graphics.Effects;

/// <summary>
/// An effect on a picture. Subclasses declare IProperty members; the resource snapshots them.
/// </summary>
public abstract class FilterEffect : EngineObject, IDrawingObject
{
    protected FilterEffect() => Properties = DrawingObjectProperties.Attach(this, typeof(FilterEffect));

    public IReadOnlyList<IProperty> Properties { get; }

    // A per-pixel colour change (straight RGBA 0..1) from the current values, which the software
    // preview can show; null for effects it passes through.
    protected internal virtual Func<Vector4, Vector4>? CreateColorMap() => null;

    public override Resource ToResource(CompositionContext context)
    {
        var resource = new Resource();
        bool versionBumped = true;
        try
        {
            resource.Reconcile(this, context, ref versionBumped);
            return resource;
        }
        catch
        {
            resource.Dispose();
            throw;
        }
    }

    public new class Resource : PropertySnapshotResource
    {
        private Func<Vector4, Vector4>? _colorMap;

        public string EffectName { get; private set; } = string.Empty;

        public IReadOnlyDictionary<string, object?> Parameters { get; private set; } = new Dictionary<string, object?>();

        // The render side's entry; ApplyTo stays overridable per effect.
        public void Apply(FilterEffectContext context) => ApplyTo(context);

        // By default records one operation named after the effect, with its parameter values.
        protected virtual void ApplyTo(FilterEffectContext context)
            => context.Apply(new FilterOperation(EffectName, Parameters, _colorMap));

        protected override void Capture(EngineObject obj)
        {
            var effect = (FilterEffect)obj;
            EffectName = effect.GetType().Name;
            Parameters = effect.Properties.ToDictionary(p => p.Name, p => p.GetValue());
            _colorMap = effect.CreateColorMap();
        }
    }
}

/// <summary>
/// What an effect's resource applies itself to: one target fragment per input picture. Each call
/// replaces every target with one that records the step.
/// </summary>
public sealed class FilterEffectContext
{
    private readonly RenderNodeContext _render;
    private readonly List<RenderFragmentHandle> _targets;

    public FilterEffectContext(RenderNodeContext render)
    {
        _render = render;
        _targets = [.. render.Inputs];
    }

    public IReadOnlyList<RenderFragmentHandle> Targets => _targets;

    public Rect? TargetDomain => _render.TargetDomain;

    public void Apply(FilterOperation operation)
    {
        for (int i = 0; i < _targets.Count; i++)
            _targets[i] = _render.Effect(_targets[i], operation);
    }

    public void ShaderGraph(ShaderGraphDescription description)
    {
        // A graph with no picture entering it still draws its output image, over its own bounds or
        // else the target domain.
        if (_targets.Count == 0)
            _targets.Add(RenderFragmentHandle.Blank(description.Output.ResolveBounds(Rect.Empty) is { IsEmpty: false } bounds
                ? bounds
                : _render.RequireTargetDomain()));
        for (int i = 0; i < _targets.Count; i++)
            _targets[i] = _render.ShaderGraph(_targets[i], description, []);
    }
}

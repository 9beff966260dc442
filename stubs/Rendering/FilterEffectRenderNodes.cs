// Stand-in for the renderer: the render nodes that apply a filter effect and that stand for the
// picture entering one. No GPU; the effect only records operations on the fragments.
using Galvolia.Graphics.Effects;

namespace Galvolia.Graphics.Rendering;

/// <summary>
/// Applies an effect's resource to what its children publish. The resource is the caller's: this
/// node does not dispose it.
/// </summary>
public class FilterEffectRenderNode : ContainerRenderNode
{
    private int _version;

    public FilterEffectRenderNode(FilterEffect.Resource effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        Effect = effect;
        _version = effect.Version;
    }

    public FilterEffect.Resource Effect { get; private set; }

    // True (and marked changed) when the resource is another one or has been reconciled since.
    public bool Update(FilterEffect.Resource effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        if (ReferenceEquals(Effect, effect) && _version == effect.Version)
            return false;

        Effect = effect;
        _version = effect.Version;
        MarkChanged();
        return true;
    }

    public override void Process(RenderNodeContext context)
    {
        // A disposed resource has nothing left to apply; the picture passes through.
        if (Effect.IsDisposed)
        {
            base.Process(context);
            return;
        }

        var effectContext = new FilterEffectContext(context);
        Effect.Apply(effectContext);
        foreach (RenderFragmentHandle target in effectContext.Targets)
            context.Publish(target);
    }
}

/// <summary>
/// The picture entering the effect a graph renders as: the current binding's inputs, or a blank
/// picture over the target domain when the graph is rendered on its own.
/// </summary>
public sealed class FilterEffectInputRenderNode : RenderNode
{
    public override void Process(RenderNodeContext context)
    {
        if (context.Binding is { } binding)
        {
            foreach (RenderFragmentHandle input in binding.Inputs)
                context.Publish(input);
            return;
        }

        context.Publish(RenderFragmentHandle.Blank(context.RequireTargetDomain()));
    }
}

/*
 * Holds a shader graph description with the render node for its source and those for external
 * images, keeps wrapper children for them, and in Process turns the child outputs into shader
 * graph fragments. SetGraph stores the description and rebuilds the children only when the source
 * or the external list changes by reference. It then refreshes each child and marks the node
 * changed if anything moved. Process publishes nothing without a description and defers to the
 * base filter in the plain case without external images. Otherwise it applies the graph to each
 * source fragment, with the external fragments attached.
 */
using Galvolia.Graphics;
using Galvolia.Graphics.Effects;
using Galvolia.Graphics.Rendering;
using Galvolia.Graphics.Shaders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvolia.NodeGraph.Nodes.Shaders;

// Carries one built description from composition to execution on the render tree. Per evaluation
// only the render nodes feeding its inputs are reconciled.
internal sealed class ShaderGraphRenderNode : FilterEffectRenderNode
{
    private ShaderGraphDescription? _description;
    private RenderNode? _source;
    private IReadOnlyList<RenderNode> _externals = [];

    public ShaderGraphRenderNode(FilterEffect.Resource effect)
        : base(effect)
    {
    }

    internal ShaderGraphDescription? Description => _description;

    public void SetGraph(
        ShaderGraphDescription? description,
        RenderNode? source,
        IReadOnlyList<RenderNode> externals)
    {
        // A new description instance alone is enough to mark the node changed.
        bool changed = !ReferenceEquals(_description, description);
        _description = description;

        if (!ReferenceEquals(_source, source) || !SamePictures(_externals, externals))
        {
            ReplacePictures(source, externals);
            changed = true;
        }

        // Every child is refreshed even after a change has been found, because |= still evaluates
        // its right-hand side.
        foreach (RenderNode child in Children)
        {
            changed |= child is PictureInput input
                ? input.Refresh()
                : child is ReferencesChildRenderNode picture && picture.Update(picture.Child);
        }

        if (changed)
        {
            MarkChanged();
        }
    }

    /// <summary>
    /// Compares by reference and in order, so the same nodes in another order count as different.
    /// </summary>
    private static bool SamePictures(IReadOnlyList<RenderNode> current, IReadOnlyList<RenderNode> next)
    {
        if (current.Count != next.Count)
        {
            return false;
        }

        for (int i = 0; i < current.Count; i++)
        {
            if (!ReferenceEquals(current[i], next[i]))
            {
                return false;
            }
        }

        return true;
    }

    private void ReplacePictures(RenderNode? source, IReadOnlyList<RenderNode> externals)
    {
        // Old wrappers are taken out of the tree before they are disposed.
        RenderNode[] previous = Children.ToArray();
        RemoveRange(0, previous.Length);
        foreach (RenderNode old in previous)
        {
            old.Dispose();
        }

        _source = source;
        _externals = externals;

        // With external images the source is wrapped as well, so it keeps its own output domain.
        if (source is not null)
        {
            RenderNode image = externals.Count == 0
                ? new ReferencesChildRenderNode(source)
                : new PictureInput(source, single: false);
            AddChild(image);
        }

        // Children come in a fixed order, the source wrapper first and then one wrapper per
        // external, and Process relies on this input order.
        foreach (RenderNode external in externals)
        {
            AddChild(new PictureInput(external, single: true));
        }
    }

    public override void Process(RenderNodeContext context)
    {
        ShaderGraphDescription? description = _description;
        if (description is null)
        {
            return;
        }

        Rect? target = context.TargetDomain;
        // True only when there is no source but a target domain exists; one empty fragment then
        // stands in for the source.
        bool empty = _source is null && target.HasValue;
        if (!empty && _externals.Count == 0)
        {
            base.Process(context);
            return;
        }

        // The trailing inputs are the external images; the leading ones come from the source.
        IReadOnlyList<RenderFragmentHandle> inputs = context.Inputs;
        // Each single-mode PictureInput publishes exactly one fragment, so the last
        // _externals.Count inputs are the externals. Example: a source giving 2 fragments plus 1
        // external makes 3 inputs, so sourceCount is 2, externals is [inputs[2]], and two shader
        // graph fragments are published.
        int sourceCount = inputs.Count - _externals.Count;
        // If fewer inputs arrive than there are externals, sourceCount is negative; every input is
        // then taken as an external, and the source loop does nothing.
        int firstExternal = Math.Max(sourceCount, 0);
        var externals = new RenderFragmentHandle[inputs.Count - firstExternal];
        for (int i = 0; i < externals.Length; i++)
        {
            externals[i] = inputs[firstExternal + i];
        }

        if (empty)
        {
            context.Publish(context.ShaderGraph(PictureInput.Empty(context, target!.Value), description, externals));
            return;
        }

        // With no source and no target domain, every input is an external, so this loop runs zero
        // times and nothing is published.
        for (int i = 0; i < sourceCount; i++)
        {
            context.Publish(context.ShaderGraph(inputs[i], description, externals));
        }
    }

    // Gives a picture an output domain before the filter sees it. A single picture that can
    // already be used as a value input passes through untouched.
    private sealed class PictureInput : ContainerRenderNode
    {
        private readonly ReferencesChildRenderNode _picture;
        private readonly bool _single;

        public PictureInput(RenderNode picture, bool single)
        {
            _picture = new ReferencesChildRenderNode(picture);
            _single = single;
            AddChild(_picture);
        }

        public bool Refresh()
        {
            if (_picture.Update(_picture.Child))
            {
                MarkChanged();
            }

            // Also reports changes that were pending earlier, not only the one found now.
            return HasChanges;
        }

        public override void Process(RenderNodeContext context)
        {
            IReadOnlyList<RenderFragmentHandle> inputs = context.Inputs;

            Rect found = default;
            // Bounds fall back from a finite isolation domain of positive size to the target
            // domain, and then to a unit rectangle at the origin.
            Rect bounds = context.TryCalculateFiniteIsolationDomain(ref found)
                          && found.Width > 0 && found.Height > 0
                ? found
                : context.TargetDomain ?? new Rect(0, 0, 1, 1);

            if (!_single)
            {
                // Non-single mode passes each input through or layers it alone, keeping one output
                // per input.
                foreach (RenderFragmentHandle input in inputs)
                {
                    context.Publish(input.CanBeUsedAsValueInput
                        ? input
                        : context.Layer([input], bounds, canBeUsedAsShadowInput: false));
                }

                return;
            }

            if (inputs is [{ CanBeUsedAsValueInput: true } bare])
            {
                context.Publish(bare);
                return;
            }

            // No inputs give an empty fragment; several inputs, or a single one that cannot serve
            // as a value input, are layered into one fragment over the bounds.
            context.Publish(inputs.Count == 0
                ? Empty(context, bounds)
                : context.Layer(inputs, bounds, canBeUsedAsShadowInput: false));
        }

        public static RenderFragmentHandle Empty(RenderNodeContext context, Rect bounds)
        {
            // Paints nothing with no brush or pen, giving a blank fragment that still covers the
            // bounds.
            return context.PaintedSource(
                0,
                static (_, _, _, _) => { },
                brush: null,
                pen: null,
                bounds,
                RenderHitTestContract.OutputBounds,
                RenderScaleContract.Vector,
                RenderDeviceGridSensitivity.DeviceSpatialUnitless,
                canBeUsedAsShadowInput: true);
        }
    }
}

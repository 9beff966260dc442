/*
 * A disposable value passed between graph members, filled from another value, from a property
 * adapter, or from an animation sampled at a time.
 */
using Galvolia.Animation;
using Galvolia.Engine;
using Galvolia.Extensibility;

namespace Galvolia.NodeGraph.Composition;

public interface IItemValue : IDisposable
{
    PropagateResult PropagateFrom(IItemValue source);

    bool TryCopyFrom(IPropertyAdapter source);

    object? GetBoxed();

    bool TryLoadFromAnimation(IKeyFrameAnimation animation, MediaTime time);
}

/*
 * A loop node that repeats its body a fixed number of times, taken from the Count input (default
 * 1). Resource.GetSteps clamps the count and rejects it when IsTooMany reports too many steps.
 * Otherwise it builds one ShaderLoopStep per iteration. Every step shares the same time, measured
 * in seconds since the node's Start, and has a delta of 0.
 */
using System.Diagnostics.CodeAnalysis;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Language;
using Galvolia.NodeGraph.Composition;
using Galvolia.Serialization;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderRepeatNode : ShaderLoopNode
{
    public ShaderRepeatNode()
    {
        Count = AddInput<int>("Count", ShaderPortDisplays.Get(nameof(Count)));
        // The initial count of 1 is set only when the port has a property; the null-conditional
        // call skips it otherwise.
        Count.Property?.SetValue(1);

        Error = AddTextMonitor("Error", NodePortDisplays.Error);
    }

    public InputPort<int> Count { get; }

    private protected override int FixedPortCount => 2;

    public override Resource ToResource(CompositionContext context)
    {
        Resource resource = new();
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

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(ShaderRepeatNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public class Resource : ShaderLoopNode.Resource
    {
        private ItemValue<int>? _count_ItemValue;

        private protected override ShaderLoopStep[]? GetSteps(GraphCompositionContext context, out string? error)
        {
            // Negative counts clamp to 0 and give an empty array; for example, Count -3 produces
            // no steps.
            int count = System.Math.Max(Count, 0);
            if (IsTooMany(count))
            {
                error = TooManySteps(count);
                return null;
            }

            error = null;
            var steps = new ShaderLoopStep[count];
            // Computed once, so all steps share it: with a context time of 5 s and a Start of 2 s,
            // every step gets 3.0.
            double time = (context.Time - RequireOriginal().Start).ToSeconds();
            for (int index = 0; index < count; index++)
            {
                // The arguments are index, total count, time in seconds and a delta of 0.
                steps[index] = new(index, count, time, 0);
            }

            return steps;
        }

        public int Count
        {
            // Reads 0 while unbound, which GetSteps turns into zero steps.
            get => _count_ItemValue?.Value ?? default!;
            set
            {
                if (_count_ItemValue != null)
                    _count_ItemValue.Value = value;
            }
        }

        public new ShaderRepeatNode GetOriginal()
        {
            return (ShaderRepeatNode)base.GetOriginal();
        }

        public new ShaderRepeatNode RequireOriginal()
        {
            return (ShaderRepeatNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            ShaderRepeatNode original = RequireOriginal();
            // When Count is not in ItemIndexMap, the field stays null and the count reads 0.
            if (ItemIndexMap.TryGetValue(original.Count, out int countIndex))
            {
                _count_ItemValue = (ItemValue<int>)ItemValues[countIndex];
            }
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}

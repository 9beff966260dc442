/*
 * A graph node that exposes the current shader loop step as four outputs: index, count, time and
 * delta. The constructor creates the output ports. ToResource builds a Resource and reconciles it
 * against this node. In the Resource, BindNodePortValues finds each port's slot in ItemIndexMap
 * and keeps its ItemValue. Update then copies the context's loop step into those slots through the
 * four properties. If Update runs before binding, the writes are dropped, because the property
 * setters do nothing while their field is null.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;
using Galvolia.Serialization;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderLoopInfoNode : GraphNode
{
    public ShaderLoopInfoNode()
    {
        // Index, Count and Delta take their display from ShaderPortDisplays, keyed by property
        // name, while Time reuses the shared NodePortDisplays.Time.
        Index = AddOutput<int>("Index", ShaderPortDisplays.Get(nameof(Index)));
        Count = AddOutput<int>("Count", ShaderPortDisplays.Get(nameof(Count)));
        Time = AddOutput<float>("Time", NodePortDisplays.Time);
        Delta = AddOutput<float>("Delta", ShaderPortDisplays.Get(nameof(Delta)));
    }

    public OutputPort<int> Index { get; }

    public OutputPort<int> Count { get; }

    public OutputPort<float> Time { get; }

    public OutputPort<float> Delta { get; }

    public override Resource ToResource(CompositionContext context)
    {
        Resource resource = new();
        // Starts true for this first reconcile; the value Reconcile leaves in it is not read here.
        bool versionBumped = true;

        try
        {
            resource.Reconcile(this, context, ref versionBumped);
            return resource;
        }
        catch
        {
            // A resource that fails to reconcile is disposed before the exception is rethrown, so
            // the caller never receives a half-built resource.
            resource.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // When T is exactly this class, nothing is yielded; for any other T, the base properties
        // pass through unchanged.
        if (typeof(T) != typeof(ShaderLoopInfoNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        /// <summary>
        /// Each field stays null until BindNodePortValues finds the matching port in ItemIndexMap.
        /// </summary>
        private ItemValue<int>? _index_ItemValue;
        private ItemValue<int>? _count_ItemValue;
        private ItemValue<float>? _time_ItemValue;
        private ItemValue<float>? _delta_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // When the context carries no loop step, the default ShaderLoopStep is used in its
            // place.
            ShaderLoopStep step = context.LoopStep ?? default;
            Index = step.Index;
            Count = step.Count;
            // The step's time values are cast to float to match the float output ports.
            Time = (float)step.Time;
            Delta = (float)step.Delta;
        }

        public int Index
        {
            // Reads return the type default while the slot is unbound, and the setter ignores
            // writes in that state; the same pattern holds for the other three properties.
            get => _index_ItemValue?.Value ?? default!;
            set
            {
                if (_index_ItemValue != null)
                    _index_ItemValue.Value = value;
            }
        }

        public int Count
        {
            get => _count_ItemValue?.Value ?? default!;
            set
            {
                if (_count_ItemValue != null)
                    _count_ItemValue.Value = value;
            }
        }

        public float Time
        {
            get => _time_ItemValue?.Value ?? default!;
            set
            {
                if (_time_ItemValue != null)
                    _time_ItemValue.Value = value;
            }
        }

        public float Delta
        {
            get => _delta_ItemValue?.Value ?? default!;
            set
            {
                if (_delta_ItemValue != null)
                    _delta_ItemValue.Value = value;
            }
        }

        /// <summary>
        /// These typed wrappers cast the base result, so a resource built from another node type
        /// fails at the cast.
        /// </summary>
        public new ShaderLoopInfoNode GetOriginal()
        {
            return (ShaderLoopInfoNode)base.GetOriginal();
        }

        public new ShaderLoopInfoNode RequireOriginal()
        {
            return (ShaderLoopInfoNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            // The base binding runs first, since ItemIndexMap and ItemValues are read right after
            // it.
            base.BindNodePortValues();
            ShaderLoopInfoNode original = RequireOriginal();
            // A port missing from the map leaves its field null, so that output reads 0 and
            // ignores writes.
            if (ItemIndexMap.TryGetValue(original.Index, out int indexIndex))
            {
                _index_ItemValue = (ItemValue<int>)ItemValues[indexIndex];
            }

            if (ItemIndexMap.TryGetValue(original.Count, out int countIndex))
            {
                _count_ItemValue = (ItemValue<int>)ItemValues[countIndex];
            }

            if (ItemIndexMap.TryGetValue(original.Time, out int timeIndex))
            {
                _time_ItemValue = (ItemValue<float>)ItemValues[timeIndex];
            }

            if (ItemIndexMap.TryGetValue(original.Delta, out int deltaIndex))
            {
                _delta_ItemValue = (ItemValue<float>)ItemValues[deltaIndex];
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

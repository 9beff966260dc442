/*
 * Produces a random float between the Minimum and Maximum inputs each time the graph updates it.
 * The node declares the three ports and gives Maximum the value 1. ToResource builds a reconciled
 * Resource, BindNodePortValues attaches the port item values, and Update draws a fresh weight and
 * blends the bounds. Values come from the shared unseeded generator, so they differ between
 * updates and between runs.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Utilities;

public class RandomSingleNode : GraphNode
{
    public RandomSingleNode()
    {
        Value = AddOutput<float>(nameof(Value), NodePortDisplays.Value);
        Maximum = AddInput<float>(nameof(Maximum), NodePortDisplays.Maximum);
        // The null-conditional skips setting the value when the port has no property; Minimum is
        // given no explicit value here.
        Maximum.Property?.SetValue(1f);
        Minimum = AddInput<float>(nameof(Minimum), NodePortDisplays.Minimum);
    }

    public OutputPort<float> Value { get; }

    public InputPort<float> Maximum { get; }

    public InputPort<float> Minimum { get; }

    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        bool versionBumped = true;
        try
        {
            // On failure, the resource is disposed and the exception rethrown, so no partly
            // reconciled resource is returned.
            res.Reconcile(this, context, ref versionBumped);
            return res;
        }
        catch
        {
            res.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // With T exactly RandomSingleNode, nothing is yielded; other types use the base scan.
        if (typeof(T) != typeof(RandomSingleNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        private ItemValue<float>? _value_ItemValue;
        private ItemValue<float>? _maximum_ItemValue;
        private ItemValue<float>? _minimum_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // NextSingle gives a weight in [0, 1), so weight 0 yields Minimum exactly, while
            // Maximum is only approached, apart from float rounding.
            float weight = Random.Shared.NextSingle();
            // Blends Maximum and Minimum by weight. For example, weight 0.25 with Minimum 2 and
            // Maximum 6 gives 0.25*6 + 0.75*2 = 3. The result lies between the two even if Minimum
            // exceeds Maximum.
            Value = (weight * Maximum) + ((1 - weight) * Minimum);
        }

        public float Value
        {
            // Reads default and drops writes until BindNodePortValues binds the port, so an
            // unbound Maximum or Minimum blends as default.
            get => _value_ItemValue?.Value ?? default;
            set
            {
                if (_value_ItemValue != null) _value_ItemValue.Value = value;
            }
        }

        public float Maximum
        {
            get => _maximum_ItemValue?.Value ?? default;
            set
            {
                if (_maximum_ItemValue != null) _maximum_ItemValue.Value = value;
            }
        }

        public float Minimum
        {
            get => _minimum_ItemValue?.Value ?? default;
            set
            {
                if (_minimum_ItemValue != null) _minimum_ItemValue.Value = value;
            }
        }

        public new RandomSingleNode GetOriginal() => (RandomSingleNode)base.GetOriginal();

        public new RandomSingleNode RequireOriginal() => (RandomSingleNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            RandomSingleNode original = RequireOriginal();
            // Ports missing from ItemIndexMap keep null fields and fall back to default, as the
            // properties show.
            if (ItemIndexMap.TryGetValue(original.Value, out int valueIndex)) _value_ItemValue = (ItemValue<float>)ItemValues[valueIndex];
            if (ItemIndexMap.TryGetValue(original.Maximum, out int maximumIndex)) _maximum_ItemValue = (ItemValue<float>)ItemValues[maximumIndex];
            if (ItemIndexMap.TryGetValue(original.Minimum, out int minimumIndex)) _minimum_ItemValue = (ItemValue<float>)ItemValues[minimumIndex];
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

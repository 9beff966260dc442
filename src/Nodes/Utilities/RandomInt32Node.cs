using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Utilities;

/// <summary>
/// A new Int32 at every evaluation from the smaller to the larger of Minimum and Maximum, both
/// included, each as likely, so the bounds may come in either order.
/// </summary>
public class RandomInt32Node : GraphNode
{
    /// <summary>
    /// Maximum starts at 100 when the port has a property and Minimum at 0, so a new node gives a
    /// whole number from 0 to 100.
    /// </summary>
    public RandomInt32Node()
    {
        Value = AddOutput<int>(nameof(Value), NodePortDisplays.Value);
        Maximum = AddInput<int>(nameof(Maximum), NodePortDisplays.Maximum);
        Maximum.Property?.SetValue(100);
        Minimum = AddInput<int>(nameof(Minimum), NodePortDisplays.Minimum);
    }

    public OutputPort<int> Value { get; }

    public InputPort<int> Maximum { get; }

    public InputPort<int> Minimum { get; }

    /// <summary>
    /// If Reconcile throws, the resource is disposed before rethrowing, so no half-built resource
    /// is returned.
    /// </summary>
    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        bool versionBumped = true;
        try
        {
            res.Reconcile(this, context, ref versionBumped);
            return res;
        }
        catch
        {
            res.Dispose();
            throw;
        }
    }

    /// <summary>
    /// When T is exactly RandomInt32Node this yields nothing; any other T defers to the base scan.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(RandomInt32Node))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        private ItemValue<int>? _value_ItemValue;
        private ItemValue<int>? _maximum_ItemValue;
        private ItemValue<int>? _minimum_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // Random.Shared is unseeded, so every Update produces a new value. The bounds are
            // widened to long so that an upper bound of int.MaxValue stays included.
            long low = Math.Min(Minimum, Maximum);
            long high = Math.Max(Minimum, Maximum);
            Value = (int)Random.Shared.NextInt64(low, high + 1);
        }

        public int Value
        {
            get => _value_ItemValue?.Value ?? default;
            set
            {
                if (_value_ItemValue != null) _value_ItemValue.Value = value;
            }
        }

        /// <summary>
        /// An unbound Maximum or Minimum reads as 0 and writes to it are dropped.
        /// </summary>
        public int Maximum
        {
            get => _maximum_ItemValue?.Value ?? default;
            set
            {
                if (_maximum_ItemValue != null) _maximum_ItemValue.Value = value;
            }
        }

        public int Minimum
        {
            get => _minimum_ItemValue?.Value ?? default;
            set
            {
                if (_minimum_ItemValue != null) _minimum_ItemValue.Value = value;
            }
        }

        public new RandomInt32Node GetOriginal() => (RandomInt32Node)base.GetOriginal();

        public new RandomInt32Node RequireOriginal() => (RandomInt32Node)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            RandomInt32Node original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Value, out int valueIndex)) _value_ItemValue = (ItemValue<int>)ItemValues[valueIndex];
            if (ItemIndexMap.TryGetValue(original.Maximum, out int maximumIndex)) _maximum_ItemValue = (ItemValue<int>)ItemValues[maximumIndex];
            if (ItemIndexMap.TryGetValue(original.Minimum, out int minimumIndex)) _minimum_ItemValue = (ItemValue<int>)ItemValues[minimumIndex];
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

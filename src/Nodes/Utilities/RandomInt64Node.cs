using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Utilities;

/// <summary>
/// A new Int64 at every evaluation from the smaller to the larger of Minimum and Maximum, both
/// included, each as likely, so the bounds may come in either order.
/// </summary>
public class RandomInt64Node : GraphNode
{
    /// <summary>
    /// Maximum starts at 100 when the port has a property and Minimum at 0, so a new node gives a
    /// whole number from 0 to 100.
    /// </summary>
    public RandomInt64Node()
    {
        Value = AddOutput<long>(nameof(Value), NodePortDisplays.Value);
        Maximum = AddInput<long>(nameof(Maximum), NodePortDisplays.Maximum);
        Maximum.Property?.SetValue(100);
        Minimum = AddInput<long>(nameof(Minimum), NodePortDisplays.Minimum);
    }

    public OutputPort<long> Value { get; }

    public InputPort<long> Maximum { get; }

    public InputPort<long> Minimum { get; }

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
    /// When T is exactly RandomInt64Node this yields nothing; any other T defers to the base scan.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(RandomInt64Node))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        private ItemValue<long>? _value_ItemValue;
        private ItemValue<long>? _maximum_ItemValue;
        private ItemValue<long>? _minimum_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // Random.Shared is unseeded, so every Update produces a new value.
            Value = NextInclusive(Random.Shared, Math.Min(Minimum, Maximum), Math.Max(Minimum, Maximum));
        }

        /// <summary>
        /// A value from low to high, both included. NextInt64's upper bound is exclusive, so the
        /// range is shifted where high + 1 would overflow; the whole long range takes raw bits.
        /// </summary>
        internal static long NextInclusive(Random random, long low, long high)
        {
            if (high < long.MaxValue)
                return random.NextInt64(low, high + 1);
            if (low > long.MinValue)
                return random.NextInt64(low - 1, high) + 1;

            Span<byte> bytes = stackalloc byte[sizeof(long)];
            random.NextBytes(bytes);
            return BitConverter.ToInt64(bytes);
        }

        public long Value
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
        public long Maximum
        {
            get => _maximum_ItemValue?.Value ?? default;
            set
            {
                if (_maximum_ItemValue != null) _maximum_ItemValue.Value = value;
            }
        }

        public long Minimum
        {
            get => _minimum_ItemValue?.Value ?? default;
            set
            {
                if (_minimum_ItemValue != null) _minimum_ItemValue.Value = value;
            }
        }

        public new RandomInt64Node GetOriginal() => (RandomInt64Node)base.GetOriginal();

        public new RandomInt64Node RequireOriginal() => (RandomInt64Node)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            RandomInt64Node original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Value, out int valueIndex)) _value_ItemValue = (ItemValue<long>)ItemValues[valueIndex];
            if (ItemIndexMap.TryGetValue(original.Maximum, out int maximumIndex)) _maximum_ItemValue = (ItemValue<long>)ItemValues[maximumIndex];
            if (ItemIndexMap.TryGetValue(original.Minimum, out int minimumIndex)) _minimum_ItemValue = (ItemValue<long>)ItemValues[minimumIndex];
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

/*
 * Outputs a random double on each Update of the node's resource, blended from the Minimum and
 * Maximum inputs. The node declares the three ports, and ToResource builds a Resource through
 * Reconcile. BindNodePortValues then links each port found in ItemIndexMap to a field, and only
 * after that do the Value, Maximum and Minimum properties reach real item values. Before binding,
 * Update would blend two zeros and its write to Value would be dropped.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Utilities;

/// <summary>
/// A new double between Minimum and Maximum at every evaluation, by RandomSingleNode's rule.
/// </summary>
public class RandomDoubleNode : GraphNode
{
    /// <summary>
    /// Maximum is set to 1 only when the port carries a property, because the null-conditional
    /// skips the call otherwise; Minimum keeps whatever initial value AddInput gives it.
    /// </summary>
    public RandomDoubleNode()
    {
        Value = AddOutput<double>(nameof(Value), NodePortDisplays.Value);
        Maximum = AddInput<double>(nameof(Maximum), NodePortDisplays.Maximum);
        Maximum.Property?.SetValue(1d);
        Minimum = AddInput<double>(nameof(Minimum), NodePortDisplays.Minimum);
    }

    public OutputPort<double> Value { get; }

    public InputPort<double> Maximum { get; }

    public InputPort<double> Minimum { get; }

    /// <summary>
    /// On a failing Reconcile the new resource is disposed and the exception rethrown, so no partly
    /// reconciled resource escapes.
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
    /// When T is exactly RandomDoubleNode this yields nothing; any other T defers to the base scan.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(RandomDoubleNode))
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
        /// Null until BindNodePortValues finds the port; the properties below then read the type
        /// default, 0, and ignore writes.
        /// </summary>
        private ItemValue<double>? _value_ItemValue;
        private ItemValue<double>? _maximum_ItemValue;
        private ItemValue<double>? _minimum_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // NextDouble returns a value in [0, 1), so weight 0 gives exactly Minimum, while
            // Maximum is approached but, rounding aside, not reached. With Minimum 2 and Maximum 6
            // the range runs from 2 up to just under 6.
            double weight = Random.Shared.NextDouble();
            // Blends Maximum and Minimum by weight. For example, weight 0.25 with Minimum 2 and
            // Maximum 6 gives 0.25*6 + 0.75*2 = 3. The result lies between the two even if Minimum
            // exceeds Maximum.
            Value = (weight * Maximum) + ((1 - weight) * Minimum);
        }

        public double Value
        {
            get => _value_ItemValue?.Value ?? default;
            set
            {
                if (_value_ItemValue != null) _value_ItemValue.Value = value;
            }
        }

        public double Maximum
        {
            get => _maximum_ItemValue?.Value ?? default;
            set
            {
                if (_maximum_ItemValue != null) _maximum_ItemValue.Value = value;
            }
        }

        public double Minimum
        {
            get => _minimum_ItemValue?.Value ?? default;
            set
            {
                if (_minimum_ItemValue != null) _minimum_ItemValue.Value = value;
            }
        }

        public new RandomDoubleNode GetOriginal() => (RandomDoubleNode)base.GetOriginal();

        public new RandomDoubleNode RequireOriginal() => (RandomDoubleNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            RandomDoubleNode original = RequireOriginal();
            // Ports absent from ItemIndexMap leave their field null instead of failing.
            if (ItemIndexMap.TryGetValue(original.Value, out int valueIndex)) _value_ItemValue = (ItemValue<double>)ItemValues[valueIndex];
            if (ItemIndexMap.TryGetValue(original.Maximum, out int maximumIndex)) _maximum_ItemValue = (ItemValue<double>)ItemValues[maximumIndex];
            if (ItemIndexMap.TryGetValue(original.Minimum, out int minimumIndex)) _minimum_ItemValue = (ItemValue<double>)ItemValues[minimumIndex];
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

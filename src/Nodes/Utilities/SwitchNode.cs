/*
 * Routes one of two untyped inputs to an untyped output, chosen by a bool input. ToResource builds
 * and reconciles a Resource. In BindNodePortValues the Resource ties each of the four ports to its
 * ItemValues slot. Update then reads Condition and copies the chosen branch's value to Output.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Utilities;

/// <summary>
/// Passes on True's value while Condition holds and False's otherwise. The values are of any type;
/// a number or string arriving on Condition is converted to a bool (e.g. 0 is false).
/// </summary>
public class SwitchNode : GraphNode
{
    public SwitchNode()
    {
        // nameof keeps each port's name equal to its property name, so renaming the property
        // renames the port.
        Output = AddOutput<object>(nameof(Output), NodePortDisplays.Output);
        Condition = AddInput<bool>(nameof(Condition), NodePortDisplays.Condition);
        True = AddInput<object>(nameof(True), NodePortDisplays.True);
        False = AddInput<object>(nameof(False), NodePortDisplays.False);
    }

    public OutputPort<object> Output { get; }

    public InputPort<bool> Condition { get; }

    public InputPort<object> True { get; }

    public InputPort<object> False { get; }

    /// <summary>
    /// If Reconcile throws, the resource is disposed before rethrowing.
    /// </summary>
    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        // versionBumped starts true for a fresh resource and is passed by ref so Reconcile can
        // change it; its value is not used afterwards.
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

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // The node has no scanned properties of its own, so only a scan for another T reaches the
        // base scan.
        if (typeof(T) != typeof(SwitchNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        private ItemValue<object>? _output_ItemValue;
        private ItemValue<bool>? _condition_ItemValue;
        private ItemValue<object>? _true_ItemValue;
        private ItemValue<object>? _false_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // The conditional operator reads only the chosen branch. An unbound Condition reads
            // false, so an unconnected node forwards False. For example, Condition true, True 5
            // and False "a" write 5.
            Output = Condition ? True : False;
        }

        /// <summary>
        /// While unbound, reads return null (false for Condition) and writes are dropped.
        /// </summary>
        public object? Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                // The null-forgiving operator only silences the nullable warning; a null choice is
                // still stored as null.
                if (_output_ItemValue != null) _output_ItemValue.Value = value!;
            }
        }

        public bool Condition
        {
            // The ?? default makes an unbound Condition false rather than null.
            get => _condition_ItemValue?.Value ?? default;
            set
            {
                if (_condition_ItemValue != null) _condition_ItemValue.Value = value;
            }
        }

        public object? True
        {
            get => _true_ItemValue?.Value;
            set
            {
                if (_true_ItemValue != null) _true_ItemValue.Value = value!;
            }
        }

        public object? False
        {
            get => _false_ItemValue?.Value;
            set
            {
                if (_false_ItemValue != null) _false_ItemValue.Value = value!;
            }
        }

        /// <summary>
        /// Hides the base accessor with a typed one; the cast throws if the original is some other
        /// node type.
        /// </summary>
        public new SwitchNode GetOriginal() => (SwitchNode)base.GetOriginal();

        public new SwitchNode RequireOriginal() => (SwitchNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            SwitchNode original = RequireOriginal();
            // Each port binds independently; a port absent from ItemIndexMap leaves its field null
            // and that property unbound.
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex)) _output_ItemValue = (ItemValue<object>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Condition, out int conditionIndex)) _condition_ItemValue = (ItemValue<bool>)ItemValues[conditionIndex];
            if (ItemIndexMap.TryGetValue(original.True, out int trueIndex)) _true_ItemValue = (ItemValue<object>)ItemValues[trueIndex];
            if (ItemIndexMap.TryGetValue(original.False, out int falseIndex)) _false_ItemValue = (ItemValue<object>)ItemValues[falseIndex];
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

using System.Reflection;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes;

/// <summary>
/// Base of the nodes that wrap a renderer object (a geometry, an effect or a brush): one input per
/// property the object declares (IDrawingObject.Properties), made for the property's type. A value
/// set on such an input is set on <see cref="Object"/>'s property. The resource evaluates a copy of
/// its own, set from the inputs' values, so a connected value never overwrites the node's object.
/// </summary>
public abstract class DrawingObjectNode<T> : GraphNode
    where T : EngineObject, IDrawingObject, new()
{
    private static readonly MethodInfo s_addPropertyInput
        = typeof(DrawingObjectNode<T>).GetMethod(nameof(AddPropertyInput), BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// The object whose properties the inputs edit.
    /// </summary>
    public T Object { get; } = new();

    /// <summary>
    /// The inputs made by <see cref="AddPropertyInputs"/>, in the order of Object.Properties.
    /// </summary>
    public IReadOnlyList<INodeMember> PropertyInputs { get; private set; } = [];

    public override abstract Resource ToResource(CompositionContext context);

    /// <summary>
    /// Adds the property inputs after the ports the subclass added; call once, from its constructor.
    /// </summary>
    protected void AddPropertyInputs()
        => PropertyInputs = Object.Properties
            .Select(p => (INodeMember)s_addPropertyInput.MakeGenericMethod(PropertyValueType(p)).Invoke(this, [p])!)
            .ToArray();

    private InputPort<TValue> AddPropertyInput<TValue>(IProperty property) => AddInput(Object, (IProperty<TValue>)property);

    // The T of the IProperty<T> the property implements (PropertyType says less for a list property).
    private static Type PropertyValueType(IProperty property)
        => property.GetType().GetInterfaces()
            .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IProperty<>))
            .GetGenericArguments()[0];

    protected override IEnumerable<IProperty> ScanPropertiesCore<TScan>()
    {
        if (typeof(TScan) != typeof(DrawingObjectNode<T>))
        {
            foreach (IProperty property in base.ScanPropertiesCore<TScan>())
            {
                yield return property;
            }
        }
    }

    public new abstract class Resource : GraphNode.Resource
    {
        private IItemValue?[] _propertyValues = [];

        /// <summary>
        /// The resource's own copy of the object, set from the inputs' values on each update.
        /// </summary>
        public T Object { get; } = new();

        /// <summary>
        /// Sets the copy's properties from the inputs; subclasses call this first.
        /// </summary>
        public override void Update(GraphCompositionContext context)
        {
            IReadOnlyList<IProperty> properties = Object.Properties;
            for (int i = 0; i < _propertyValues.Length && i < properties.Count; i++)
            {
                if (_propertyValues[i] is { } value)
                    properties[i].SetValue(value.GetBoxed());
            }
        }

        public new DrawingObjectNode<T> GetOriginal() => (DrawingObjectNode<T>)base.GetOriginal();

        public new DrawingObjectNode<T> RequireOriginal() => (DrawingObjectNode<T>)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            DrawingObjectNode<T> original = RequireOriginal();
            _propertyValues = original.PropertyInputs
                .Select(port => ItemIndexMap.TryGetValue(port, out int index) ? ItemValues[index] : null)
                .ToArray();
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

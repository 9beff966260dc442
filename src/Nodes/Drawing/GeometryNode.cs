using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes;

/// <summary>
/// Outputs a geometry made from its inputs, one per property of the geometry (e.g. Width and
/// Height of a RectGeometry). GeometryShapeNode draws it.
/// </summary>
public abstract class GeometryNode<T> : DrawingObjectNode<T>
    where T : Geometry, new()
{
    protected GeometryNode()
    {
        Geometry = AddOutput<T>("Geometry", DrawingPortDisplays.Geometry);
        AddPropertyInputs();
    }

    public OutputPort<T> Geometry { get; }

    public override abstract Resource ToResource(CompositionContext context);

    protected override IEnumerable<IProperty> ScanPropertiesCore<TScan>()
    {
        if (typeof(TScan) != typeof(GeometryNode<T>))
        {
            foreach (IProperty property in base.ScanPropertiesCore<TScan>())
            {
                yield return property;
            }
        }
    }

    /// <summary>
    /// Outputs the resource's copy of the geometry; a reader that draws it reconciles its own
    /// Geometry.Resource with it, which sees the changed values.
    /// </summary>
    public new class Resource : DrawingObjectNode<T>.Resource
    {
        private ItemValue<T>? _geometry_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            base.Update(context);
            Geometry = Object;
        }

        public T? Geometry
        {
            get => _geometry_ItemValue?.Value;
            set
            {
                if (_geometry_ItemValue != null)
                    _geometry_ItemValue.Value = value!;
            }
        }

        public new GeometryNode<T> GetOriginal() => (GeometryNode<T>)base.GetOriginal();

        public new GeometryNode<T> RequireOriginal() => (GeometryNode<T>)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            GeometryNode<T> original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Geometry, out int geometryIndex))
                _geometry_ItemValue = (ItemValue<T>)ItemValues[geometryIndex];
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

public sealed class EllipseGeometryNode : GeometryNode<EllipseGeometry>
{
    /// <summary>
    /// Follows the create, reconcile, dispose-on-failure pattern of the other geometry nodes.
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

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(EllipseGeometryNode))
        {
            foreach (IProperty item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Adds no state of its own and only narrows the original's type.
    /// </summary>
    public new class Resource : GeometryNode<EllipseGeometry>.Resource
    {
        public new EllipseGeometryNode GetOriginal() => (EllipseGeometryNode)base.GetOriginal();

        public new EllipseGeometryNode RequireOriginal() => (EllipseGeometryNode)base.RequireOriginal();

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

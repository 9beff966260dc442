/*
 * Builds a drawable picture from a geometry, a fill brush, an optional stroke brush and a stroke
 * thickness. ToResource creates a Resource and reconciles it against the node. On each evaluation,
 * Resource.Update first reconciles the geometry and brush resources from the incoming objects. It
 * then creates or updates a single GeometryRenderNode and publishes it on Output. The render node
 * and the reconciled resources live across evaluations and are released together when the Resource
 * is disposed.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Rendering;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes;

/// <summary>
/// Draws a geometry as a picture: filled with the Fill brush and, when a Stroke brush arrives and
/// StrokeThickness is above 0, outlined with it. A missing brush paints nothing; with no geometry
/// the output is null.
/// </summary>
public class GeometryShapeNode : GraphNode
{
    public GeometryShapeNode()
    {
        Output = AddOutput<RenderNode>("Output", NodePortDisplays.Output);
        Geometry = AddInput<Geometry>("Geometry", DrawingPortDisplays.Geometry);
        Fill = AddInput<Brush>("Fill", DrawingPortDisplays.Fill);
        Stroke = AddInput<Brush>("Stroke", DrawingPortDisplays.Stroke);
        StrokeThickness = AddInput<float>("StrokeThickness", DrawingPortDisplays.StrokeThickness);
        // The thickness starts at 1, so a connected stroke brush shows an outline without further
        // setup. If the port has no property, the value stays at its default of 0 and the outline
        // is off.
        StrokeThickness.Property?.SetValue(1f);
    }

    public OutputPort<RenderNode> Output { get; }

    public InputPort<Geometry> Geometry { get; }

    public InputPort<Brush> Fill { get; }

    public InputPort<Brush> Stroke { get; }

    public InputPort<float> StrokeThickness { get; }

    /// <summary>
    /// The fresh resource is reconciled with versionBumped set to true. If reconciling throws, the
    /// half-built resource is disposed before the exception is rethrown, so the render node and
    /// resources it may already hold are released.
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
    /// Yields nothing when T is exactly this node type and otherwise passes the base scan through
    /// unchanged. Being an iterator, nothing runs until the result is enumerated.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(GeometryShapeNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    /// <summary>
    /// Owns the geometry and brush resources it reconciles from the arriving objects, and the
    /// GeometryRenderNode that draws them, which it keeps and updates across evaluations.
    /// </summary>
    public class Resource : GraphNode.Resource
    {
        /// <summary>
        /// Slots for the port values, found by BindNodePortValues. A field left null reads as null
        /// or 0, and writes to Output through it are dropped.
        /// </summary>
        private ItemValue<RenderNode?>? _output_ItemValue;
        private ItemValue<Geometry?>? _geometry_ItemValue;
        private ItemValue<Brush?>? _fill_ItemValue;
        private ItemValue<Brush?>? _stroke_ItemValue;
        private ItemValue<float>? _strokeThickness_ItemValue;
        /// <summary>
        /// Resources reconciled from the incoming geometry and brushes. This resource owns them and
        /// disposes them.
        /// </summary>
        private Geometry.Resource? _geometry;
        private Brush.Resource? _fill;
        private Brush.Resource? _stroke;
        /// <summary>
        /// Kept between evaluations so Update can change it in place. It is null while there is no
        /// geometry.
        /// </summary>
        private GeometryRenderNode? _renderNode;

        public override void Update(GraphCompositionContext context)
        {
            // The reconciler sets each flag through its ref parameter. Only strokeBumped is read
            // afterwards.
            bool geometryBumped = false, fillBumped = false, strokeBumped = false;
            ResourceReconciler.ReconcileResource(context, Geometry, ref _geometry, ref geometryBumped);
            ResourceReconciler.ReconcileResource(context, Fill, ref _fill, ref fillBumped);
            ResourceReconciler.ReconcileResource(context, Stroke, ref _stroke, ref strokeBumped);
            // With no geometry there is nothing to draw. The render node is disposed and dropped,
            // so a later geometry builds a fresh one, and Output becomes null.
            if (_geometry is null)
            {
                _renderNode?.Dispose();
                _renderNode = null;
                Output = null;
                return;
            }

            // A pen exists only for a stroke resource with a positive thickness. For example,
            // thickness 0 or -2 gives no pen, so only the fill is drawn.
            Pen? pen = _stroke is { } stroke && StrokeThickness > 0 ? new Pen(stroke, StrokeThickness) : null;
            if (_renderNode is null)
            {
                // This branch runs on the first evaluation with a geometry, or on the first one
                // after the geometry went missing.
                _renderNode = new GeometryRenderNode(_geometry, _fill, pen);
            }
            else
            {
                _renderNode.Update(_geometry, _fill, pen);
                // The render node tracks the geometry and fill versions itself, not the pen's brush.
                if (strokeBumped)
                    _renderNode.MarkChanged();
            }

            // The same render node instance is published on every evaluation while a geometry
            // exists.
            Output = _renderNode;
        }

        /// <summary>
        /// Writes are silently dropped until BindNodePortValues has found the output slot.
        /// </summary>
        public RenderNode? Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue != null) _output_ItemValue.Value = value;
            }
        }

        public Geometry? Geometry => _geometry_ItemValue?.Value;

        public Brush? Fill => _fill_ItemValue?.Value;

        public Brush? Stroke => _stroke_ItemValue?.Value;

        /// <summary>
        /// Reads 0 when unbound, which also keeps the outline off in Update.
        /// </summary>
        public float StrokeThickness => _strokeThickness_ItemValue?.Value ?? default;

        public new GeometryShapeNode GetOriginal() => (GeometryShapeNode)base.GetOriginal();

        public new GeometryShapeNode RequireOriginal() => (GeometryShapeNode)base.RequireOriginal();

        /// <summary>
        /// Looks up each port of the source node in ItemIndexMap and casts the slot at that index
        /// to the port's value type. A port with no entry leaves its field unchanged.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            GeometryShapeNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex)) _output_ItemValue = (ItemValue<RenderNode?>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Geometry, out int geometryIndex)) _geometry_ItemValue = (ItemValue<Geometry?>)ItemValues[geometryIndex];
            if (ItemIndexMap.TryGetValue(original.Fill, out int fillIndex)) _fill_ItemValue = (ItemValue<Brush?>)ItemValues[fillIndex];
            if (ItemIndexMap.TryGetValue(original.Stroke, out int strokeIndex)) _stroke_ItemValue = (ItemValue<Brush?>)ItemValues[strokeIndex];
            if (ItemIndexMap.TryGetValue(original.StrokeThickness, out int thicknessIndex)) _strokeThickness_ItemValue = (ItemValue<float>)ItemValues[thicknessIndex];
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            // The render node only reads the resources, so it goes first.
            _renderNode?.Dispose();
            // The owned resources are released after the render node. The fields are then cleared,
            // so a repeated Dispose finds nothing left to release.
            _geometry?.Dispose();
            _fill?.Dispose();
            _stroke?.Dispose();
            (_renderNode, _geometry, _fill, _stroke) = (null, null, null, null);
            base.Dispose(disposing);
        }
    }
}

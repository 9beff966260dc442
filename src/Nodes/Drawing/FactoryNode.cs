using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes;

/// <summary>
/// Outputs a brush made from its inputs, one per property of the brush (e.g. Color of a
/// SolidColorBrush, Drawable of a DrawableBrush, which takes a picture).
/// </summary>
public class FactoryNode<T> : DrawingObjectNode<T>
    where T : Brush, new()
{
    public FactoryNode()
    {
        Brush = AddOutput<T>("Brush", DrawingPortDisplays.Brush);
        AddPropertyInputs();
    }

    public OutputPort<T> Brush { get; }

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

    protected override IEnumerable<IProperty> ScanPropertiesCore<TScan>()
    {
        if (typeof(TScan) != typeof(FactoryNode<T>))
        {
            foreach (IProperty property in base.ScanPropertiesCore<TScan>())
            {
                yield return property;
            }
        }
    }

    /// <summary>
    /// Outputs the resource's copy of the brush; a reader that paints with it reconciles its own
    /// Brush.Resource with it.
    /// </summary>
    public new class Resource : DrawingObjectNode<T>.Resource
    {
        private ItemValue<T>? _brush_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            base.Update(context);
            Brush = Object;
        }

        public T? Brush
        {
            get => _brush_ItemValue?.Value;
            set
            {
                if (_brush_ItemValue != null) _brush_ItemValue.Value = value!;
            }
        }

        public new FactoryNode<T> GetOriginal() => (FactoryNode<T>)base.GetOriginal();

        public new FactoryNode<T> RequireOriginal() => (FactoryNode<T>)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            FactoryNode<T> original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Brush, out int brushIndex)) _brush_ItemValue = (ItemValue<T>)ItemValues[brushIndex];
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

using Galvolia.Composition;
using Galvolia.Graphics;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Utilities;

/// <summary>
/// A skew by the angles X and Y, in degrees: X leans vertical lines (x grows by tan(X) per unit of
/// y), Y leans horizontal ones. For example, X 45 takes (0, 1) to (1, 1).
/// </summary>
public class SkewMatrixNode : MatrixNode
{
    public SkewMatrixNode()
    {
        X = AddInput<float>(nameof(X), NodePortDisplays.X);
        Y = AddInput<float>(nameof(Y), NodePortDisplays.Y);
    }

    public InputPort<float> X { get; }

    public InputPort<float> Y { get; }

    /// <summary>
    /// If Reconcile throws, the resource is disposed before rethrowing.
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
        if (typeof(T) != typeof(SkewMatrixNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public new class Resource : MatrixNode.Resource
    {
        private ItemValue<float>? _x_ItemValue;
        private ItemValue<float>? _y_ItemValue;

        protected override Matrix GetMatrix() => Matrix.CreateSkew(float.DegreesToRadians(X), float.DegreesToRadians(Y));

        /// <summary>
        /// An unbound X or Y reads as 0 and writes to it are dropped.
        /// </summary>
        public float X
        {
            get => _x_ItemValue?.Value ?? default;
            set
            {
                if (_x_ItemValue != null) _x_ItemValue.Value = value;
            }
        }

        public float Y
        {
            get => _y_ItemValue?.Value ?? default;
            set
            {
                if (_y_ItemValue != null) _y_ItemValue.Value = value;
            }
        }

        public new SkewMatrixNode GetOriginal() => (SkewMatrixNode)base.GetOriginal();

        public new SkewMatrixNode RequireOriginal() => (SkewMatrixNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            SkewMatrixNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.X, out int xIndex)) _x_ItemValue = (ItemValue<float>)ItemValues[xIndex];
            if (ItemIndexMap.TryGetValue(original.Y, out int yIndex)) _y_ItemValue = (ItemValue<float>)ItemValues[yIndex];
        }
    }
}

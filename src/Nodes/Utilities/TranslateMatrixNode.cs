/*
 * Supplies a translation matrix built from two float inputs, on top of MatrixNode. The node adds X
 * and Y ports to those MatrixNode declares. Its Resource binds the two extra slots after the base
 * binding and overrides GetMatrix to build the matrix from the current X and Y.
 */
using Galvolia.Composition;
using Galvolia.Graphics;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Utilities;

/// <summary>
/// A translation by X and Y. For example, X 10 and Y 20 move the point (0, 0) to (10, 20).
/// </summary>
public class TranslateMatrixNode : MatrixNode
{
    public TranslateMatrixNode()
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
        // No scanned properties are added, so a scan for exactly TranslateMatrixNode yields
        // nothing; other types go to MatrixNode's scan.
        if (typeof(T) != typeof(TranslateMatrixNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    /// <summary>
    /// Hides MatrixNode.Resource, so inside this class the name Resource, as in ToResource's return
    /// type, means this subclass.
    /// </summary>
    public new class Resource : MatrixNode.Resource
    {
        private ItemValue<float>? _x_ItemValue;
        private ItemValue<float>? _y_ItemValue;

        /// <summary>
        /// An unbound input contributes 0; for example, with only X bound to 5 the translation is
        /// (5, 0).
        /// </summary>
        protected override Matrix GetMatrix() => Matrix.CreateTranslation(X, Y);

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

        public new TranslateMatrixNode GetOriginal() => (TranslateMatrixNode)base.GetOriginal();

        public new TranslateMatrixNode RequireOriginal() => (TranslateMatrixNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            // The base binding runs first, so MatrixNode's own ports are attached before X and Y
            // are looked up.
            base.BindNodePortValues();
            TranslateMatrixNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.X, out int xIndex)) _x_ItemValue = (ItemValue<float>)ItemValues[xIndex];
            if (ItemIndexMap.TryGetValue(original.Y, out int yIndex)) _y_ItemValue = (ItemValue<float>)ItemValues[yIndex];
        }
    }
}

using Galvolia.Composition;
using Galvolia.Graphics;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Utilities;

/// <summary>
/// A rotation about the origin by Rotation degrees. Positive angles turn +X towards +Y, which is
/// clockwise on a screen whose y axis points down: 90 takes (1, 0) to (0, 1).
/// </summary>
public class RotationMatrixNode : MatrixNode
{
    public RotationMatrixNode()
    {
        Rotation = AddInput<float>(nameof(Rotation), NodePortDisplays.Rotation);
    }

    public InputPort<float> Rotation { get; }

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
        if (typeof(T) != typeof(RotationMatrixNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public new class Resource : MatrixNode.Resource
    {
        private ItemValue<float>? _rotation_ItemValue;

        protected override Matrix GetMatrix() => Matrix.CreateRotation(float.DegreesToRadians(Rotation));

        /// <summary>
        /// The angle in degrees. Unbound, it reads as 0 and writes to it are dropped.
        /// </summary>
        public float Rotation
        {
            get => _rotation_ItemValue?.Value ?? default;
            set
            {
                if (_rotation_ItemValue != null) _rotation_ItemValue.Value = value;
            }
        }

        public new RotationMatrixNode GetOriginal() => (RotationMatrixNode)base.GetOriginal();

        public new RotationMatrixNode RequireOriginal() => (RotationMatrixNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            RotationMatrixNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Rotation, out int rotationIndex)) _rotation_ItemValue = (ItemValue<float>)ItemValues[rotationIndex];
        }
    }
}

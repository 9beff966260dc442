using System.Numerics;
using Galvolia.Composition;
using Galvolia.Graphics;
using Galvolia.NodeGraph.Composition;

using Matrix = Galvolia.Graphics.Matrix;

namespace Galvolia.NodeGraph.Nodes.Utilities;

/// <summary>
/// Turns the plane about the X, then the Y, then the Z axis (angles in degrees) and views it with
/// perspective from Depth units in front of it. The Z rotation alone is RotationMatrixNode's.
/// </summary>
public class Rotation3DMatrixNode : MatrixNode
{
    public Rotation3DMatrixNode()
    {
        RotationX = AddInput<float>(nameof(RotationX), NodePortDisplays.RotationX);
        RotationY = AddInput<float>(nameof(RotationY), NodePortDisplays.RotationY);
        RotationZ = AddInput<float>(nameof(RotationZ), NodePortDisplays.RotationZ);
        Depth = AddInput<float>(nameof(Depth), NodePortDisplays.Depth);
    }

    public InputPort<float> RotationX { get; }

    public InputPort<float> RotationY { get; }

    public InputPort<float> RotationZ { get; }

    /// <summary>
    /// The distance from the eye to the plane, in the plane's units. Points turned towards the eye
    /// grow, those turned away shrink; 0 (the default) views without perspective.
    /// </summary>
    public InputPort<float> Depth { get; }

    /// <summary>
    /// The 3x3 matrix of the rotation and projection for points (x, y) of the plane z = 0. The
    /// rotated point (x', y', z') is seen at (x', y') / w with w = 1 - z' / depth, so the projection
    /// lands in the perspective terms M13 and M23.
    /// </summary>
    public static Matrix CreateMatrix(float degreesX, float degreesY, float degreesZ, float depth)
    {
        Matrix4x4 m = Matrix4x4.CreateRotationX(float.DegreesToRadians(degreesX))
            * Matrix4x4.CreateRotationY(float.DegreesToRadians(degreesY))
            * Matrix4x4.CreateRotationZ(float.DegreesToRadians(degreesZ));
        if (depth != 0)
        {
            Matrix4x4 perspective = Matrix4x4.Identity;
            perspective.M34 = -1 / depth;
            m *= perspective;
        }

        // The plane's points have z = 0 and the output's z is not kept: row and column 3 drop out.
        return new Matrix(
            m.M11, m.M12, m.M14,
            m.M21, m.M22, m.M24,
            m.M41, m.M42, m.M44);
    }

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
        if (typeof(T) != typeof(Rotation3DMatrixNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public new class Resource : MatrixNode.Resource
    {
        private ItemValue<float>? _rotationX_ItemValue;
        private ItemValue<float>? _rotationY_ItemValue;
        private ItemValue<float>? _rotationZ_ItemValue;
        private ItemValue<float>? _depth_ItemValue;

        protected override Matrix GetMatrix() => CreateMatrix(RotationX, RotationY, RotationZ, Depth);

        /// <summary>
        /// Unbound inputs read as 0 and writes to them are dropped.
        /// </summary>
        public float RotationX
        {
            get => _rotationX_ItemValue?.Value ?? default;
            set
            {
                if (_rotationX_ItemValue != null) _rotationX_ItemValue.Value = value;
            }
        }

        public float RotationY
        {
            get => _rotationY_ItemValue?.Value ?? default;
            set
            {
                if (_rotationY_ItemValue != null) _rotationY_ItemValue.Value = value;
            }
        }

        public float RotationZ
        {
            get => _rotationZ_ItemValue?.Value ?? default;
            set
            {
                if (_rotationZ_ItemValue != null) _rotationZ_ItemValue.Value = value;
            }
        }

        public float Depth
        {
            get => _depth_ItemValue?.Value ?? default;
            set
            {
                if (_depth_ItemValue != null) _depth_ItemValue.Value = value;
            }
        }

        public new Rotation3DMatrixNode GetOriginal() => (Rotation3DMatrixNode)base.GetOriginal();

        public new Rotation3DMatrixNode RequireOriginal() => (Rotation3DMatrixNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            Rotation3DMatrixNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.RotationX, out int xIndex)) _rotationX_ItemValue = (ItemValue<float>)ItemValues[xIndex];
            if (ItemIndexMap.TryGetValue(original.RotationY, out int yIndex)) _rotationY_ItemValue = (ItemValue<float>)ItemValues[yIndex];
            if (ItemIndexMap.TryGetValue(original.RotationZ, out int zIndex)) _rotationZ_ItemValue = (ItemValue<float>)ItemValues[zIndex];
            if (ItemIndexMap.TryGetValue(original.Depth, out int depthIndex)) _depth_ItemValue = (ItemValue<float>)ItemValues[depthIndex];
        }
    }
}

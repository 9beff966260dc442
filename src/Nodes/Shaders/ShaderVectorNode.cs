/*
 * Builds 2-, 3- and 4-component vectors from four scalar inputs. The node declares X, Y, Z and W
 * float inputs and Vector2, Vector3 and Vector4 outputs. On each Update the Resource reads the
 * scalars and writes all three outputs from the same values, so each shorter vector matches the
 * leading components of the longer ones. The Resource reaches port values only through item values
 * bound in BindNodePortValues.
 */
using System.Numerics;

using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderVectorNode : GraphNode
{
    public ShaderVectorNode()
    {
        Vector2 = this.AddOutput<Vector2>("Vector2", ShaderPortDisplays.Get("Vec2"));
        Vector3 = this.AddOutput<Vector3>("Vector3", ShaderPortDisplays.Get("Vec3"));
        Vector4 = this.AddOutput<Vector4>("Vector4", ShaderPortDisplays.Get("Vec4"));
        // No input gets a preset through Property here, unlike the color and transform nodes.
        X = this.AddInput<float>("X", ShaderPortDisplays.Get("X"));
        Y = this.AddInput<float>("Y", ShaderPortDisplays.Get("Y"));
        Z = this.AddInput<float>("Z", ShaderPortDisplays.Get("Z"));
        W = this.AddInput<float>("W", ShaderPortDisplays.Get("W"));
    }

    public OutputPort<Vector2> Vector2 { get; }

    public OutputPort<Vector3> Vector3 { get; }

    public OutputPort<Vector4> Vector4 { get; }

    public InputPort<float> X { get; }

    public InputPort<float> Y { get; }

    public InputPort<float> Z { get; }

    public InputPort<float> W { get; }

    /// <summary>
    /// Creates and reconciles a Resource with versionBumped true. On failure it disposes the
    /// instance and rethrows, so callers get either a ready Resource or the exception.
    /// </summary>
    public override Resource ToResource(CompositionContext context)
    {
        Resource instance = new();
        bool versionBumped = true;

        try
        {
            instance.Reconcile(this, context, ref versionBumped);
            return instance;
        }
        catch
        {
            instance.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // A scan for this exact type is empty; any other type gets the base scan's properties.
        if (typeof(T) != typeof(ShaderVectorNode))
        {
            foreach (IProperty item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        private ItemValue<Vector2>? _vector2_ItemValue;
        private ItemValue<Vector3>? _vector3_ItemValue;
        private ItemValue<Vector4>? _vector4_ItemValue;
        private ItemValue<float>? _x_ItemValue;
        private ItemValue<float>? _y_ItemValue;
        private ItemValue<float>? _z_ItemValue;
        private ItemValue<float>? _w_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // For example, X=1, Y=2, Z=3, W=4 gives (1,2), (1,2,3) and (1,2,3,4). X and Y are read
            // once per vector, three times in all. If one output is unbound, its setter drops that
            // vector while the others are still written.
            Vector2 = new Vector2(X, Y);
            Vector3 = new Vector3(X, Y, Z);
            Vector4 = new Vector4(X, Y, Z, W);
        }

        public Vector2 Vector2
        {
            // Before binding, each output reads as its default vector.
            get => _vector2_ItemValue?.Value ?? default;
            set { if (_vector2_ItemValue != null) _vector2_ItemValue.Value = value; }
        }

        public Vector3 Vector3
        {
            get => _vector3_ItemValue?.Value ?? default;
            set { if (_vector3_ItemValue != null) _vector3_ItemValue.Value = value; }
        }

        public Vector4 Vector4
        {
            get => _vector4_ItemValue?.Value ?? default;
            set { if (_vector4_ItemValue != null) _vector4_ItemValue.Value = value; }
        }

        public float X
        {
            // An unbound scalar reads as 0. For example, with only X=5 bound the outputs are
            // (5,0), (5,0,0) and (5,0,0,0).
            get => _x_ItemValue?.Value ?? 0;
            set { if (_x_ItemValue != null) _x_ItemValue.Value = value; }
        }

        public float Y
        {
            get => _y_ItemValue?.Value ?? 0;
            set { if (_y_ItemValue != null) _y_ItemValue.Value = value; }
        }

        public float Z
        {
            get => _z_ItemValue?.Value ?? 0;
            set { if (_z_ItemValue != null) _z_ItemValue.Value = value; }
        }

        public float W
        {
            get => _w_ItemValue?.Value ?? 0;
            set { if (_w_ItemValue != null) _w_ItemValue.Value = value; }
        }

        public new ShaderVectorNode GetOriginal()
        {
            return (ShaderVectorNode)base.GetOriginal();
        }

        public new ShaderVectorNode RequireOriginal()
        {
            return (ShaderVectorNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            {
                // Base binding runs first. After that, each of the seven ports is looked up on its
                // own, and a port absent from ItemIndexMap keeps its field untouched.
                if (ItemIndexMap.TryGetValue(original.Vector2, out int index))
                    _vector2_ItemValue = (ItemValue<Vector2>)ItemValues[index];
            }
            {
                if (ItemIndexMap.TryGetValue(original.Vector3, out int index))
                    _vector3_ItemValue = (ItemValue<Vector3>)ItemValues[index];
            }
            {
                if (ItemIndexMap.TryGetValue(original.Vector4, out int index))
                    _vector4_ItemValue = (ItemValue<Vector4>)ItemValues[index];
            }
            {
                if (ItemIndexMap.TryGetValue(original.X, out int index))
                    _x_ItemValue = (ItemValue<float>)ItemValues[index];
            }
            {
                if (ItemIndexMap.TryGetValue(original.Y, out int index))
                    _y_ItemValue = (ItemValue<float>)ItemValues[index];
            }
            {
                if (ItemIndexMap.TryGetValue(original.Z, out int index))
                    _z_ItemValue = (ItemValue<float>)ItemValues[index];
            }
            {
                if (ItemIndexMap.TryGetValue(original.W, out int index))
                    _w_ItemValue = (ItemValue<float>)ItemValues[index];
            }
        }

        /// <summary>
        /// Forwards unchanged; this node adds no reconcile steps of its own.
        /// </summary>
        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        /// <summary>
        /// Releases nothing of its own; the bound item values are only referenced here, not
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}

/*
 * Exposes one color as a four-component vector for shader graphs. The node declares a Color input,
 * preset to white, and a Vector4 output. Its nested Resource binds to the item values behind those
 * ports and, on each Update, writes the result of Color.ToLinear() into the output. Reads and
 * writes only reach real values after BindNodePortValues has run.
 */
using System.Numerics;

using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderColorNode : GraphNode
{
    public ShaderColorNode()
    {
        Output = this.AddOutput<Vector4>("Output", ShaderPortDisplays.Get("Vec4"));
        Color = this.AddInput<Color>("Color", ShaderPortDisplays.Get("Color"));
        // The null-conditional skips the white preset when the port has no backing property.
        Color.Property?.SetValue(Colors.White);
    }

    public OutputPort<Vector4> Output { get; }

    public InputPort<Color> Color { get; }

    /// <summary>
    /// Reconciles a fresh Resource with versionBumped set to true. If reconciling throws, the
    /// half-built instance is disposed before the exception is rethrown, so the caller never
    /// receives it.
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
        // Scanning with T equal to this node type yields nothing; any other T passes through
        // whatever the base scan returns.
        if (typeof(T) != typeof(ShaderColorNode))
        {
            foreach (IProperty item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        private ItemValue<Vector4>? _output_ItemValue;
        private ItemValue<Color>? _color_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            Output = Color.ToLinear();
        }

        public Vector4 Output
        {
            // Before binding, the getter reads default and the setter drops the value.
            get => _output_ItemValue?.Value ?? default;
            set { if (_output_ItemValue != null) _output_ItemValue.Value = value; }
        }

        public Color Color
        {
            get => _color_ItemValue?.Value ?? default;
            set { if (_color_ItemValue != null) _color_ItemValue.Value = value; }
        }

        public new ShaderColorNode GetOriginal()
        {
            return (ShaderColorNode)base.GetOriginal();
        }

        public new ShaderColorNode RequireOriginal()
        {
            return (ShaderColorNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            {
                // A port absent from ItemIndexMap leaves its field unchanged, so the matching
                // property stays inert.
                if (ItemIndexMap.TryGetValue(original.Output, out int index))
                    _output_ItemValue = (ItemValue<Vector4>)ItemValues[index];
            }
            {
                if (ItemIndexMap.TryGetValue(original.Color, out int index))
                    _color_ItemValue = (ItemValue<Color>)ItemValues[index];
            }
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

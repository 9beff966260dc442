/*
 * Wraps an incoming RenderNode in a TransformRenderNode that applies a Matrix, then outputs the
 * wrapper. The node declares an output, a picture input and a matrix input preset to identity. In
 * BindNodePortValues, the Resource attaches the three slots. Each Update disposes the wrapper when
 * no picture arrives. Otherwise it creates the wrapper once, then refreshes its source and
 * transform, so later updates output the same instance. Dispose releases the wrapper.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.Graphics.Rendering;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Utilities;

/// <summary>
/// Outputs the picture at Input placed through the matrix at Matrix (e.g. a matrix node's output;
/// unconnected, the identity). With no picture the output is null.
/// </summary>
public class TransformNode : GraphNode
{
    public TransformNode()
    {
        Output = AddOutput<RenderNode>("Output", NodePortDisplays.Output);
        Input = AddInput<RenderNode>("Input", NodePortDisplays.Input);
        Matrix = AddInput<Matrix>("Matrix", DrawingPortDisplays.Matrix);
        // The ?. operator skips the preset when the port has no Property; otherwise an unconnected
        // Matrix starts as identity rather than default(Matrix).
        Matrix.Property?.SetValue(Graphics.Matrix.Identity);
    }

    public OutputPort<RenderNode> Output { get; }

    public InputPort<RenderNode> Input { get; }

    public InputPort<Matrix> Matrix { get; }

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
        if (typeof(T) != typeof(TransformNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    /// <summary>
    /// Owns a TransformRenderNode that refers to the arriving picture (which stays its producer's),
    /// kept and updated while a picture arrives.
    /// </summary>
    public class Resource : GraphNode.Resource
    {
        private ItemValue<RenderNode?>? _output_ItemValue;
        private ItemValue<RenderNode?>? _input_ItemValue;
        private ItemValue<Matrix>? _matrix_ItemValue;
        private TransformRenderNode? _renderNode;

        public override void Update(GraphCompositionContext context)
        {
            if (Input is not { } input)
            {
                // Disposing and dropping the wrapper gives the next arriving picture a fresh one.
                // Clearing Output stops downstream nodes from reading a disposed node.
                _renderNode?.Dispose();
                _renderNode = null;
                Output = null;
                return;
            }

            if (_renderNode is null)
            {
                // On the first picture, or the first after a gap, the wrapper is built from it and
                // the current matrix.
                _renderNode = new TransformRenderNode(input, Matrix);
            }
            else
            {
                // A later picture reuses the wrapper: it is pointed at this update's picture and
                // matrix, so downstream keeps the instance it already holds.
                _renderNode.Update(input);
                _renderNode.Transform = Matrix;
            }

            Output = _renderNode;
        }

        public RenderNode? Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue != null) _output_ItemValue.Value = value;
            }
        }

        /// <summary>
        /// The input is read-only here because the resource never writes its input.
        /// </summary>
        public RenderNode? Input => _input_ItemValue?.Value;

        /// <summary>
        /// An unbound matrix slot reads as identity, matching the preset on the node's port.
        /// </summary>
        public Matrix Matrix => _matrix_ItemValue?.Value ?? Graphics.Matrix.Identity;

        public new TransformNode GetOriginal() => (TransformNode)base.GetOriginal();

        public new TransformNode RequireOriginal() => (TransformNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            TransformNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex)) _output_ItemValue = (ItemValue<RenderNode?>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Input, out int inputIndex)) _input_ItemValue = (ItemValue<RenderNode?>)ItemValues[inputIndex];
            if (ItemIndexMap.TryGetValue(original.Matrix, out int matrixIndex)) _matrix_ItemValue = (ItemValue<Matrix>)ItemValues[matrixIndex];
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            // The transform node leaves the picture it refers to alone.
            _renderNode?.Dispose();
            // Clearing the field makes a repeated Dispose skip the wrapper.
            _renderNode = null;
            base.Dispose(disposing);
        }
    }
}

/*
 * Base for graph nodes that output a transform matrix. A subclass supplies its matrix by
 * overriding the resource's GetMatrix. On each Update, the resource multiplies that matrix by the
 * incoming matrix when the Input port is connected, or passes it through alone otherwise. Port
 * values reach the resource through item values attached in BindNodePortValues, which must run
 * before Update reads or writes them.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Utilities;

public abstract class MatrixNode : GraphNode
{
    public MatrixNode()
    {
        Output = AddOutput<Matrix>("Output", NodePortDisplays.Output);
        Input = AddInput<Matrix>(nameof(Input), NodePortDisplays.Input);
    }

    public OutputPort<Matrix> Output { get; }

    public InputPort<Matrix> Input { get; }

    public override abstract Resource ToResource(CompositionContext context);

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // Scanning with T exactly MatrixNode yields nothing; any other T defers to the base scan.
        if (typeof(T) != typeof(MatrixNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public abstract class Resource : GraphNode.Resource
    {
        private ItemValue<Matrix>? _output_ItemValue;
        private ItemValue<Matrix>? _input_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            MatrixNode original = RequireOriginal();
            Matrix matrix = GetMatrix();
            // The check is on the connection, not on the Input value, so an unconnected port
            // leaves the matrix unchanged.
            if (context.HasConnection(original.Input))
            {
                Output = matrix * Input;
            }
            else
            {
                Output = matrix;
            }
        }

        /// <summary>
        /// Identity keeps the node a pass-through: with a connection, the output equals Input.
        /// </summary>
        protected virtual Matrix GetMatrix()
        {
            return Matrix.Identity;
        }

        public Matrix Output
        {
            // Reads default until BindNodePortValues finds this port, and writes are dropped until
            // then.
            get => _output_ItemValue?.Value ?? default;
            set
            {
                if (_output_ItemValue != null) _output_ItemValue.Value = value;
            }
        }

        public Matrix Input
        {
            get => _input_ItemValue?.Value ?? default;
            set
            {
                if (_input_ItemValue != null) _input_ItemValue.Value = value;
            }
        }

        public new MatrixNode GetOriginal() => (MatrixNode)base.GetOriginal();

        public new MatrixNode RequireOriginal() => (MatrixNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            MatrixNode original = RequireOriginal();

            // A port missing from ItemIndexMap leaves its field null, so the matching property
            // stays at default.
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex))
                _output_ItemValue = (ItemValue<Matrix>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.Input, out int inputIndex))
                _input_ItemValue = (ItemValue<Matrix>)ItemValues[inputIndex];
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

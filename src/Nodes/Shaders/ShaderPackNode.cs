/*
 * Concatenates a list of values into one byte array. Update walks the values collected from the
 * Values list input in order. It copies byte arrays as they are, skips nulls, and packs every
 * other value through ShaderParameterPacking.WriteValue into a small stack buffer before appending
 * it. The combined bytes become the output.
 */
using System.IO;

using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderPackNode : GraphNode
{
    public ShaderPackNode()
    {
        Output = this.AddOutput<byte[]>("Output", NodePortDisplays.Output);
        // The list is typed as object, so values of any type can be connected. The Resource binds
        // only Output and reads this list through the composition context instead.
        Values = this.AddListInput<object>("Values", ShaderPortDisplays.Get("Values"));
    }

    public OutputPort<byte[]> Output { get; }

    public ListInputPort<object> Values { get; }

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
        if (typeof(T) != typeof(ShaderPackNode))
        {
            foreach (IProperty item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        private ItemValue<byte[]>? _output_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            using var memoryStream = new MemoryStream();
            // One 16-byte buffer is allocated outside the loop and reused for every item.
            // WriteValue returns how many bytes it filled, and a length above 16 would make the
            // slice throw.
            Span<byte> tmp = stackalloc byte[16];
            foreach (object item in context.CollectListInputValues<object>(RequireOriginal().Values))
            {
                // For example, a 12-byte blob followed by a value packed to 4 bytes yields a
                // 16-byte output in that order; an empty list yields an empty array.
                if (item is byte[] blob)
                {
                    memoryStream.Write(blob);
                }
                else if (item != null)
                {
                    int length = ShaderParameterPacking.WriteValue(tmp, item);
                    memoryStream.Write(tmp[..length]);
                }
            }

            // ToArray copies the bytes out, so the array outlives the stream disposed when the
            // method returns.
            Output = memoryStream.ToArray();
        }

        public byte[]? Output
        {
            get => _output_ItemValue?.Value;
            set { if (_output_ItemValue != null) _output_ItemValue.Value = value; }
        }

        public new ShaderPackNode GetOriginal()
        {
            return (ShaderPackNode)base.GetOriginal();
        }

        public new ShaderPackNode RequireOriginal()
        {
            // The cast throws InvalidCastException if the base returns a different node type.
            return (ShaderPackNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            {
                if (ItemIndexMap.TryGetValue(original.Output, out int index))
                    _output_ItemValue = (ItemValue<byte[]>)ItemValues[index];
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

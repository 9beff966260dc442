/*
 * Provides a graph node that describes a shader buffer, either from raw bytes or as a zeroed
 * buffer of Count elements of Stride bytes. The node declares the ports and seeds Count with 1 and
 * Stride with 4. The nested Resource binds them to item values and, in Update, turns the current
 * inputs into a deferred value. That value only builds the buffer when a recording evaluates it.
 * It then chooses between uploading the given bytes, a zero-filled byte array, or a declared
 * buffer followed by a clear, and rejects sizes above a fixed cap.
 */
using System.Runtime.CompilerServices;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderBufferNode : GraphNode
{
    public ShaderBufferNode()
    {
        Output = AddOutput<ShaderGraphValue<ShaderBuffer>>("Output", NodePortDisplays.Output);
        Data = AddInput<byte[]>("Data", ShaderPortDisplays.Get("Data"));
        Count = AddInput<int>("Count", ShaderPortDisplays.Get("ElementCount"));
        Count.Property?.SetValue(1);
        Stride = AddInput<int>("Stride", ShaderPortDisplays.Get("Stride"));
        Stride.Property?.SetValue(4);
    }

    public OutputPort<ShaderGraphValue<ShaderBuffer>> Output { get; }

    public InputPort<byte[]> Data { get; }

    public InputPort<int> Count { get; }

    public InputPort<int> Stride { get; }

    /// <summary>
    /// Same build-and-reconcile pattern as the blend node: on failure the new resource is disposed
    /// before the exception is rethrown.
    /// </summary>
    public override Resource ToResource(CompositionContext context)
    {
        var resource = new Resource();
        bool versionBumped = true;
        try
        {
            resource.Reconcile(this, context, ref versionBumped);
            return resource;
        }
        catch
        {
            resource.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) == typeof(ShaderBufferNode))
        {
            yield break;
        }

        foreach (var p in base.ScanPropertiesCore<T>())
        {
            yield return p;
        }
    }

    public new class Resource : GraphNode.Resource
    {
        private const long MaxBufferByteSize = 268435456L;

        private ItemValue<ShaderGraphValue<ShaderBuffer>>? _output_ItemValue;
        private ItemValue<byte[]>? _data_ItemValue;
        private ItemValue<int>? _count_ItemValue;
        private ItemValue<int>? _stride_ItemValue;

        /// <summary>
        /// Copies the inputs into locals before building the closure, so the recording uses the
        /// Data array, count and stride read at this Update even if the ports change afterwards.
        /// </summary>
        public override void Update(GraphCompositionContext context)
        {
            byte[]? data = Data;
            int count = Count;
            int stride = Stride;
            Output = new ShaderGraphValue<ShaderBuffer>(recording =>
            {
                string name = recording.UniqueName("Buffer");
                // Null or empty Data falls through to the sized paths, and byte input never meets
                // the size cap below.
                if (data is { Length: > 0 })
                {
                    // Explicit bytes take precedence over the element count.
                    return recording.Builder.Buffer(name, data, stride);
                }

                // Multiplies in long so large inputs cannot overflow int. Count 100,000,000 with
                // Stride 4 gives 400,000,000 bytes, which exceeds the cap and throws, whereas
                // Count 3 with Stride 4 gives 12 bytes and continues.
                long byteSize = (long)count * stride;
                if (byteSize > MaxBufferByteSize)
                {
                    throw new InvalidOperationException(string.Format(
                        NodeGraphStrings.ShaderError_BufferTooLarge,
                        byteSize, MaxBufferByteSize));
                }

                // Positive sizes that are not a multiple of four bytes are handed over as a
                // zero-filled byte array instead, skipping the clear; for example, Count 3 and
                // Stride 3 give 9 bytes. A zero or negative count or stride skips this branch and
                // reaches the declared buffer below.
                if (count > 0 && stride > 0 && byteSize % 4 != 0)
                {
                    return recording.Builder.Buffer(name, new byte[byteSize], stride);
                }

                // Zeroed by a compute clear: declaring a buffer doesn't initialize it
                ShaderBuffer buffer = recording.Builder.Buffer(name, count, stride);
                // The clear pass gets its own unique name derived from the buffer name and writes
                // the value 0u.
                recording.Builder.Clear(recording.UniqueName(name + ".clear"), buffer, 0u);
                return buffer;
            });
        }

        public ShaderGraphValue<ShaderBuffer>? Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue is not null)
                {
                    _output_ItemValue.Value = value;
                }
            }
        }

        public byte[]? Data
        {
            get => _data_ItemValue?.Value;
            set
            {
                if (_data_ItemValue is not null)
                {
                    _data_ItemValue.Value = value;
                }
            }
        }

        /// <summary>
        /// An unbound Count reads 0, not the seeded 1, and so does an unbound Stride below. With
        /// either at 0 the buffer goes down the declare-and-clear path.
        /// </summary>
        public int Count
        {
            get => _count_ItemValue?.Value ?? 0;
            set
            {
                if (_count_ItemValue is not null)
                {
                    _count_ItemValue.Value = value;
                }
            }
        }

        public int Stride
        {
            get => _stride_ItemValue?.Value ?? 0;
            set
            {
                if (_stride_ItemValue is not null)
                {
                    _stride_ItemValue.Value = value;
                }
            }
        }

        public new ShaderBufferNode GetOriginal() => (ShaderBufferNode)base.GetOriginal();

        public new ShaderBufferNode RequireOriginal() => (ShaderBufferNode)base.RequireOriginal();

        /// <summary>
        /// Binds each of the four ports of the original node to its item value after the base
        /// binding. Ports absent from ItemIndexMap keep their previous field value.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            
            ShaderBufferNode original = RequireOriginal();

            if (ItemIndexMap.TryGetValue(original.Output, out var outputIndex))
            {
                _output_ItemValue = (ItemValue<ShaderGraphValue<ShaderBuffer>>)ItemValues[outputIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Data, out var dataIndex))
            {
                _data_ItemValue = (ItemValue<byte[]>)ItemValues[dataIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Count, out var countIndex))
            {
                _count_ItemValue = (ItemValue<int>)ItemValues[countIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Stride, out var strideIndex))
            {
                _stride_ItemValue = (ItemValue<int>)ItemValues[strideIndex];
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

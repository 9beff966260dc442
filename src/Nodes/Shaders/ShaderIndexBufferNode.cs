/*
 * Produces a pass setting that binds an index buffer with a chosen format and byte offset. Update
 * reads the three inputs into locals, then builds a two-stage callback: the outer stage resolves
 * the wired buffer from the recording, and the inner stage applies the binding to the recorded
 * pass.
 */
using System;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.NodeGraph;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Binds an index buffer at the stroke stage, which the stroke then draws indexed.
/// </summary>
public partial class ShaderIndexBufferNode : GraphNode
{
    public ShaderIndexBufferNode()
    {
        Output = this.AddOutput<ShaderPassConfiguration>("Output", ShaderPortDisplays.Get("Settings"));
        Buffer = this.AddInput<ShaderGraphValue<ShaderBuffer>>("Buffer", ShaderPortDisplays.Get("Buffer"));
        Format = this.AddInput<IndexFormat>("Format", ShaderPortDisplays.Get("Format"));
        // Unsigned 32-bit is the overwhelmingly common index format, so it is the default.
        Format.Property?.SetValue(IndexFormat.UInt32);
        Offset = this.AddInput<int>("Offset", ShaderPortDisplays.Get("Offset"));
    }

    public OutputPort<ShaderPassConfiguration> Output { get; }

    public InputPort<ShaderGraphValue<ShaderBuffer>> Buffer { get; }

    public InputPort<IndexFormat> Format { get; }

    public InputPort<int> Offset { get; }

    public partial class Resource
    {
        public override void Update(GraphCompositionContext context)
        {
            // The inputs are read into locals here, so the callbacks capture the values from this
            // update.
            ShaderGraphValue<ShaderBuffer> wire = Buffer;
            IndexFormat format = Format;
            int offset = Offset;

            Output = new ShaderPassConfiguration(recording =>
            {
                // The buffer is resolved in the outer stage, so the inner stage only uses the
                // already resolved buffer.
                ShaderBuffer buffer = recording.Require<ShaderBuffer>(wire, NodeGraphStrings.ShaderPort_Buffer);
                return recorded =>
                {
                    recorded.Pass.IndexBuffer(buffer, format, offset);
                };
            });
        }
    }
}

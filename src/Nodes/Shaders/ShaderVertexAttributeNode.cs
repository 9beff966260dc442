/*
 * Turns three inputs into a single VertexAttributeDescription value: shader location, format and
 * byte offset within a vertex. The Binding field is not set here; ShaderVertexBufferNode
 * overwrites it when it adds the attributes.
 */
using Galvolia.Graphics.Backend;
using Galvolia.Language;
using Galvolia.NodeGraph;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Declares one vertex attribute. Several of these can be stacked together for the
/// attribute side of a vertex buffer.
/// </summary>
public partial class ShaderVertexAttributeNode : GraphNode
{
    public ShaderVertexAttributeNode()
    {
        Output = this.AddOutput<VertexAttributeDescription>("Output", NodePortDisplays.Output);
        Location = this.AddInput<int>("Location", ShaderPortDisplays.Get("Location"));
        Format = this.AddInput<VertexFormat>("Format", ShaderPortDisplays.Get("Format"));
        Offset = this.AddInput<int>("Offset", ShaderPortDisplays.Get("Offset"));
    }

    public OutputPort<VertexAttributeDescription> Output { get; }

    public InputPort<int> Location { get; }

    public InputPort<VertexFormat> Format { get; }

    public InputPort<int> Offset { get; }

    public partial class Resource
    {
        public override void Update(GraphCompositionContext context)
        {
            // Location and Offset arrive as int and are cast to uint to fit the description.
            // Unlike the pass-setting nodes, this node produces its value directly rather than as
            // a deferred callback.
            Output = new VertexAttributeDescription
            {
                Location = (uint)Location,
                Format = Format,
                Offset = (uint)Offset
            };
        }
    }
}

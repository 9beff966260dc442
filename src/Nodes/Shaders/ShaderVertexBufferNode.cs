/*
 * Produces a pass setting that binds a vertex buffer and declares how the pass reads it. Update
 * captures the scalar inputs and collects the attribute list once. The outer stage resolves the
 * wired buffer from the recording. The inner stage binds that buffer to the pass, adds one binding
 * description, and adds each collected attribute stamped with this node's binding index.
 */
using System;
using System.Collections.Generic;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.NodeGraph;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Binds a vertex buffer at the stroke stage, together with the attributes it feeds.
/// </summary>
public partial class ShaderVertexBufferNode : GraphNode
{
    public ShaderVertexBufferNode()
    {
        Output = this.AddOutput<ShaderPassConfiguration>("Output", ShaderPortDisplays.Get("Settings"));
        Buffer = this.AddInput<ShaderGraphValue<ShaderBuffer>>("Buffer", ShaderPortDisplays.Get("Buffer"));
        Binding = this.AddInput<int>("Binding", ShaderPortDisplays.Get("Binding"));
        Offset = this.AddInput<int>("Offset", ShaderPortDisplays.Get("Offset"));
        Stride = this.AddInput<int>("Stride", ShaderPortDisplays.Get("Stride"));
        Rate = this.AddInput<VertexInputRate>("Rate", ShaderPortDisplays.Get("Rate"));
        Attributes = this.AddListInput<VertexAttributeDescription>("Attributes", ShaderPortDisplays.Get("Attributes"));
    }

    public OutputPort<ShaderPassConfiguration> Output { get; }

    public InputPort<ShaderGraphValue<ShaderBuffer>> Buffer { get; }

    public InputPort<int> Binding { get; }

    public InputPort<int> Offset { get; }

    public InputPort<int> Stride { get; }

    public InputPort<VertexInputRate> Rate { get; }

    public ListInputPort<VertexAttributeDescription> Attributes { get; }

    public partial class Resource
    {
        public override void Update(GraphCompositionContext context)
        {
            ShaderGraphValue<ShaderBuffer> wire = Buffer;
            int binding = Binding;
            int offset = Offset;
            int stride = Stride;
            VertexInputRate rate = Rate;
            // The list input is gathered through the context from the original node's port, rather
            // than read by implicit conversion like the scalar ports. An empty list still adds the
            // binding, with no attributes.
            List<VertexAttributeDescription> attributes =
                context.CollectListInputValues<VertexAttributeDescription>(RequireOriginal().Attributes);

            Output = new ShaderPassConfiguration(recording =>
            {
                ShaderBuffer buffer = recording.Require<ShaderBuffer>(wire, NodeGraphStrings.ShaderPort_Buffer);
                return recorded =>
                {
                    // One binding number ties together the pass binding, the binding description
                    // and every attribute. For example, binding 1 with two attributes adds one
                    // description and two attributes, all carrying Binding 1.
                    recorded.Pass.VertexBuffer(binding, buffer, offset);
                    recorded.VertexBindings.Add(new VertexBindingDescription
                    {
                        Binding = (uint)binding,
                        Stride = (uint)stride,
                        InputRate = rate
                    });
                    foreach (VertexAttributeDescription attribute in attributes)
                    {
                        // Whatever Binding value an attribute arrived with is replaced by this
                        // node's binding.
                        VertexAttributeDescription bound = attribute;
                        bound.Binding = (uint)binding;
                        recorded.VertexAttributes.Add(bound);
                    }
                };
            });
        }
    }
}

/*
 * Produces a pass setting that sets how the pass's destination is loaded, with Load as the
 * default. The outer stage needs nothing from the recording and ignores it. The inner stage only
 * writes the captured load operation onto the recorded pass.
 */
using Galvolia.Graphics.Backend;
using Galvolia.Language;
using Galvolia.NodeGraph;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Selects how the destination is treated at the start of the stroke's pass.
/// </summary>
public partial class ShaderLoadNode : GraphNode
{
    public ShaderLoadNode()
    {
        Output = this.AddOutput<ShaderPassConfiguration>("Output", ShaderPortDisplays.Get("Settings"));
        Load = this.AddInput<AttachmentLoadOp>("Load", ShaderPortDisplays.Get("Load"));
        Load.Property?.SetValue(AttachmentLoadOp.Load);
    }

    public OutputPort<ShaderPassConfiguration> Output { get; }

    public InputPort<AttachmentLoadOp> Load { get; }

    public partial class Resource
    {
        public override void Update(GraphCompositionContext context)
        {
            // The value is captured here, so the inner stage uses the value from this update.
            AttachmentLoadOp load = Load;

            Output = new ShaderPassConfiguration(_ =>
            {
                return recorded =>
                {
                    recorded.Load = load;
                };
            });
        }
    }
}

/*
 * Produces an input-free pass setting whose outer stage ignores the recording and whose inner
 * stage calls PartialRendering on the recorded pass.
 */
using Galvolia.Language;
using Galvolia.NodeGraph;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Requests partial rendering for the stroke's pass.
/// </summary>
public partial class ShaderPartialRenderingNode : GraphNode
{
    public ShaderPartialRenderingNode()
    {
        Output = this.AddOutput<ShaderPassConfiguration>("Output", ShaderPortDisplays.Get("Settings"));
    }

    public OutputPort<ShaderPassConfiguration> Output { get; }

    public partial class Resource
    {
        public override void Update(GraphCompositionContext context)
        {
            // The configuration carries no captured values, so each update builds an identical
            // one.
            Output = new ShaderPassConfiguration(_ =>
            {
                return recorded =>
                {
                    recorded.Pass.PartialRendering();
                };
            });
        }
    }
}

/*
 * Produces a pass setting that has no inputs. Its outer stage ignores the recording, and its inner
 * stage calls PartialImages on the recorded pass.
 */
using Galvolia.Language;
using Galvolia.NodeGraph;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Requests partial images for the stroke's pass.
/// </summary>
public partial class ShaderPartialImagesNode : GraphNode
{
    public ShaderPartialImagesNode()
    {
        Output = this.AddOutput<ShaderPassConfiguration>("Output", ShaderPortDisplays.Get("Settings"));
    }

    public OutputPort<ShaderPassConfiguration> Output { get; }

    public partial class Resource
    {
        public override void Update(GraphCompositionContext context)
        {
            // A new configuration is built on every update, even though it carries no data.
            Output = new ShaderPassConfiguration(_ =>
            {
                return recorded =>
                {
                    recorded.Pass.PartialImages();
                };
            });
        }
    }
}

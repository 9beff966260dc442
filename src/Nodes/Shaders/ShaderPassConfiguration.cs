/*
 * Configures a shader pass. A delegate receives the recording context and returns a callback that
 * fills a ShaderPassRecording. The recording wraps the pass builder and collects the depth
 * attachment, load operation, vertex layout and a flag for whether there is work.
 */
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public sealed class ShaderPassConfiguration(Func<ShaderGraphRecordingContext, Action<ShaderPassRecording>> prepare)
{
    internal Action<ShaderPassRecording> Prepare(ShaderGraphRecordingContext context)
        => prepare(context);
}

public sealed class ShaderPassRecording(ShaderPassBuilder pass)
{
    public ShaderPassBuilder Pass { get; } = pass;

    public bool HasWork { get; set; }

    public ShaderImage? DepthAttachment { get; set; }

    public AttachmentLoadOp? Load { get; set; }

    public List<VertexBindingDescription> VertexBindings { get; } = [];

    public List<VertexAttributeDescription> VertexAttributes { get; } = [];
}

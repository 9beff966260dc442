using Galvolia.Graphics.Rendering;
using Galvolia.Graphics.Shaders;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

internal static class ShaderPictureWires
{
    /// <summary>
    /// Lets a picture feed an image input. The RenderNode is only recorded when the resulting value
    /// is evaluated.
    /// </summary>
    public static void AcceptPicture(this ItemValue<ShaderGraphValue<ShaderImage>> itemValue)
    {
        itemValue.RegisterReceiver(static (IItemValue source, out ShaderGraphValue<ShaderImage>? value) =>
        {
            object? boxed = source.GetBoxed();
            RenderNode? picture = boxed as RenderNode;
            value = picture is not null
                ? new ShaderGraphValue<ShaderImage>(recording => recording.Picture(picture)) // record later.
                : null;
            // Null is accepted and yields no value. Any other non-picture source is rejected.
            return boxed is null or RenderNode;
        });
    }
}

using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public sealed partial class ShaderImageParametersValue
{
    // Copies what ImageParameters fills in (the image's bounds, raster and size as three vec4s)
    // into a buffer of its own, for the places that take the parameters as a buffer.
    private static readonly ShaderProgram s_copy = ShaderProgram.Compute(new ShaderSource("""
        #version 450
        layout(local_size_x = 1) in;
        layout(set = 0, binding = 0) uniform Parameters { vec4 bounds; vec4 raster; vec4 size; } parameters;
        layout(set = 0, binding = 1) writeonly buffer Result { vec4 values[3]; } result;

        void main() {
            result.values[0] = parameters.bounds;
            result.values[1] = parameters.raster;
            result.values[2] = parameters.size;
        }
        """, ShaderLanguage.Glsl));

    /// <summary>
    /// A pass binds the image's parameters straight from Image; recorded as a buffer, the value
    /// is a 48-byte buffer that a small pass fills with them.
    /// </summary>
    public ShaderImageParametersValue(ShaderGraphValue<ShaderImage> image)
        : base(recording => Record(recording, image))
    {
        Image = image ?? throw new ArgumentNullException(nameof(image));
    }

    private static ShaderBuffer Record(ShaderGraphRecordingContext recording, ShaderGraphValue<ShaderImage> image)
    {
        ShaderImage source = recording.Evaluate(image);
        ShaderBuffer buffer = recording.Builder.Buffer(recording.UniqueName("ImageParameters"), 3, 16);
        recording.Builder.Compute(recording.UniqueName("ImageParameters.copy"), s_copy, pass =>
        {
            pass.ImageParameters(0, source);
            pass.StorageBuffer(1, buffer, ResourceAccess.Write);
            pass.Dispatch(1, 1, 1);
        });
        return buffer;
    }
}

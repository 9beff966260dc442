using Galvolia.Graphics;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Decides whether a node's shader input image needs to be aligned onto its output frame and performs the alignment pass.
/// </summary>
internal static class ShaderImageAlignment
{
    /// <summary>
    /// Maps output uv into the sampled image's normalized coords. E.g. to.raster (0,0,100,100),
    /// from_.raster (50,0,200,100), uv (0.5,0.5) gives ((0-50+50)/200, (0-0+50)/100) = (0, 0.5).
    /// </summary>
    private static readonly ShaderProgram s_align = ShaderProgram.Fullscreen(new ShaderSource("""
        #version 450
        layout(location = 0) in vec2 uv;
        layout(location = 0) out vec4 color;
        layout(set = 0, binding = 0) uniform sampler2D image;
        layout(set = 0, binding = 1) uniform To { vec4 bounds; vec4 raster; vec4 size; } to;
        layout(set = 0, binding = 2) uniform From { vec4 bounds; vec4 raster; vec4 size; } from_;

        void main() {
            color = texture(image, (to.raster.xy - from_.raster.xy + uv * to.raster.zw) / from_.raster.zw);
        }
        """, ShaderLanguage.Glsl));

    /// <summary>
    /// Two probes with different origins and aspect ratios. A difference that happens to coincide
    /// on one probe still shows on the other.
    /// </summary>
    private static readonly Rect s_firstProbe = new Rect(0, 0, 1000, 1000);
    private static readonly Rect s_secondProbe = new Rect(123, 456, 2000, 700);

    /// <summary>
    /// Returns true when the image must be resampled onto the output frame.
    /// </summary>
    public static bool IsNeeded(ShaderImage image, ShaderImage frame)
    {
        // Descriptor-backed, depth and non-float images are never resampled, whatever their
        // bounds.
        if (image.Description.HasValue || frame.Description.HasValue || image.Format.IsDepthFormat()
            || image.Format.GetNumericType() != NumericType.Float)
        {
            return false;
        }

        // Bounds that resolve identically on both probes count as the same frame, so no pass is
        // recorded.
        return image.ResolveBounds(s_firstProbe) != frame.ResolveBounds(s_firstProbe)
            || image.ResolveBounds(s_secondProbe) != frame.ResolveBounds(s_secondProbe);
    }

    /// <summary>
    /// Resamples <paramref name="image"/> onto the frame of <paramref name="frame"/> and returns the result.
    /// </summary>
    public static ShaderImage Align(
        ShaderGraphRecordingContext recording,
        string name,
        ShaderImage image,
        ShaderImage frame,
        SamplerState? sampler)
    {
        var aligned = recording.Builder.Image2D(
            recording.UniqueName($"{name}.aligned"),
            frame,
            image.Format,
            padding: 0f,
            resolutionScale: frame.ResolutionScale);
        // The aligned image takes frame as its raster source, so the To block written below
        // describes the output frame's space.
        aligned.RasterSource = frame;
        recording.Builder.Fullscreen(
            recording.UniqueName($"{name}.align"),
            s_align,
            pass =>
            {
                pass.SampledImage(0, image, sampler);
                pass.ImageParameters(1, aligned); // Uniform To: space the alignment shader outputs into.
                pass.ImageParameters(2, image);   // Uniform From: space of the image it samples.
                // Clear, so texels the draw does not cover keep the zero background instead of
                // stale contents.
                pass.ColorAttachment(0, aligned, AttachmentLoadOp.Clear);
            });
        return aligned;
    }
}

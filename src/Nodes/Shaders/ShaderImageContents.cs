/*
 * Helpers that declare 2D images shaped like an existing image and clear images with a value that
 * fits their format, each recorded through the recording's builder.
 */
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;

namespace Galvolia.NodeGraph.Nodes.Shaders;

internal static class ShaderImageContents
{
    public static ShaderImage Declare(ShaderGraphRecordingContext recording, string name, ShaderImage like,
        TextureFormat format, float padding, float resolutionScale)
    {
        ShaderImage image = recording.Builder.Image2D(recording.UniqueName(name), like, format, padding, resolutionScale);
        // Only with zero padding and a resolution scale of 1 on both images is like recorded as
        // the new image's RasterSource.
        if (padding == 0 && resolutionScale == 1f && like.ResolutionScale == 1f)
        {
            image.RasterSource = like;
        }

        return image;
    }

    public static ShaderImage Clear(ShaderGraphRecordingContext recording, ShaderImage image) =>
        Clear(recording, image, recording.UniqueName(image.Name + ".clear"));

    /// <summary>
    /// Depth formats are cleared to depth (default 1) and stencil (default 0), and value is
    /// ignored. Other formats get value converted by ValueOf.
    /// </summary>
    public static ShaderImage Clear(ShaderGraphRecordingContext recording, ShaderImage image, string name,
        System.Numerics.Vector4 value = default, float depth = 1, uint stencil = 0)
    {
        if (image.Format.IsDepthFormat())
        {
            recording.Builder.ClearDepth(name, image, depth, stencil);
        }
        else
        {
            recording.Builder.Clear(name, image, ValueOf(image.Format, value));
        }

        return image;
    }

    /// <summary>
    /// Integer formats cast each component toward zero, so (1.9, -2.5, 0, 3) becomes Int(1, -2, 0,
    /// 3). Other numeric types pass the vector as floats.
    /// </summary>
    public static ImageClearValue ValueOf(TextureFormat format, System.Numerics.Vector4 value)
    {
        return format.GetNumericType() switch
        {
            NumericType.SInt => ImageClearValue.Int((int)value.X, (int)value.Y, (int)value.Z, (int)value.W),
            NumericType.UInt => ImageClearValue.UInt((uint)value.X, (uint)value.Y, (uint)value.Z, (uint)value.W),
            _ => ImageClearValue.Float(value)
        };
    }
}

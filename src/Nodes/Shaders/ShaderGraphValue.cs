/*
 * Defines the deferred values that travel along shader graph wires. Each one wraps a delegate that
 * computes its result from a recording context, and the context caches that result. After wraps a
 * value so that a list of prerequisite values is recorded before it. The sampled-image and
 * image-parameter subclasses instead rewrap their inner image, so their extra data survives. A
 * value of ShaderImage type can also maintain a ShaderGraphPicture on a wire.
 */
using System.Diagnostics.CodeAnalysis;

using Galvolia.Graphics;
using Galvolia.Graphics.Effects;
using Galvolia.Graphics.Filter;
using Galvolia.Graphics.Operation;
using Galvolia.Graphics.Rendering;
using Galvolia.Graphics.Rendering.V2;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.Media;
using Galvolia.Media.Pixel;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

internal sealed class ShaderPassFailureException(string message, Exception? innerException = null)
    : InvalidOperationException(message, innerException);

public class ShaderGraphValue<T>(Func<ShaderGraphRecordingContext, T> record) : IShaderGraphValue, IPictureWire
{
    /// <summary>
    /// A null delegate is rejected at construction, so Evaluate never invokes null.
    /// </summary>
    private readonly Func<ShaderGraphRecordingContext, T> _record = record ?? throw new ArgumentNullException(nameof(record));

    internal T Evaluate(ShaderGraphRecordingContext context)
        => _record(context);

    void IShaderGraphValue.Record(ShaderGraphRecordingContext context)
        => Record(context);

    /// <summary>
    /// The default records by evaluating this value through the context, so the result is cached
    /// alongside every other use.
    /// </summary>
    private protected virtual void Record(ShaderGraphRecordingContext context)
        => context.Evaluate(this);

    IShaderGraphValue IShaderGraphValue.After(IReadOnlyList<IShaderGraphValue> prerequisites)
        => After(prerequisites);

    private protected virtual ShaderGraphValue<T> After(IReadOnlyList<IShaderGraphValue> prerequisites)
        => new((context) =>
        {
            foreach (IShaderGraphValue prerequisite in prerequisites)
                prerequisite.Record(context);

            // The original value, not the wrapper, is evaluated, so its cached result is shared
            // with any other consumer of it.
            return context.Evaluate(this);
        });

    bool IPictureWire.UpdatePicture(ref IWirePicture? picture, GraphNode owner, INodeMember output, GraphCompositionContext context)
    {
        // Only image values produce a picture; every other T reports false.
        if (this is not ShaderGraphValue<ShaderImage> image)
            return false;

        // An existing ShaderGraphPicture is reused; any other picture object is replaced.
        var graph = picture as ShaderGraphPicture ?? new ShaderGraphPicture();
        picture = graph;
        graph.Update(image, owner, output, context);
        return true;
    }
}

public sealed class ShaderSampledImageValue : ShaderGraphValue<ShaderImage>
{
    private readonly ShaderGraphValue<ShaderImage> _image;

    public ShaderSampledImageValue(
        ShaderGraphValue<ShaderImage> image, SamplerState? sampler, ShaderInputRegion? region)
        : base((context) => context.Evaluate(image))
    {
        _image = image;
        Sampler = sampler;
        Region = region;
    }

    public SamplerState? Sampler { get; }

    public ShaderInputRegion? Region { get; }

    private protected override ShaderGraphValue<ShaderImage> After(IReadOnlyList<IShaderGraphValue> prerequisites)
        => new ShaderSampledImageValue(
            (ShaderGraphValue<ShaderImage>)((IShaderGraphValue)_image).After(prerequisites),
            Sampler,
            Region);
}

public sealed partial class ShaderImageParametersValue : ShaderGraphValue<ShaderBuffer>
{
    public ShaderGraphValue<ShaderImage> Image { get; }

    /// <summary>
    /// Recording this value as a prerequisite evaluates only its image, not the parameter buffer.
    /// </summary>
    private protected override void Record(ShaderGraphRecordingContext context)
        => context.Evaluate(Image);

    private protected override ShaderGraphValue<ShaderBuffer> After(IReadOnlyList<IShaderGraphValue> prerequisites)
        => new ShaderImageParametersValue(
            (ShaderGraphValue<ShaderImage>)((IShaderGraphValue)Image).After(prerequisites));
}

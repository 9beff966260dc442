// Stand-in for the renderer's shader API (no GPU): the images and buffers a ShaderGraphBuilder
// declares. They hold no pixels or bytes, only what the graph says about them.
using Galvolia.Graphics.Backend;

namespace Galvolia.Graphics.Shaders;

public sealed class ShaderImage
{
    private readonly Rect? _bounds;
    private readonly ShaderImage? _like;
    private readonly float _padding;
    private readonly bool _external;
    private ShaderImage? _rasterSource;

    internal ShaderImage(ShaderGraphBuilder owner, string name, TextureFormat format, ImageDescription? description = null,
        float resolutionScale = 1, Rect? bounds = null, ShaderImage? like = null, float padding = 0, bool isInput = false, bool external = false)
    {
        Owner = owner;
        Name = name;
        Format = format;
        Description = description;
        ResolutionScale = resolutionScale;
        _bounds = description is { } d ? new Rect(0, 0, d.Width, d.Height) : bounds;
        _like = like;
        _padding = padding;
        IsInput = isInput;
        _external = external;
    }

    public string Name { get; }

    public TextureFormat Format { get; }

    /// <summary>Set for fixed-size images; null for images placed in the picture's space.</summary>
    public ImageDescription? Description { get; }

    public float ResolutionScale { get; }

    /// <summary>The image whose raster (pixel grid) this one shares, if any.</summary>
    public ShaderImage? RasterSource
    {
        get => _rasterSource;
        set
        {
            if (value is not null && value.Owner != Owner)
                throw new InvalidOperationException($"Image '{value.Name}' belongs to another shader graph than '{Name}'.");
            if (value == this)
                throw new InvalidOperationException($"Image '{Name}' cannot be its own raster source.");
            _rasterSource = value;
        }
    }

    internal ShaderGraphBuilder Owner { get; }

    // The graph's source and external pictures are read, never written.
    internal bool IsInput { get; }

    /// <summary>
    /// This image's bounds when the graph's source covers <paramref name="sourceBounds"/>. An
    /// external picture's bounds are only known when the graph runs, so it resolves to empty (and
    /// so do images sized like it).
    /// </summary>
    public Rect ResolveBounds(Rect sourceBounds)
    {
        if (_bounds is { } fixedBounds)
            return fixedBounds;
        if (_like is { } like)
        {
            var bounds = like.ResolveBounds(sourceBounds);
            return bounds.IsEmpty || _padding == 0 ? bounds : bounds.Inflate(_padding);
        }

        return _external ? Rect.Empty : sourceBounds;
    }

    public override string ToString() => Name;
}

public sealed class ShaderBuffer
{
    internal ShaderBuffer(ShaderGraphBuilder owner, string name, long size, int stride)
    {
        Owner = owner;
        Name = name;
        Size = size;
        Stride = stride;
    }

    public string Name { get; }

    /// <summary>The size in bytes.</summary>
    public long Size { get; }

    public int Stride { get; }

    internal ShaderGraphBuilder Owner { get; }

    public override string ToString() => Name;
}

/*
 * Records a tree of deferred shader graph values into a ShaderGraphBuilder. Each value is cached
 * by reference identity, and cycles are detected. Picture maps render nodes to shader images: the
 * first node (or the preferred one) becomes the builder's Source, and every other node gets a
 * uniquely named external image and is remembered in _externals. Build records once. If any
 * external is a FilterEffectInputRenderNode, it records again with that node preferred, so the
 * effect input, not whichever node came first, is bound to Source.
 */
using System.Linq;
using System.Runtime.CompilerServices;

using Galvolia.Graphics.Rendering;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public sealed class ShaderGraphRecordingContext
{
    /// <summary>
    /// Results cached by value identity, so a value shared by several consumers is evaluated only
    /// once per recording.
    /// </summary>
    private readonly Dictionary<object, object?> _values = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Values whose evaluation is in progress; meeting one of them again means the graph refers
    /// back to itself.
    /// </summary>
    private readonly HashSet<object> _recording = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<string, int> _names = new(StringComparer.Ordinal);
    private readonly RenderNode? _preferredSource;
    private readonly Dictionary<RenderNode, ShaderImage> _pictures = new(ReferenceEqualityComparer.Instance);
    private readonly List<RenderNode> _externals = [];
    private RenderNode? _source;

    public ShaderGraphRecordingContext(ShaderGraphBuilder builder)
        : this(builder, null)
    {
    }

    private ShaderGraphRecordingContext(ShaderGraphBuilder builder, RenderNode? preferredSource)
    {
        ArgumentNullException.ThrowIfNull(builder);
        Builder = builder;
        _preferredSource = preferredSource;
    }

    public ShaderGraphBuilder Builder { get; }

    internal ShaderImage Picture(RenderNode node)
    {
        if (!_pictures.TryGetValue(node, out var value))
        {
            // The && binds tighter than ||, so a new node goes external if Source is already
            // taken, or if a preferred source exists and this is not it. For example, with
            // preferred P, a first-seen node Q becomes external and only P can claim Source.
            if (_source is not null || _preferredSource is not null && node != _preferredSource)
            {
                value = Builder.ExternalImage(UniqueName("Picture"));
                _externals.Add(node);
            }
            else
            {
                _source = node;
                value = Builder.Source;
            }

            _pictures.Add(node, value);
        }

        return value;
    }

    public string UniqueName(string name)
    {
        // Counts are per name: the first "Picture" returns "Picture", the second "Picture#1", the
        // third "Picture#2".
        int occurrence = _names.GetValueOrDefault(name);
        _names[name] = occurrence + 1;
        return occurrence == 0 ? name : $"{name}#{occurrence}";
    }

    public T Evaluate<T>(ShaderGraphValue<T> value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (_values.TryGetValue(value, out object? recorded))
            return (T)recorded!;

        // Add returns false when the value is already being evaluated further up the call chain.
        if (!_recording.Add(value))
            throw new InvalidOperationException(NodeGraphStrings.ShaderError_Cycle);

        try
        {
            T result = value.Evaluate(this);
            _values.Add(value, result);
            return result;
        }
        finally
        {
            // Removal in finally keeps a thrown evaluation from leaving a stale entry; since a
            // failed value is never cached, a later Evaluate tries it again.
            _recording.Remove(value);
        }
    }

    public T Require<T>(ShaderGraphValue<T>? value, string portName)
        => value is null
            ? throw new InvalidOperationException(string.Format(NodeGraphStrings.ShaderError_NotConnected, portName))
            : Evaluate(value);

    internal static ShaderGraphValue<ShaderImage> SourceImage { get; }
        = new(static (recording) => recording.Builder.Source);

    internal static ShaderGraphDescription Build(
        ShaderGraphValue<ShaderImage> image,
        out RenderNode? source,
        out IReadOnlyList<RenderNode> externals)
    {
        var description = Record(image, null, out source, out externals);
        // When no external is an effect input, the first recording is kept as is.
        if (externals.OfType<FilterEffectInputRenderNode>().FirstOrDefault() is not { } missing)
            return description;

        return Record(image, missing, out source, out externals);
    }

    private static ShaderGraphDescription Record(
        ShaderGraphValue<ShaderImage> image,
        RenderNode? preferredSource,
        out RenderNode? source,
        out IReadOnlyList<RenderNode> externals)
    {
        ArgumentNullException.ThrowIfNull(image);
        ShaderGraphRecordingContext? recording = null;
        var description = ShaderGraphBuilder.Build((image, preferredSource), (builder, state) =>
        {
            recording = new(builder, state.preferredSource);
            return builder.Output(recording.Evaluate(state.image));
        });

        // Reading recording here relies on the callback having run during
        // ShaderGraphBuilder.Build.
        source = recording!._source;
        externals = recording._externals;
        return description;
    }
}

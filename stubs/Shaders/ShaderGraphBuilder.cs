// Stand-in for the renderer's shader API (no GPU): records, in order, every image, buffer, clear,
// copy, pass and the output it is told into a ShaderGraphDescription. It rejects what a real
// builder would (bad sizes, foreign or read-only resources, duplicate names), with readable messages.
using Galvolia.Graphics.Backend;

namespace Galvolia.Graphics.Shaders;

public sealed class ShaderGraphBuilder
{
    // Pictures enter the graph in the renderer's linear working format.
    private const TextureFormat PictureFormat = TextureFormat.R16G16B16A16Float;
    private const int MaxImageSize = 16384;

    private readonly List<ShaderGraphCommand> _commands = [];
    private readonly HashSet<string> _resourceNames = new(StringComparer.Ordinal);
    private readonly HashSet<string> _commandNames = new(StringComparer.Ordinal);
    private ShaderGraphCommand.Output? _output;
    private string? _activePass;
    private bool _finished;

    private ShaderGraphBuilder()
    {
        Source = new ShaderImage(this, "Source", PictureFormat, isInput: true);
        _resourceNames.Add(Source.Name);
    }

    /// <summary>The picture the graph runs on.</summary>
    public ShaderImage Source { get; }

    /// <summary>Runs the callback once; it must return what this builder's Output returned.</summary>
    public static ShaderGraphDescription Build<TState>(
        TState state, Func<ShaderGraphBuilder, TState, ShaderGraphCommand.Output> build)
    {
        ArgumentNullException.ThrowIfNull(build);
        var builder = new ShaderGraphBuilder();
        ShaderGraphCommand.Output output;
        try
        {
            output = build(builder, state);
        }
        finally
        {
            builder._finished = true;
        }

        if (output is null || !ReferenceEquals(output, builder._output))
            throw new InvalidOperationException("The shader graph callback must return what the builder's Output call returned.");
        return new ShaderGraphDescription(builder.Source, [.. builder._commands], output.Image);
    }

    /// <summary>A further picture the graph reads; the caller supplies it when the graph runs.</summary>
    public ShaderImage ExternalImage(string name)
    {
        CheckOpen(nameof(ExternalImage));
        var image = new ShaderImage(this, Declare(name), PictureFormat, isInput: true, external: true);
        _commands.Add(new ShaderGraphCommand.ExternalImage(name, image));
        return image;
    }

    public ShaderGraphCommand.Output Output(ShaderImage image)
    {
        CheckOpen(nameof(Output));
        Own(image);
        if (_output is not null)
            throw new InvalidOperationException($"The shader graph already outputs image '{_output.Image.Name}'.");
        if (image.Format.IsDepthFormat() || image.Format.GetNumericType() != NumericType.Float)
            throw new InvalidOperationException($"Image '{image.Name}' is {image.Format}; a picture needs a float or normalised colour format.");
        _output = new ShaderGraphCommand.Output("Output", image);
        _commands.Add(_output);
        return _output;
    }

    /// <summary>An image with fixed bounds in the picture's space.</summary>
    public ShaderImage Image2D(string name, Rect bounds, TextureFormat format, float resolutionScale = 1)
    {
        CheckOpen(nameof(Image2D));
        if (!(bounds.Width > 0 && bounds.Height > 0) || !float.IsFinite(bounds.X + bounds.Y + bounds.Width + bounds.Height))
            throw new ArgumentOutOfRangeException(nameof(bounds), bounds, $"Image '{name}' needs finite bounds with a positive width and height.");
        CheckImage(name, format, resolutionScale);
        var image = new ShaderImage(this, Declare(name), format, resolutionScale: resolutionScale, bounds: bounds);
        _commands.Add(new ShaderGraphCommand.Image2D(name, image, bounds, null, format, 0, resolutionScale));
        return image;
    }

    /// <summary>An image covering <paramref name="like"/>'s bounds grown by padding on every side.</summary>
    public ShaderImage Image2D(string name, ShaderImage like, TextureFormat format, float padding = 0, float resolutionScale = 1)
    {
        CheckOpen(nameof(Image2D));
        Own(like);
        if (!(padding >= 0) || !float.IsFinite(padding))
            throw new ArgumentOutOfRangeException(nameof(padding), padding, $"Image '{name}' needs a finite padding of 0 or more.");
        CheckImage(name, format, resolutionScale);
        var image = new ShaderImage(this, Declare(name), format, resolutionScale: resolutionScale, like: like, padding: padding);
        _commands.Add(new ShaderGraphCommand.Image2D(name, image, null, like, format, padding, resolutionScale));
        return image;
    }

    /// <summary>A fixed-size image outside the picture's space.</summary>
    public ShaderImage Image(string name, ImageDescription description)
    {
        CheckOpen(nameof(Image));
        var d = description;
        CheckImage(name, d.Format, 1);
        string? problem = d switch
        {
            _ when d.Width < 1 || d.Height < 1 || d.Depth < 1 || d.ArrayLayers < 1 || d.MipLevels < 1
                => "width, height, depth, array layers and mip levels must all be at least 1",
            _ when Math.Max(d.Width, Math.Max(d.Height, d.Depth)) > MaxImageSize => $"no side may exceed {MaxImageSize}",
            { Kind: ImageKind.Texture1D or ImageKind.Texture1DArray } when d.Height != 1 || d.Depth != 1 => "a 1D image has height and depth 1",
            { Kind: ImageKind.Texture3D } when d.ArrayLayers != 1 => "a 3D image has one array layer",
            { Kind: not ImageKind.Texture3D } when d.Depth != 1 => $"a {d.Kind} image has depth 1",
            { Kind: ImageKind.Texture1D or ImageKind.Texture2D } when d.ArrayLayers != 1 => $"a {d.Kind} image has one layer; use an array kind",
            { Kind: ImageKind.TextureCube or ImageKind.TextureCubeArray } when d.Width != d.Height || d.ArrayLayers % 6 != 0
                => "a cube image is square and has six layers per cube",
            { Kind: ImageKind.TextureCube } when d.ArrayLayers != 6 => "a cube image has six layers",
            _ when d.MipLevels > MipCount(d) => $"it can have at most {MipCount(d)} mip levels",
            _ => null,
        };
        if (problem is not null)
            throw new ArgumentOutOfRangeException(nameof(description), description, $"Image '{name}': {problem}.");
        var image = new ShaderImage(this, Declare(name), d.Format, d);
        _commands.Add(new ShaderGraphCommand.FixedImage(name, image, d));
        return image;
    }

    /// <summary>A view of a mip range and layer range of an image; it declares no storage.</summary>
    public ShaderImage View(string name, ShaderImage image, ImageKind kind, int baseMip, int mipLevels, int baseLayer, int arrayLayers)
    {
        CheckOpen(nameof(View));
        Own(image);
        var d = image.Description;
        int mips = d?.MipLevels ?? 1, layers = d?.ArrayLayers ?? 1;
        var sourceKind = d?.Kind ?? ImageKind.Texture2D;
        string? problem = true switch
        {
            _ when baseMip < 0 || baseLayer < 0 || mipLevels < 1 || arrayLayers < 1 => "bases must be 0 or more and counts at least 1",
            _ when baseMip + mipLevels > mips => $"mips {baseMip} to {baseMip + mipLevels - 1} are outside image '{image.Name}', which has {mips}",
            _ when baseLayer + arrayLayers > layers => $"layers {baseLayer} to {baseLayer + arrayLayers - 1} are outside image '{image.Name}', which has {layers}",
            _ when (kind == ImageKind.Texture3D) != (sourceKind == ImageKind.Texture3D) => $"a {kind} view cannot show a {sourceKind} image",
            _ when kind == ImageKind.TextureCube && arrayLayers != 6 => "a cube view shows six layers",
            _ when kind == ImageKind.TextureCubeArray && arrayLayers % 6 != 0 => "a cube array view shows six layers per cube",
            _ when kind is ImageKind.Texture1D or ImageKind.Texture2D or ImageKind.Texture3D && arrayLayers != 1 => $"a {kind} view shows one layer",
            _ => null,
        };
        if (problem is not null)
            throw new ArgumentOutOfRangeException(nameof(image), $"View '{name}': {problem}.");
        ImageDescription? viewed = d is { } x
            ? x with
            {
                Kind = kind, Width = Math.Max(1, x.Width >> baseMip), Height = Math.Max(1, x.Height >> baseMip),
                Depth = Math.Max(1, x.Depth >> baseMip), ArrayLayers = arrayLayers, MipLevels = mipLevels,
            }
            : null;
        var view = new ShaderImage(this, Declare(name), image.Format, viewed, image.ResolutionScale, like: image, isInput: image.IsInput);
        _commands.Add(new ShaderGraphCommand.View(name, view, image, kind, baseMip, mipLevels, baseLayer, arrayLayers));
        return view;
    }

    /// <summary>A buffer holding a copy of <paramref name="data"/>, read as elements of stride bytes.</summary>
    public ShaderBuffer Buffer(string name, byte[] data, int stride)
    {
        CheckOpen(nameof(Buffer));
        ArgumentNullException.ThrowIfNull(data);
        if (stride < 1) throw new ArgumentOutOfRangeException(nameof(stride), stride, $"Buffer '{name}' needs a positive stride.");
        if (data.Length == 0 || data.Length % stride != 0)
            throw new ArgumentException($"Buffer '{name}': {data.Length} bytes are not a whole, non-zero number of {stride}-byte elements.", nameof(data));
        var buffer = new ShaderBuffer(this, Declare(name), data.Length, stride);
        _commands.Add(new ShaderGraphCommand.BufferDeclaration(name, buffer, [.. data], data.Length / stride, stride));
        return buffer;
    }

    /// <summary>A buffer of count elements of stride bytes; its contents start undefined.</summary>
    public ShaderBuffer Buffer(string name, int count, int stride)
    {
        CheckOpen(nameof(Buffer));
        if (count < 1 || stride < 1)
            throw new ArgumentOutOfRangeException(nameof(count), $"Buffer '{name}' needs a positive count and stride, not {count} and {stride}.");
        if ((long)count * stride > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(count), $"Buffer '{name}' would hold {(long)count * stride} bytes, more than {int.MaxValue}.");
        var buffer = new ShaderBuffer(this, Declare(name), (long)count * stride, stride);
        _commands.Add(new ShaderGraphCommand.BufferDeclaration(name, buffer, null, count, stride));
        return buffer;
    }

    public void Clear(string name, ShaderImage image, ImageClearValue value)
    {
        CheckOpen(nameof(Clear));
        Writable(image, $"Clear '{name}'");
        if (image.Format.IsDepthFormat())
            throw new InvalidOperationException($"Clear '{name}': image '{image.Name}' is {image.Format}; depth images are cleared with ClearDepth.");
        if (value.Type != image.Format.GetNumericType())
            throw new InvalidOperationException($"Clear '{name}': a {value.Type} value cannot clear {image.Format} image '{image.Name}'.");
        Record(new ShaderGraphCommand.ClearImage(name, image, value));
    }

    public void ClearDepth(string name, ShaderImage image, float depth, uint stencil)
    {
        CheckOpen(nameof(ClearDepth));
        Writable(image, $"ClearDepth '{name}'");
        if (!image.Format.IsDepthFormat())
            throw new InvalidOperationException($"ClearDepth '{name}': image '{image.Name}' is {image.Format}, not a depth format.");
        if (!(depth >= 0 && depth <= 1))
            throw new ArgumentOutOfRangeException(nameof(depth), depth, $"ClearDepth '{name}': depth must be between 0 and 1.");
        Record(new ShaderGraphCommand.ClearDepth(name, image, depth, stencil));
    }

    /// <summary>Fills the buffer with one 32-bit value, so its size must be whole words.</summary>
    public void Clear(string name, ShaderBuffer buffer, uint value = 0)
    {
        CheckOpen(nameof(Clear));
        Own(buffer);
        if (buffer.Size % 4 != 0)
            throw new InvalidOperationException($"Clear '{name}': buffer '{buffer.Name}' is {buffer.Size} bytes; a clear fills whole 32-bit words.");
        Record(new ShaderGraphCommand.ClearBuffer(name, buffer, value));
    }

    public void Copy(string name, ShaderImage source, ShaderImage destination)
    {
        CheckOpen(nameof(Copy));
        Own(source);
        Writable(destination, $"Copy '{name}'");
        if (source == destination)
            throw new InvalidOperationException($"Copy '{name}': image '{source.Name}' cannot be copied onto itself.");
        if (source.Format != destination.Format)
            throw new InvalidOperationException($"Copy '{name}': image '{source.Name}' is {source.Format} but '{destination.Name}' is {destination.Format}.");
        if (source.Description is { } s && destination.Description is { } d && (s.Width, s.Height, s.Depth) != (d.Width, d.Height, d.Depth))
            throw new InvalidOperationException($"Copy '{name}': image '{source.Name}' is {s.Width}x{s.Height}x{s.Depth} but '{destination.Name}' is {d.Width}x{d.Height}x{d.Depth}.");
        Record(new ShaderGraphCommand.CopyImage(name, source, destination));
    }

    public void Copy(string name, ShaderBuffer source, ShaderBuffer destination)
    {
        CheckOpen(nameof(Copy));
        Own(source);
        Own(destination);
        if (source == destination)
            throw new InvalidOperationException($"Copy '{name}': buffer '{source.Name}' cannot be copied onto itself.");
        if (destination.Size < source.Size)
            throw new InvalidOperationException($"Copy '{name}': buffer '{destination.Name}' ({destination.Size} bytes) cannot hold '{source.Name}' ({source.Size} bytes).");
        Record(new ShaderGraphCommand.CopyBuffer(name, source, destination));
    }

    public void GenerateMipmaps(string name, ShaderImage image, SamplerFilter filter)
    {
        CheckOpen(nameof(GenerateMipmaps));
        Writable(image, $"GenerateMipmaps '{name}'");
        if (image.Format.IsDepthFormat() || (filter == SamplerFilter.Linear && image.Format.GetNumericType() != NumericType.Float))
            throw new InvalidOperationException($"GenerateMipmaps '{name}': {image.Format} image '{image.Name}' cannot be filtered {filter}.");
        Record(new ShaderGraphCommand.GenerateMipmaps(name, image, filter));
    }

    /// <summary>A new image holding <paramref name="image"/>'s colours re-encoded from one encoding to another.</summary>
    public ShaderImage ConvertColor(string name, ShaderImage image, ColorEncoding from, ColorEncoding to)
    {
        CheckOpen(nameof(ConvertColor));
        Own(image);
        if (image.Format.IsDepthFormat() || image.Format.GetNumericType() != NumericType.Float)
            throw new InvalidOperationException($"ConvertColor '{name}': {image.Format} image '{image.Name}' holds no colours to convert.");
        var result = new ShaderImage(this, Declare(name), image.Format, image.Description, image.ResolutionScale, like: image);
        _commands.Add(new ShaderGraphCommand.ConvertColor(name, result, image, from, to));
        return result;
    }

    public void Fullscreen(string name, ShaderProgram program, Action<ShaderPassBuilder> record)
        => Pass(name, ShaderPassKind.Fullscreen, program, record);

    public void Render(string name, ShaderProgram program, Action<ShaderPassBuilder> record)
        => Pass(name, ShaderPassKind.Render, program, record);

    public void Compute(string name, ShaderProgram program, Action<ShaderPassBuilder> record)
        => Pass(name, ShaderPassKind.Compute, program, record);

    /// <summary>
    /// The number of replay steps from reset up to time, one every interval; lastStep is the time
    /// of the last of them (reset when there are none).
    /// </summary>
    public static long CountReplaySteps(TimeSpan time, TimeSpan interval, TimeSpan reset, out TimeSpan lastStep)
    {
        if (interval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(interval), interval, "The replay interval must be positive.");
        if (time < reset)
        {
            lastStep = reset;
            return 0;
        }

        long count = (time - reset).Ticks / interval.Ticks + 1;
        lastStep = TimeSpan.FromTicks(reset.Ticks + (count - 1) * interval.Ticks);
        return count;
    }

    /// <summary>The steps CountReplaySteps counts; the first has no step before it, so its delta is zero.</summary>
    public static IEnumerable<ShaderTimeStep> ReplaySteps(TimeSpan time, TimeSpan interval, TimeSpan reset)
    {
        long count = CountReplaySteps(time, interval, reset, out _);
        if (count > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(time), $"{count} replay steps are too many to list.");
        return Steps((int)count);

        IEnumerable<ShaderTimeStep> Steps(int steps)
        {
            for (int i = 0; i < steps; i++)
                yield return new ShaderTimeStep(i, TimeSpan.FromTicks(reset.Ticks + i * interval.Ticks), i == 0 ? TimeSpan.Zero : interval);
        }
    }

    private void Pass(string name, ShaderPassKind kind, ShaderProgram program, Action<ShaderPassBuilder> record)
    {
        CheckOpen(kind.ToString());
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(record);
        if (program.Kind != kind)
            throw new ArgumentException($"Pass '{name}' is a {kind} pass and needs a {kind} program, not a {program.Kind} one.", nameof(program));
        CheckName(name, _commandNames);
        var pass = new ShaderPassBuilder(this, name, kind, program);
        _activePass = name;
        try
        {
            record(pass);
        }
        finally
        {
            _activePass = null;
        }

        Record(new ShaderGraphCommand.Pass(name, kind, program, pass.Finish()));
    }

    private void CheckOpen(string call)
    {
        if (_finished)
            throw new InvalidOperationException($"{call}: the shader graph is already built.");
        if (_activePass is not null)
            throw new InvalidOperationException($"{call} cannot be recorded while pass '{_activePass}' is being recorded.");
    }

    private static void CheckImage(string name, TextureFormat format, float resolutionScale)
    {
        if (!Enum.IsDefined(format))
            throw new ArgumentOutOfRangeException(nameof(format), format, $"Image '{name}' has no known format.");
        if (!(resolutionScale > 0) || !float.IsFinite(resolutionScale))
            throw new ArgumentOutOfRangeException(nameof(resolutionScale), resolutionScale, $"Image '{name}' needs a finite, positive resolution scale.");
    }

    private static int MipCount(ImageDescription d)
        => (int)Math.Log2(Math.Max(d.Width, Math.Max(d.Height, d.Depth))) + 1;

    // Images and buffers share one set of names; clears, copies and passes share another.
    private string Declare(string name)
    {
        CheckName(name, _resourceNames);
        _resourceNames.Add(name);
        return name;
    }

    private static void CheckName(string name, HashSet<string> names)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A shader graph resource or operation needs a name.", nameof(name));
        if (names.Contains(name))
            throw new ArgumentException($"The shader graph already has something named '{name}'.", nameof(name));
    }

    private void Record(ShaderGraphCommand command)
    {
        CheckName(command.Name, _commandNames);
        _commandNames.Add(command.Name);
        _commands.Add(command);
    }

    internal void Own(ShaderImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image.Owner != this)
            throw new InvalidOperationException($"Image '{image.Name}' belongs to another shader graph.");
    }

    internal void Own(ShaderBuffer buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (buffer.Owner != this)
            throw new InvalidOperationException($"Buffer '{buffer.Name}' belongs to another shader graph.");
    }

    internal void Writable(ShaderImage image, string what)
    {
        Own(image);
        if (image.IsInput)
            throw new InvalidOperationException($"{what}: image '{image.Name}' is an input picture and cannot be written.");
    }
}

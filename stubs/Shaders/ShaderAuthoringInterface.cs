// Stand-in for the renderer's shader API (no GPU): "compiling" checks the GLSL with GlslReader and
// wraps it in the stand-in's own encoding (not SPIR-V); Read reflects those bytes again.
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;

using Galvolia.Graphics.Backend;

namespace Galvolia.Graphics.Shaders;

public static class ShaderAuthoringInterface
{
    // "GLSV", then the stage as a little-endian int32, then the UTF-8 code.
    private static ReadOnlySpan<byte> Magic => "GLSV"u8;
    private const int HeaderSize = 8;

    public static byte[] CompileSpirv(ShaderSource source, ShaderStage stage)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Language != ShaderLanguage.Glsl)
            throw new NotSupportedException($"The shader stand-in compiles GLSL only, not {source.Language}.");
        RequireSingleStage(stage);

        // Reading it once here makes errors surface at compile time, as a compiler's would.
        GlslReader.Read(source.Code, stage, []);
        byte[] code = Encoding.UTF8.GetBytes(source.Code);
        byte[] bytes = new byte[HeaderSize + code.Length];
        Magic.CopyTo(bytes);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), (int)stage);
        code.CopyTo(bytes, HeaderSize);
        return bytes;
    }

    /// <summary>Reflects compiled bytes; `default` constants mean none are applied.</summary>
    public static ShaderStageLayout Read(byte[] spirv, ShaderStage stage, ImmutableArray<SpecializationConstant> constants)
    {
        ArgumentNullException.ThrowIfNull(spirv);
        if (spirv.Length < HeaderSize || !spirv.AsSpan(0, 4).SequenceEqual(Magic))
            throw new ArgumentException("The bytes were not made by ShaderAuthoringInterface.CompileSpirv.", nameof(spirv));
        var compiled = (ShaderStage)BinaryPrimitives.ReadInt32LittleEndian(spirv.AsSpan(4));
        if (compiled != stage)
            throw new ArgumentException($"The bytes hold a {compiled} stage, not a {stage} stage.", nameof(stage));
        return GlslReader.Read(Encoding.UTF8.GetString(spirv, HeaderSize, spirv.Length - HeaderSize), stage, constants);
    }

    internal static void RequireSingleStage(ShaderStage stage)
    {
        if (stage == ShaderStage.None || (stage & (stage - 1)) != 0 || !Enum.IsDefined(stage))
            throw new ArgumentException($"'{stage}' is not a single shader stage.", nameof(stage));
    }
}

/// <summary>
/// Compiled stages by stage and code, shared across threads. Reads never evict; TrimIfFull empties
/// the cache once it holds capacity entries, so a caller trims before a batch of reads.
/// </summary>
public sealed class ShaderStageCache
{
    private readonly Func<string, ShaderStage, byte[]> _compile;
    private readonly int _capacity;
    private readonly Dictionary<(ShaderStage Stage, string Code), byte[]> _entries = [];
    private readonly Lock _gate = new();

    public ShaderStageCache(Func<string, ShaderStage, byte[]> compile, int capacity = 256)
    {
        ArgumentNullException.ThrowIfNull(compile);
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _compile = compile;
        _capacity = capacity;
    }

    public T Read<T>(ShaderStage stage, string code, Func<byte[], T> read)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(read);
        byte[]? bytes;
        lock (_gate)
            _entries.TryGetValue((stage, code), out bytes);

        if (bytes is null)
        {
            // Compiled outside the lock; a failure is not cached, so the next read reports it again.
            bytes = _compile(code, stage);
            lock (_gate)
            {
                if (!_entries.TryAdd((stage, code), bytes))
                    bytes = _entries[(stage, code)];
            }
        }

        return read(bytes);
    }

    public void TrimIfFull()
    {
        lock (_gate)
        {
            if (_entries.Count >= _capacity)
                _entries.Clear();
        }
    }
}

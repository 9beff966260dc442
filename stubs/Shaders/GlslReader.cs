// Stand-in for the renderer's shader API (no GPU): with no GLSL compiler served, this reads the
// top-level declarations of a GLSL stage and reflects them the way a compiler's reflection would.
// Function bodies are skipped by brace matching; only declarations are checked.
using System.Collections.Immutable;
using System.Globalization;

using Galvolia.Graphics.Backend;

namespace Galvolia.Graphics.Shaders;

internal sealed class GlslReader
{
    private enum TokenKind { Identifier, Number, Symbol }

    private readonly record struct Token(TokenKind Kind, string Text, int Line);

    private enum TypeClass { Void, Numeric, Struct, Sampler, Image }

    private sealed record GlslType(string Name, TypeClass Class, ShaderScalarKind Scalar = ShaderScalarKind.Float,
        int Bits = 32, int Columns = 1, int Rows = 1, ImageKind ImageKind = ImageKind.Texture2D)
    {
        public ImmutableArray<Field> Fields { get; init; } = [];
    }

    // Dims holds one entry per array dimension; -1 marks an unsized one.
    private sealed record Field(string Name, GlslType Type, int[] Dims, int? Offset, bool? RowMajor, int Line);

    private sealed class Qualifiers
    {
        public readonly Dictionary<string, Token?> Layout = new(StringComparer.Ordinal);
        public string? Storage;
        public bool ReadOnly, WriteOnly;
        public int Line;
    }

    private static readonly Dictionary<string, GlslType> s_types = CreateTypes();

    private static readonly Dictionary<string, TextureFormat> s_formats = new(StringComparer.Ordinal)
    {
        ["rgba8"] = TextureFormat.Rgba8UNorm, ["r8"] = TextureFormat.R8UNorm,
        ["r16f"] = TextureFormat.R16Float, ["rg16f"] = TextureFormat.R16G16Float,
        ["rgba16f"] = TextureFormat.R16G16B16A16Float, ["rgba16ui"] = TextureFormat.R16G16B16A16UInt,
        ["rgba16i"] = TextureFormat.R16G16B16A16SInt, ["r32f"] = TextureFormat.R32Float,
        ["r32ui"] = TextureFormat.R32UInt, ["r32i"] = TextureFormat.R32SInt,
        ["rg32f"] = TextureFormat.R32G32Float, ["rgba32f"] = TextureFormat.R32G32B32A32Float,
        ["rgba32ui"] = TextureFormat.R32G32B32A32UInt, ["rgba32i"] = TextureFormat.R32G32B32A32SInt,
    };

    // Layout qualifiers that are accepted; the ones reflection needs are read where they apply.
    private static readonly HashSet<string> s_layoutKeys =
    [
        "set", "binding", "std140", "std430", "shared", "packed", "push_constant", "constant_id", "location",
        "component", "index", "offset", "align", "row_major", "column_major", "local_size_x", "local_size_y",
        "local_size_z", "local_size_x_id", "local_size_y_id", "local_size_z_id", "vertices", "triangles", "quads",
        "isolines", "equal_spacing", "fractional_even_spacing", "fractional_odd_spacing", "cw", "ccw", "point_mode",
        "points", "lines", "lines_adjacency", "triangles_adjacency", "invocations", "line_strip", "triangle_strip",
        "max_vertices", "early_fragment_tests", "origin_upper_left", "pixel_center_integer", "depth_any",
        "depth_greater", "depth_less", "depth_unchanged", "input_attachment_index",
    ];

    private static readonly HashSet<string> s_storage = ["const", "in", "out", "inout", "uniform", "buffer", "shared", "attribute", "varying"];

    private static readonly HashSet<string> s_ignoredQualifiers =
        ["flat", "smooth", "noperspective", "centroid", "sample", "patch", "invariant", "precise", "highp", "mediump", "lowp", "coherent", "volatile", "restrict"];

    private readonly List<Token> _tokens;
    private readonly ShaderStage _stage;
    private readonly ImmutableArray<SpecializationConstant> _given;
    private readonly Dictionary<string, GlslType> _structs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _constants = new(StringComparer.Ordinal);
    private readonly List<ShaderDescriptorLayout> _descriptors = [];
    private readonly List<ShaderColorOutputLayout> _outputs = [];
    private readonly List<ShaderSpecializationLayout> _specializations = [];
    private ImmutableArray<ShaderValueLayout> _pushConstants = [];
    private string? _pushConstantName;
    private int _pushConstantSize;
    private bool _hasMain;
    private int _pos;

    private GlslReader(string code, ShaderStage stage, ImmutableArray<SpecializationConstant> constants)
    {
        _stage = stage;
        _given = constants.IsDefault ? [] : constants;
        _tokens = Tokenize(code);
    }

    /// <summary>Reflects one stage; `default` constants mean none are applied.</summary>
    public static ShaderStageLayout Read(string code, ShaderStage stage, ImmutableArray<SpecializationConstant> constants)
        => new GlslReader(code ?? "", stage, constants).ReadAll();

    private string StageName => _stage switch
    {
        ShaderStage.TessellationControl => "tessellation control",
        ShaderStage.TessellationEvaluation => "tessellation evaluation",
        _ => _stage.ToString().ToLowerInvariant(),
    };

    private InvalidOperationException Error(int line, string message)
        => new($"GLSL {StageName} stage, line {line}: {message}.");

    private ShaderStageLayout ReadAll()
    {
        if (_tokens.Count == 0)
            throw new InvalidOperationException($"GLSL {StageName} stage: the code is empty.");
        while (_pos < _tokens.Count)
            ReadDeclaration();
        if (!_hasMain)
            throw Error(_tokens[^1].Line, "the code has no 'void main()'");
        return new ShaderStageLayout(_stage, [.. _descriptors], _pushConstantName, _pushConstants, _pushConstantSize,
            [.. _outputs], [.. _specializations]);
    }

    // ---- Tokens ----

    private List<Token> Tokenize(string code)
    {
        var tokens = new List<Token>();
        var open = new Stack<Token>();
        int line = 1, i = 0;
        bool lineStart = true;
        while (i < code.Length)
        {
            char c = code[i];
            if (c == '\n') { line++; i++; lineStart = true; continue; }
            if (char.IsWhiteSpace(c)) { i++; continue; }
            // Preprocessor lines are dropped, not run. A GLSL compiler expands #define macros and
            // honours #if, but here a macro name used in a declaration is an unknown type or
            // constant, and declarations in every #if branch are read.
            if (c == '#' && lineStart)
            {
                // Preprocessor lines (#version, #extension, ...) carry nothing reflection needs.
                while (i < code.Length && code[i] != '\n')
                {
                    if (code[i] == '\\' && i + 1 < code.Length && code[i + 1] == '\n') { line++; i++; }
                    i++;
                }
                continue;
            }

            lineStart = false;
            char next = i + 1 < code.Length ? code[i + 1] : '\0';
            if (c == '/' && next == '/')
            {
                while (i < code.Length && code[i] != '\n') i++;
                continue;
            }

            if (c == '/' && next == '*')
            {
                int end = code.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (end < 0) throw Error(line, "a /* comment is never closed");
                line += code.AsSpan(i, end - i).Count('\n');
                i = end + 2;
                continue;
            }

            int start = i;
            if (char.IsAsciiLetter(c) || c == '_')
            {
                while (i < code.Length && (char.IsAsciiLetterOrDigit(code[i]) || code[i] == '_')) i++;
                tokens.Add(new(TokenKind.Identifier, code[start..i], line));
            }
            else if (char.IsAsciiDigit(c) || (c == '.' && char.IsAsciiDigit(next)))
            {
                bool hex = c == '0' && next is 'x' or 'X';
                while (i < code.Length && (char.IsAsciiLetterOrDigit(code[i]) || code[i] == '.'
                    || (!hex && code[i] is '+' or '-' && code[i - 1] is 'e' or 'E'))) i++;
                tokens.Add(new(TokenKind.Number, code[start..i], line));
            }
            else if ("(){}[];,=+-*/%<>!&|^~?:.".Contains(c))
            {
                var token = new Token(TokenKind.Symbol, c.ToString(), line);
                if (c is '(' or '[' or '{')
                {
                    open.Push(token);
                }
                else if (c is ')' or ']' or '}')
                {
                    char expected = c == ')' ? '(' : c == ']' ? '[' : '{';
                    if (open.Count == 0 || open.Peek().Text[0] != expected)
                        throw Error(line, $"'{c}' has no matching '{expected}'");
                    open.Pop();
                }

                tokens.Add(token);
                i++;
            }
            else
            {
                throw Error(line, $"unexpected character '{c}'");
            }
        }

        if (open.Count > 0)
            throw Error(open.Peek().Line, $"'{open.Peek().Text}' is never closed");
        return tokens;
    }

    private Token Peek(int ahead = 0) => _pos + ahead < _tokens.Count ? _tokens[_pos + ahead] : new(TokenKind.Symbol, "", _tokens[^1].Line);

    private bool Is(string text, int ahead = 0) => Peek(ahead).Text == text;

    private bool Accept(string text)
    {
        if (!Is(text)) return false;
        _pos++;
        return true;
    }

    private Token Next(string what)
    {
        if (_pos >= _tokens.Count) throw Error(_tokens[^1].Line, $"the code ends where {what} was expected");
        return _tokens[_pos++];
    }

    private void Expect(string text)
    {
        var token = Next($"'{text}'");
        if (token.Text != text) throw Error(token.Line, $"expected '{text}' but found '{token.Text}'");
    }

    private Token ExpectIdentifier(string what)
    {
        var token = Next(what);
        if (token.Kind != TokenKind.Identifier) throw Error(token.Line, $"expected {what} but found '{token.Text}'");
        return token;
    }

    // Skips a bracketed group whose opening token is next and returns the tokens inside it; the
    // tokenizer has already checked that brackets balance.
    private List<Token> SkipGroup()
    {
        var inner = new List<Token>();
        int depth = 0;
        do
        {
            var token = _tokens[_pos++];
            if (token.Text is ")" or "]" or "}") depth--;
            if (depth > 0) inner.Add(token);
            if (token.Text is "(" or "[" or "{") depth++;
        }
        while (depth > 0);
        return inner;
    }

    // ---- Declarations ----

    private void ReadDeclaration()
    {
        if (Accept(";")) return;
        var q = ReadQualifiers();
        if (Is("precision"))
        {
            while (!Accept(";")) Next("';'");
            return;
        }

        if (Is("struct"))
        {
            var type = ReadStruct();
            ReadDeclarators(q, type, Is(";") ? null : ExpectIdentifier("a name"));
            return;
        }

        if (q.Storage is not null && Accept(";"))
        {
            ReadLayoutOnly(q);
            return;
        }

        if (q.Storage is "uniform" or "buffer" or "in" or "out" && Peek().Kind == TokenKind.Identifier && Is("{", 1))
        {
            ReadBlock(q);
            return;
        }

        var typeToken = ExpectIdentifier("a type");
        var declared = ResolveType(typeToken);
        // GLSL also accepts the array size after the type, as in float[3] a; here that stops with
        // "expected a name".
        var name = ExpectIdentifier("a name");
        if (Is("("))
            ReadFunction(declared, name);
        else
            ReadDeclarators(q, declared, name);
    }

    private void ReadDeclarators(Qualifiers q, GlslType type, Token? name)
    {
        while (name is { } n)
        {
            var dims = ReadDims();
            List<Token>? initializer = null;
            if (Accept("="))
            {
                initializer = [];
                int depth = 0;
                while (depth > 0 || !(Is(",") || Is(";")))
                {
                    var token = Next("';'");
                    depth += token.Text is "(" or "[" or "{" ? 1 : token.Text is ")" or "]" or "}" ? -1 : 0;
                    initializer.Add(token);
                }
            }

            DeclareVariable(q, type, n, dims, initializer);
            name = Accept(",") ? ExpectIdentifier("a name") : null;
        }

        Expect(";");
    }

    private Qualifiers ReadQualifiers()
    {
        var q = new Qualifiers { Line = Peek().Line };
        while (_pos < _tokens.Count)
        {
            string text = Peek().Text;
            if (text == "layout")
            {
                _pos++;
                ReadLayout(q);
                continue;
            }

            if (s_storage.Contains(text))
            {
                if (q.Storage is not null) throw Error(Peek().Line, $"'{text}' follows the storage qualifier '{q.Storage}'");
                q.Storage = text;
            }
            else if (text == "readonly") q.ReadOnly = true;
            else if (text == "writeonly") q.WriteOnly = true;
            else if (!s_ignoredQualifiers.Contains(text)) break;
            _pos++;
        }

        return q;
    }

    private void ReadLayout(Qualifiers q)
    {
        Expect("(");
        do
        {
            var key = ExpectIdentifier("a layout qualifier");
            string name = key.Text.ToLowerInvariant();
            if (!s_layoutKeys.Contains(name) && !s_formats.ContainsKey(name))
                throw Error(key.Line, $"layout qualifier '{key.Text}' is not known here (or its image format is not supported)");
            q.Layout[name] = Accept("=") ? Next("a layout value") : null;
        }
        while (Accept(","));
        Expect(")");
    }

    private int LayoutInt(Qualifiers q, string key)
    {
        if (q.Layout[key] is not { } value) throw Error(q.Line, $"layout qualifier '{key}' needs a value");
        return value.Kind == TokenKind.Number ? IntLiteral(value)
            : _constants.TryGetValue(value.Text, out long constant) ? checked((int)constant)
            : throw Error(value.Line, $"'{value.Text}' is not a number or a known constant");
    }

    private int IntLiteral(Token token)
    {
        if (!TryParseLiteral([token], out _, out long value, out bool isFloat) || isFloat)
            throw Error(token.Line, $"'{token.Text}' is not an integer");
        return checked((int)value);
    }

    private GlslType ResolveType(Token token)
        => s_types.TryGetValue(token.Text, out var type) || _structs.TryGetValue(token.Text, out type)
            ? type
            : throw Error(token.Line, $"unknown type '{token.Text}'");

    private int[] ReadDims()
    {
        var dims = new List<int>();
        while (Accept("["))
        {
            if (Accept("]")) { dims.Add(-1); continue; }
            var size = Next("an array size");
            int length = size.Kind == TokenKind.Number ? IntLiteral(size)
                : _constants.TryGetValue(size.Text, out long constant) ? checked((int)constant)
                : throw Error(size.Line, $"array size '{size.Text}' is not a number or a known constant");
            if (length <= 0) throw Error(size.Line, $"array size {(size.Kind == TokenKind.Number ? "" : $"'{size.Text}' = ")}{length} must be positive");
            Expect("]");
            dims.Add(length);
        }

        return [.. dims];
    }

    private void ReadFunction(GlslType returns, Token name)
    {
        bool hasParameters = SkipGroup().Any(token => token.Text != "void");
        if (Accept(";")) return;
        if (!Is("{")) throw Error(Peek().Line, $"expected the body of '{name.Text}' but found '{Peek().Text}'");
        SkipGroup();
        if (name.Text != "main") return;
        if (returns.Class != TypeClass.Void) throw Error(name.Line, "'main' must return void");
        if (hasParameters) throw Error(name.Line, "'main' takes no parameters");
        _hasMain = true;
    }

    private GlslType ReadStruct()
    {
        Expect("struct");
        var name = ExpectIdentifier("a struct name");
        if (s_types.ContainsKey(name.Text) || _structs.ContainsKey(name.Text))
            throw Error(name.Line, $"'{name.Text}' is already a type");
        Expect("{");
        var type = new GlslType(name.Text, TypeClass.Struct) { Fields = ReadFields(name.Text, allowUnsized: false) };
        _structs.Add(name.Text, type);
        return type;
    }

    // Reads members up to and including the closing brace.
    private ImmutableArray<Field> ReadFields(string owner, bool allowUnsized)
    {
        var fields = new List<Field>();
        while (!Accept("}"))
        {
            var q = ReadQualifiers();
            if (q.Storage is not null) throw Error(q.Line, $"a member of '{owner}' cannot be '{q.Storage}'");
            var typeToken = ExpectIdentifier("a member type");
            var type = ResolveType(typeToken);
            if (type.Class is not (TypeClass.Numeric or TypeClass.Struct))
                throw Error(typeToken.Line, $"'{typeToken.Text}' cannot be a member of '{owner}'");
            do
            {
                var name = ExpectIdentifier("a member name");
                int? offset = q.Layout.ContainsKey("offset") ? LayoutInt(q, "offset") : null;
                bool? rowMajor = q.Layout.ContainsKey("row_major") ? true : q.Layout.ContainsKey("column_major") ? false : null;
                fields.Add(new Field(name.Text, type, ReadDims(), offset, rowMajor, name.Line));
            }
            while (Accept(","));
            Expect(";");
        }

        if (fields.Count == 0) throw Error(Peek(-1).Line, $"'{owner}' has no members");
        for (int i = 0; i < fields.Count; i++)
        {
            var dims = fields[i].Dims;
            if (dims.Contains(-1) && (!allowUnsized || i != fields.Count - 1 || dims.Length != 1))
                throw Error(fields[i].Line, $"'{fields[i].Name}' is unsized; only the last member of a buffer block can be");
        }

        return [.. fields];
    }

    private void ReadBlock(Qualifiers q)
    {
        var blockName = ExpectIdentifier("a block name");
        Expect("{");
        bool isBuffer = q.Storage == "buffer";
        var fields = ReadFields(blockName.Text, allowUnsized: isBuffer || q.Storage is "in" or "out");
        if (Peek().Kind == TokenKind.Identifier)
        {
            var instance = ExpectIdentifier("an instance name");
            if (ReadDims().Length > 0 && q.Storage is "uniform" or "buffer")
                throw Error(instance.Line, $"arrays of blocks ('{instance.Text}') are not supported here");
        }

        Expect(";");
        // Interface blocks (in/out, e.g. gl_PerVertex) carry nothing reflection needs.
        if (q.Storage is "in" or "out") return;

        bool push = q.Layout.ContainsKey("push_constant");
        bool std140 = q.Layout.ContainsKey("std140") || (!q.Layout.ContainsKey("std430") && !isBuffer && !push);
        var (members, size, _) = LayOut(fields, std140, q.Layout.ContainsKey("row_major"));
        if (push)
        {
            if (isBuffer) throw Error(blockName.Line, "push constants must be a uniform block");
            if (_pushConstantName is not null) throw Error(blockName.Line, "a stage can declare only one push-constant block");
            (_pushConstantName, _pushConstants, _pushConstantSize) = (blockName.Text, members, size);
            return;
        }

        if (q.ReadOnly && q.WriteOnly) throw Error(blockName.Line, $"'{blockName.Text}' cannot be both readonly and writeonly");
        var last = members[^1];
        AddDescriptor(blockName, new ShaderDescriptorLayout(
            RequireBinding(q, blockName), blockName.Text, isBuffer ? DescriptorType.StorageBuffer : DescriptorType.UniformBuffer)
        {
            Access = !isBuffer || q.ReadOnly ? ResourceAccess.Read : q.WriteOnly ? ResourceAccess.Write : ResourceAccess.ReadWrite,
            MinimumSize = size,
            ArrayStride = last.ArrayStride > 0 && size % last.ArrayStride == 0 ? last.ArrayStride : 0,
            IsRuntimeSized = fields[^1].Dims is [-1],
            Members = members,
        });
    }

    private void ReadLayoutOnly(Qualifiers q)
    {
        if (q.Storage != "in" || !q.Layout.Keys.Any(key => key.StartsWith("local_size", StringComparison.Ordinal)))
            return; // tessellation, geometry and fragment-origin layouts need nothing from reflection
        if (_stage != ShaderStage.Compute)
            throw Error(q.Line, "local_size applies only to compute shaders");
    }

    private void DeclareVariable(Qualifiers q, GlslType type, Token name, int[] dims, List<Token>? initializer)
    {
        if (type.Class == TypeClass.Void) throw Error(name.Line, $"'{name.Text}' cannot be void");
        bool opaque = type.Class is TypeClass.Sampler or TypeClass.Image;
        switch (q.Storage)
        {
            case "uniform" when opaque:
                AddOpaque(q, type, name, dims);
                break;
            case "uniform":
                throw Error(name.Line, $"'{name.Text}' is a uniform outside a block; Vulkan GLSL needs a uniform block");
            case "buffer":
                throw Error(name.Line, $"'{name.Text}' is a buffer variable outside a block");
            case "out" when _stage == ShaderStage.Fragment:
                AddColorOutput(q, type, name, dims);
                break;
            case "const":
                DeclareConstant(q, type, name, dims, initializer);
                break;
            default:
                // Stage inputs and outputs, shared and private globals need nothing from reflection.
                if (opaque) throw Error(name.Line, $"'{name.Text}' has an opaque type and must be declared uniform");
                break;
        }
    }

    private void AddOpaque(Qualifiers q, GlslType type, Token name, int[] dims)
    {
        if (dims.Length > 0) throw Error(name.Line, $"arrays of samplers or images ('{name.Text}') are not supported here");
        int binding = RequireBinding(q, name);
        if (type.Class == TypeClass.Sampler)
        {
            AddDescriptor(name, new ShaderDescriptorLayout(binding, name.Text, DescriptorType.CombinedImageSampler)
            {
                ImageKind = type.ImageKind,
            });
            return;
        }

        TextureFormat? format = null;
        foreach (var key in q.Layout.Keys)
        {
            if (s_formats.TryGetValue(key, out var f))
            {
                if (f.GetNumericType() != NumericOf(type.Scalar))
                    throw Error(name.Line, $"format '{key}' does not suit '{type.Name}'");
                format = f;
            }
        }

        if (q.ReadOnly && q.WriteOnly) throw Error(name.Line, $"'{name.Text}' cannot be both readonly and writeonly");
        AddDescriptor(name, new ShaderDescriptorLayout(binding, name.Text, DescriptorType.StorageImage)
        {
            Access = q.ReadOnly ? ResourceAccess.Read : q.WriteOnly ? ResourceAccess.Write : ResourceAccess.ReadWrite,
            ImageKind = type.ImageKind,
            ImageFormat = format,
        });
    }

    private static NumericType NumericOf(ShaderScalarKind kind)
        => kind switch { ShaderScalarKind.SignedInt => NumericType.SInt, ShaderScalarKind.UnsignedInt => NumericType.UInt, _ => NumericType.Float };

    private int RequireBinding(Qualifiers q, Token name)
    {
        if (!q.Layout.ContainsKey("binding")) throw Error(name.Line, $"'{name.Text}' needs layout(binding = N)");
        if (q.Layout.ContainsKey("set") && LayoutInt(q, "set") != 0)
            throw Error(name.Line, $"'{name.Text}' is in a descriptor set other than 0, which is not supported");
        return LayoutInt(q, "binding");
    }

    private void AddDescriptor(Token name, ShaderDescriptorLayout descriptor)
    {
        if (_descriptors.FirstOrDefault(d => d.Binding == descriptor.Binding) is { } taken)
            throw Error(name.Line, $"binding {descriptor.Binding} is used by both '{taken.Name}' and '{descriptor.Name}'");
        _descriptors.Add(descriptor);
    }

    private void AddColorOutput(Qualifiers q, GlslType type, Token name, int[] dims)
    {
        if (dims.Length > 0) throw Error(name.Line, $"arrays of fragment outputs ('{name.Text}') are not supported here");
        if (type.Class != TypeClass.Numeric || type.Columns != 1 || type.Bits != 32 || type.Scalar == ShaderScalarKind.Bool)
            throw Error(name.Line, $"fragment output '{name.Text}' must be a float, int or uint scalar or vector");
        if (!q.Layout.ContainsKey("location")) throw Error(name.Line, $"fragment output '{name.Text}' needs layout(location = N)");
        int location = LayoutInt(q, "location");
        if (_outputs.FirstOrDefault(o => o.Location == location) is { } taken)
            throw Error(name.Line, $"location {location} is used by both '{taken.Name}' and '{name.Text}'");
        _outputs.Add(new ShaderColorOutputLayout(location, name.Text, type.Scalar, type.Rows));
    }

    private void DeclareConstant(Qualifiers q, GlslType type, Token name, int[] dims, List<Token>? initializer)
    {
        if (initializer is null) throw Error(name.Line, $"constant '{name.Text}' needs a value");
        bool scalar = type.Class == TypeClass.Numeric && type.Columns == 1 && type.Rows == 1 && dims.Length == 0;
        bool integer = type.Scalar is ShaderScalarKind.SignedInt or ShaderScalarKind.UnsignedInt;
        if (!q.Layout.ContainsKey("constant_id"))
        {
            // Plain integer constants are remembered so array sizes can name them.
            if (scalar && integer && TryParseLiteral(initializer, out _, out long plain, out bool isFloat) && !isFloat)
                _constants[name.Text] = plain;
            return;
        }

        if (!scalar || type.Bits is not (32 or 64))
            throw Error(name.Line, $"specialization constant '{name.Text}' must be a bool, int, uint, float, double or 64-bit integer scalar");
        uint id = (uint)LayoutInt(q, "constant_id");
        if (_specializations.FirstOrDefault(s => s.ConstantId == id) is { } taken)
            throw Error(name.Line, $"constant_id {id} is used by both '{taken.Name}' and '{name.Text}'");
        ulong bits = LiteralBits(initializer, type, name);
        _specializations.Add(new ShaderSpecializationLayout(id, name.Text, type.Scalar, type.Bits, bits));
        ulong value = Given(id, name.Text, type.Scalar, type.Bits) ?? bits;
        if (integer)
            _constants[name.Text] = type.Bits == 64 ? (long)value : type.Scalar == ShaderScalarKind.SignedInt ? (int)(uint)value : (uint)value;
    }

    // The value a given specialization constant sets for this stage, checked against the declaration.
    private ulong? Given(uint id, string name, ShaderScalarKind kind, int bits)
    {
        foreach (var constant in _given)
        {
            if (constant.ConstantId != id || (constant.Stages != ShaderStage.None && (constant.Stages & _stage) == 0))
                continue;
            if (constant.ScalarKind != kind || (constant.BitWidth != bits && kind != ShaderScalarKind.Bool))
                throw new InvalidOperationException(
                    $"Specialization constant {id} ('{name}') is {kind} {bits}-bit but was given {constant.ScalarKind} {constant.BitWidth}-bit.");
            return constant.Bits;
        }

        return null;
    }

    private ulong LiteralBits(List<Token> initializer, GlslType type, Token name)
    {
        if (!TryParseLiteral(initializer, out double real, out long whole, out bool isFloat))
            throw Error(name.Line, $"specialization constant '{name.Text}' needs a literal value");
        if (isFloat && type.Scalar is not (ShaderScalarKind.Float or ShaderScalarKind.Bool))
            throw Error(name.Line, $"specialization constant '{name.Text}' needs an integer value");
        return (type.Scalar, type.Bits) switch
        {
            (ShaderScalarKind.Bool, _) => real != 0 ? 1UL : 0UL,
            (ShaderScalarKind.Float, 32) => BitConverter.SingleToUInt32Bits((float)real),
            (ShaderScalarKind.Float, _) => BitConverter.DoubleToUInt64Bits(real),
            (_, 32) => (uint)whole,
            _ => (ulong)whole,
        };
    }

    // Reads an optionally negated number, or true/false, that makes up the whole initializer.
    private static bool TryParseLiteral(List<Token> tokens, out double real, out long whole, out bool isFloat)
    {
        (real, whole, isFloat) = (0, 0, false);
        bool negative = tokens is [{ Text: "-" }, _];
        if (tokens.Count != (negative ? 2 : 1)) return false;
        string text = tokens[^1].Text;
        if (text is "true" or "false")
        {
            (real, whole) = text == "true" ? (1, 1) : (0, 0);
            return !negative;
        }

        if (tokens[^1].Kind != TokenKind.Number) return false;
        bool hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        string digits = hex ? text[2..].TrimEnd('u', 'U') : text.TrimEnd('u', 'U', 'l', 'L', 'f', 'F');
        isFloat = !hex && (text.IndexOfAny(['.', 'e', 'E']) >= 0 || text.EndsWith('f') || text.EndsWith('F'));
        if (isFloat)
        {
            if (!double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out real)) return false;
            whole = (long)real;
        }
        else
        {
            bool octal = !hex && digits.Length > 1 && digits[0] == '0';
            try
            {
                whole = (long)(hex ? Convert.ToUInt64(digits, 16) : octal ? Convert.ToUInt64(digits, 8) : ulong.Parse(digits, CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
                return false;
            }

            real = whole;
        }

        if (negative) (real, whole) = (-real, -whole);
        return true;
    }

    // ---- Memory layout (std140 / std430) ----

    private static int RoundUp(int value, int alignment) => (value + alignment - 1) / alignment * alignment;

    private (ImmutableArray<ShaderValueLayout> Members, int Size, int Align) LayOut(
        ImmutableArray<Field> fields, bool std140, bool rowMajor)
    {
        var members = ImmutableArray.CreateBuilder<ShaderValueLayout>(fields.Length);
        int offset = 0, maxAlign = 1;
        foreach (var field in fields)
        {
            var (layout, align) = Measure(field, std140, field.RowMajor ?? rowMajor);
            if (field.Offset is int explicitOffset)
            {
                if (explicitOffset < offset || explicitOffset % align != 0)
                    throw Error(field.Line, $"offset {explicitOffset} of '{field.Name}' overlaps the member before it or is not a multiple of {align}");
                offset = explicitOffset;
            }
            else
            {
                offset = RoundUp(offset, align);
            }

            members.Add(layout with { Offset = offset });
            offset += layout.Size;
            maxAlign = Math.Max(maxAlign, align);
        }

        // std140 rounds a structure's alignment up to that of a vec4.
        int structAlign = std140 ? RoundUp(maxAlign, 16) : maxAlign;
        return (members.MoveToImmutable(), RoundUp(offset, structAlign), structAlign);
    }

    private (ShaderValueLayout Layout, int Align) Measure(Field field, bool std140, bool rowMajor)
    {
        var type = field.Type;
        ShaderValueLayout element;
        int align;
        if (type.Class == TypeClass.Struct)
        {
            var (members, size, structAlign) = LayOut(type.Fields, std140, rowMajor);
            element = new ShaderValueLayout(field.Name, 0, size, ShaderScalarKind.Float, 0, 0, 0) { Members = members };
            align = structAlign;
        }
        else if (type.Columns == 1)
        {
            int scalar = type.Bits / 8;
            align = type.Rows == 1 ? scalar : type.Rows == 2 ? 2 * scalar : 4 * scalar;
            element = new ShaderValueLayout(field.Name, 0, type.Rows * scalar, type.Scalar, type.Bits, 1, type.Rows);
        }
        else
        {
            // A matrix is an array of column vectors (row vectors when row-major).
            int scalar = type.Bits / 8;
            int length = rowMajor ? type.Columns : type.Rows, count = rowMajor ? type.Rows : type.Columns;
            align = length == 2 ? 2 * scalar : 4 * scalar;
            if (std140) align = RoundUp(align, 16);
            element = new ShaderValueLayout(field.Name, 0, count * align, type.Scalar, type.Bits, type.Columns, type.Rows)
            {
                RowMajor = rowMajor,
                MatrixStride = align,
            };
        }

        if (field.Dims.Length == 0) return (element, align);

        // Arrays of arrays are flattened: the outer strides are whole multiples of the inner one.
        if (std140) align = RoundUp(align, 16);
        int stride = RoundUp(element.Size, align);
        int elements = field.Dims is [-1] ? 0 : field.Dims.Aggregate(1, (total, d) => checked(total * d));
        return (element with { Size = stride * elements, ArrayLength = elements, ArrayStride = stride }, align);
    }

    // ---- Built-in types ----

    private static Dictionary<string, GlslType> CreateTypes()
    {
        var types = new Dictionary<string, GlslType>(StringComparer.Ordinal) { ["void"] = new("void", TypeClass.Void) };
        (string Prefix, string Scalar, ShaderScalarKind Kind, int Bits)[] families =
        [
            ("", "float", ShaderScalarKind.Float, 32), ("d", "double", ShaderScalarKind.Float, 64),
            ("i", "int", ShaderScalarKind.SignedInt, 32), ("u", "uint", ShaderScalarKind.UnsignedInt, 32),
            ("b", "bool", ShaderScalarKind.Bool, 32), ("i64", "int64_t", ShaderScalarKind.SignedInt, 64),
            ("u64", "uint64_t", ShaderScalarKind.UnsignedInt, 64), ("f16", "float16_t", ShaderScalarKind.Float, 16),
            ("i16", "int16_t", ShaderScalarKind.SignedInt, 16), ("u16", "uint16_t", ShaderScalarKind.UnsignedInt, 16),
        ];
        foreach (var (prefix, scalar, kind, bits) in families)
        {
            types[scalar] = new(scalar, TypeClass.Numeric, kind, bits);
            for (int n = 2; n <= 4; n++)
                types[$"{prefix}vec{n}"] = new($"{prefix}vec{n}", TypeClass.Numeric, kind, bits, 1, n);
        }

        foreach (var (prefix, bits) in new[] { ("", 32), ("d", 64) })
        {
            for (int c = 2; c <= 4; c++)
            {
                types[$"{prefix}mat{c}"] = new($"{prefix}mat{c}", TypeClass.Numeric, ShaderScalarKind.Float, bits, c, c);
                for (int r = 2; r <= 4; r++)
                    types[$"{prefix}mat{c}x{r}"] = new($"{prefix}mat{c}x{r}", TypeClass.Numeric, ShaderScalarKind.Float, bits, c, r);
            }
        }

        (string Suffix, ImageKind Kind)[] shapes =
        [
            ("1D", ImageKind.Texture1D), ("2D", ImageKind.Texture2D), ("3D", ImageKind.Texture3D), ("Cube", ImageKind.TextureCube),
            ("1DArray", ImageKind.Texture1DArray), ("2DArray", ImageKind.Texture2DArray), ("CubeArray", ImageKind.TextureCubeArray),
        ];
        // GLSL also has multisample, buffer and rectangle samplers and images (sampler2DMS,
        // samplerBuffer, sampler2DRect), and Vulkan GLSL has separate texture and sampler types.
        // None are made here, so they read as unknown types.
        foreach (var (prefix, kind) in new[] { ("", ShaderScalarKind.Float), ("i", ShaderScalarKind.SignedInt), ("u", ShaderScalarKind.UnsignedInt) })
        {
            foreach (var (suffix, shape) in shapes)
            {
                types[$"{prefix}sampler{suffix}"] = new($"{prefix}sampler{suffix}", TypeClass.Sampler, kind, ImageKind: shape);
                types[$"{prefix}image{suffix}"] = new($"{prefix}image{suffix}", TypeClass.Image, kind, ImageKind: shape);
            }
        }

        // This also makes sampler3DShadow, which GLSL does not define and a compiler rejects.
        foreach (var (suffix, shape) in shapes)
            types[$"sampler{suffix}Shadow"] = new($"sampler{suffix}Shadow", TypeClass.Sampler, ImageKind: shape);
        return types;
    }
}

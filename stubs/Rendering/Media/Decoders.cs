// Stand-in for the renderer: turns image files into bitmaps. No codec libraries: the one built-in
// decoder reads binary PPM (P6), which needs nothing but plain loops. No GPU.
using System.Diagnostics.CodeAnalysis;
using Galvolia.Media.Source;

namespace Galvolia.Media.Decoding;

public interface IImageDecoder
{
    bool TryDecode(Stream stream, [NotNullWhen(true)] out Bitmap? bitmap);
}

public sealed class DecoderRegistry
{
    private readonly Lock _gate = new();
    private readonly List<IImageDecoder> _decoders;

    public DecoderRegistry(params IEnumerable<IImageDecoder> decoders) => _decoders = [.. decoders];

    public static DecoderRegistry Default { get; } = new(new PpmDecoder());

    public IReadOnlyList<IImageDecoder> Decoders
    {
        get
        {
            lock (_gate)
                return _decoders.ToArray();
        }
    }

    public void Register(IImageDecoder decoder)
    {
        lock (_gate)
            _decoders.Add(decoder);
    }

    // Tries each decoder in turn from the start of a seekable stream; null when none can read it.
    public ImageSource? TryDecodeImage(string name, Stream stream)
    {
        long start = stream.Position;
        foreach (IImageDecoder decoder in Decoders)
        {
            stream.Position = start;
            if (decoder.TryDecode(stream, out Bitmap? bitmap))
                return new ImageSource(name, bitmap);
        }

        return null;
    }
}

// Binary PPM with 8-bit channels: "P6 width height 255" then RGB triples.
public sealed class PpmDecoder : IImageDecoder
{
    public bool TryDecode(Stream stream, [NotNullWhen(true)] out Bitmap? bitmap)
    {
        bitmap = null;
        if (ReadToken(stream) != "P6" || !int.TryParse(ReadToken(stream), out int width) || !int.TryParse(ReadToken(stream), out int height)
            || ReadToken(stream) != "255" || width <= 0 || height <= 0 || (long)width * height > 1 << 26)
            return false;

        byte[] rgb = new byte[width * height * 3];
        if (stream.ReadAtLeast(rgb, rgb.Length, throwOnEndOfStream: false) < rgb.Length)
            return false;

        byte[] rgba = new byte[width * height * 4];
        for (int i = 0, j = 0; i < rgb.Length; i += 3, j += 4)
            (rgba[j], rgba[j + 1], rgba[j + 2], rgba[j + 3]) = (rgb[i], rgb[i + 1], rgb[i + 2], 255);
        bitmap = new Bitmap(width, height, rgba);
        return true;
    }

    // A whitespace-separated header token; '#' starts a comment to the end of the line. The single
    // whitespace after the last token is consumed, as the format requires.
    private static string ReadToken(Stream stream)
    {
        var token = new System.Text.StringBuilder();
        for (int b = stream.ReadByte(); b >= 0; b = stream.ReadByte())
        {
            if (b == '#')
            {
                while (b >= 0 && b != '\n')
                    b = stream.ReadByte();
            }
            else if (!char.IsWhiteSpace((char)b))
            {
                token.Append((char)b);
                if (token.Length > 16)
                    break;
            }
            else if (token.Length > 0)
            {
                break;
            }
        }

        return token.ToString();
    }
}

// Stand-in for the file format of the AI generation service's answers (PNG and MP4 files in the
// real service): RGBA PAM images, a plain-text header and the raw pixels, which need no codec
// library. The generation stand-in writes them; a host reads them by registering this decoder in
// its DecoderRegistry.
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Galvolia.Media.Decoding;

public sealed class PamDecoder : IImageDecoder
{
    public static byte[] Encode(Bitmap bitmap)
    {
        byte[] header = Encoding.ASCII.GetBytes(
            $"P7\nWIDTH {bitmap.Width}\nHEIGHT {bitmap.Height}\nDEPTH 4\nMAXVAL 255\nTUPLTYPE RGB_ALPHA\nENDHDR\n");
        return [.. header, .. bitmap.Pixels];
    }

    // Reads the RGB_ALPHA tuple type with 8-bit channels only, which is all the stand-in writes.
    public bool TryDecode(Stream stream, [NotNullWhen(true)] out Bitmap? bitmap)
    {
        bitmap = null;
        if (ReadLine(stream) != "P7")
            return false;

        var fields = new Dictionary<string, string>();
        for (string? line = ReadLine(stream); line != "ENDHDR"; line = ReadLine(stream))
        {
            if (line is null)
                return false;
            if (line.Split(' ', 2) is [{ } key, { } value])
                fields[key] = value;
        }

        if (!int.TryParse(fields.GetValueOrDefault("WIDTH"), out int width) || !int.TryParse(fields.GetValueOrDefault("HEIGHT"), out int height)
            || fields.GetValueOrDefault("DEPTH") != "4" || fields.GetValueOrDefault("MAXVAL") != "255"
            || width <= 0 || height <= 0 || (long)width * height > 1 << 26)
            return false;

        byte[] pixels = new byte[width * height * 4];
        if (stream.ReadAtLeast(pixels, pixels.Length, throwOnEndOfStream: false) < pixels.Length)
            return false;

        bitmap = new Bitmap(width, height, pixels);
        return true;
    }

    // A header line without its '\n'; null at the end of the stream or past any sensible length.
    private static string? ReadLine(Stream stream)
    {
        var line = new StringBuilder();
        for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
        {
            if (b < 0 || line.Length > 64)
                return null;
            line.Append((char)b);
        }

        return line.ToString();
    }
}

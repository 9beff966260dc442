using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Galvolia.Media;
using Galvolia.Media.Source;

namespace Galvolia.NodeGraph.Generative;

/// <summary>
/// One request to the generation service, built by a node from its evaluated inputs. A setting
/// left null or empty is left to the model.
/// </summary>
public sealed record GenerativeRequest : ISeededGenerativeRequest
{
    public required GenerativeOperation Operation { get; init; }

    public string OperationId => GenerativeModelInfo.GetOperationId(Operation);

    /// <summary>Empty asks for the service's default model of the operation.</summary>
    public string ModelId { get; init; } = string.Empty;

    public string Prompt { get; init; } = string.Empty;

    /// <summary>Null lets the model pick the seed (<c>GenerativeSeedControl.ModelDefault</c>).</summary>
    public int? Seed { get; init; }

    /// <summary>Hash of the model id and the settings, the seed among them, made by the node.</summary>
    public string ParameterFingerprint { get; init; } = string.Empty;

    public string? AspectRatio { get; init; }

    public string? Background { get; init; }

    public string? Resolution { get; init; }

    public string? Duration { get; init; }

    public AiImageEditTask? EditTask { get; init; }

    public AiOutpaintExpansion? OutpaintExpansion { get; init; }

    public AiVideoEditMode? VideoEditMode { get; init; }

    public AiMotionOrientation? MotionOrientation { get; init; }

    public AiMotionQuality? MotionQuality { get; init; }

    /// <summary>The input picture, rasterized (the picture to edit, a start frame or a character).</summary>
    public Bitmap? Image { get; init; }

    /// <summary>The input video of a video edit.</summary>
    public VideoSource? Video { get; init; }

    /// <summary>
    /// Hash of everything the request sends: the parameters, the prompt and the input media. Equal
    /// fingerprints ask for the same result (the record's cache key).
    /// </summary>
    public string Fingerprint => ComputeFingerprint(ParameterFingerprint, Prompt, Image, Video);

    /// <summary>The settings in short, e.g. "standin-image · 16:9 · seed 7".</summary>
    public string Summary
    {
        get
        {
            object?[] parts = [ModelId, EditTask, OutpaintExpansion, VideoEditMode, MotionOrientation, MotionQuality, AspectRatio, Background, Resolution, Duration];
            IEnumerable<string> shown = parts.Select(p => p?.ToString()).OfType<string>().Where(p => p.Length > 0);
            return string.Join(" · ", Seed is { } seed ? shown.Append($"seed {seed}") : shown);
        }
    }

    GenerativeRequest ISeededGenerativeRequest.WithSeed(int seed, string parameterFingerprint)
        => this with { Seed = seed, ParameterFingerprint = parameterFingerprint };

    /// <summary>
    /// SHA-256 of the parts in order, as lower-case hex; bitmaps and videos count by their pixels.
    /// </summary>
    internal static string ComputeFingerprint(params ReadOnlySpan<object?> parts)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (object? part in parts)
        {
            switch (part)
            {
                case Bitmap bitmap:
                    Append(hash, bitmap);
                    break;
                case VideoSource video:
                    hash.AppendData(BitConverter.GetBytes(video.FrameRate));
                    foreach (Bitmap frame in video.Frames)
                        Append(hash, frame);
                    break;
                default:
                    // The type name keeps a null, an empty string and an enum apart.
                    hash.AppendData(Encoding.UTF8.GetBytes($"{part?.GetType().Name}:{Convert.ToString(part, CultureInfo.InvariantCulture)}"));
                    break;
            }

            hash.AppendData([0x1F]);
        }

        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    private static void Append(IncrementalHash hash, Bitmap bitmap)
    {
        hash.AppendData(BitConverter.GetBytes(bitmap.Width));
        hash.AppendData(BitConverter.GetBytes(bitmap.Height));
        hash.AppendData(bitmap.Pixels);
    }
}

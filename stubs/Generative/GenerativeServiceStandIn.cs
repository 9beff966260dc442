// Stand-in for the AI generation service, a remote server that cannot be had here. It answers in
// process, at once and with no network, with media made from each request: small RGBA pictures
// whose pixels are a deterministic function of a hash of the model, prompt, seed and settings, with
// the input picture's or video's pixels mixed in for edits; a video is a few such frames. Never a
// fixed file. Sizes are tiny (16 to 64 pixels on the longer side) in place of the real resolutions.
// It answers RGBA PAM files, which PamDecoder reads, and lists a few made-up models per operation.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Galvolia.Media;
using Galvolia.Media.Decoding;
using Galvolia.Media.Pixel;
using Galvolia.Media.Source;

namespace Galvolia.NodeGraph.Generative;

public sealed class GenerativeServiceStandIn : IGenerativeService
{
    /// <summary>Frames per second of the videos it makes.</summary>
    public const double FrameRate = 4;

    // Resolution names, in order of the longer side they give: 16, 32, 64 pixels.
    private static readonly string[] s_resolutions = ["Low", "Medium", "High"];

    private static readonly Dictionary<string, GenerativeModelInfo[]> s_models = new()
    {
        ["image-generation"] =
        [
            new("standin-image", "Stand-in image") { AspectRatios = ["1:1", "16:9", "9:16", "4:3"], Backgrounds = ["Opaque", "Transparent"], Resolutions = s_resolutions },
            new("standin-image-mini", "Stand-in image mini") { AspectRatios = ["1:1"], Backgrounds = ["Opaque"], Resolutions = ["Low"] },
        ],
        // An edit's resolution is the upscale factor.
        ["image-edit"] = [new("standin-edit", "Stand-in edit") { Resolutions = ["2x", "4x"] }],
        ["video-generation"] = [new("standin-video", "Stand-in video") { AspectRatios = ["16:9", "9:16", "1:1"], Resolutions = ["Low", "Medium"], Durations = ["2s", "4s"] }],
        ["video-edit"] = [new("standin-video-edit", "Stand-in video edit") { Resolutions = ["Low", "Medium"], Durations = ["2s", "4s"] }],
    };

    public Task<IReadOnlyList<GenerativeModelInfo>> GetModelsAsync(string operationId, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<GenerativeModelInfo>>(s_models.GetValueOrDefault(operationId) ?? []);

    /// <summary>
    /// Throws ArgumentException, as the service refuses a request, for an unknown model, a choice the
    /// model does not offer or a missing input.
    /// </summary>
    public Task<GenerativeResult> GenerateAsync(GenerativeRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        GenerativeModelInfo[] models = s_models.GetValueOrDefault(request.OperationId) ?? [];
        GenerativeModelInfo model = (request.ModelId.Length == 0 ? models.FirstOrDefault() : models.FirstOrDefault(m => m.Id == request.ModelId))
            ?? throw new ArgumentException($"No model '{request.ModelId}' for {request.OperationId}.", nameof(request));
        string? aspectRatio = Pick(model, GenerativeChoiceKind.AspectRatio, request.AspectRatio);
        string? background = Pick(model, GenerativeChoiceKind.Background, request.Background);
        string? resolution = Pick(model, GenerativeChoiceKind.Resolution, request.Resolution);
        string? duration = Pick(model, GenerativeChoiceKind.Duration, request.Duration);

        // With no seed the model picks its own, as the real one does: at random.
        int seed = request.Seed ?? Random.Shared.Next();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\u001f',
            request.OperationId, model.Id, request.Prompt, seed, aspectRatio, background, resolution, duration,
            request.EditTask, request.OutpaintExpansion, request.VideoEditMode, request.MotionOrientation, request.MotionQuality)));
        var pattern = new Pattern(hash);

        (IReadOnlyList<Bitmap> frames, double frameRate) = request.Operation switch
        {
            GenerativeOperation.ImageGeneration => ([Generate(pattern, SizeOf(aspectRatio, resolution), background == "Transparent")], 0),
            GenerativeOperation.ImageEdit => ([EditImage(request, pattern, resolution)], 0),
            GenerativeOperation.VideoGeneration => GenerateVideo(request, pattern, SizeOf(aspectRatio, resolution), Seconds(duration)),
            GenerativeOperation.VideoEdit => EditVideo(request, pattern, resolution, Seconds(duration)),
            _ => throw new ArgumentException($"Unknown operation {request.Operation}.", nameof(request)),
        };
        return Task.FromResult(new GenerativeResult(model.Id, frames.Select(PamDecoder.Encode).ToArray(), frameRate));
    }

    // The value asked for, the model's first when none is; a value the model does not offer is refused.
    private static string? Pick(GenerativeModelInfo model, GenerativeChoiceKind kind, string? value)
    {
        IReadOnlyList<string> offered = model.GetChoices(kind);
        if (string.IsNullOrEmpty(value))
            return offered.FirstOrDefault();
        if (!offered.Contains(value))
            throw new ArgumentException($"{model.Id} offers no {kind} '{value}'.", nameof(value));
        return value;
    }

    private static double Seconds(string? duration)
        => duration is null ? 0 : double.Parse(duration.TrimEnd('s'), CultureInfo.InvariantCulture);

    private static int LongSide(string? resolution) => 16 << Math.Max(0, Array.IndexOf(s_resolutions, resolution));

    private static (int Width, int Height) SizeOf(string? aspectRatio, string? resolution)
    {
        string[] parts = (aspectRatio ?? "1:1").Split(':');
        return Fit(int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture), LongSide(resolution));
    }

    // The size of the given shape whose longer side is longSide.
    private static (int Width, int Height) Fit(int width, int height, int longSide)
        => width >= height
            ? (longSide, Math.Max(1, (int)Math.Round((double)longSide * height / width)))
            : (Math.Max(1, (int)Math.Round((double)longSide * width / height)), longSide);

    private static Bitmap Generate(Pattern pattern, (int Width, int Height) size, bool transparent, int frame = 0)
        => Draw(size, (x, y) =>
        {
            Rgba8888 color = pattern[x, y, frame];
            return transparent && !InSubject(x, y, size) ? color with { A = 0 } : color;
        });

    private static (IReadOnlyList<Bitmap>, double) GenerateVideo(GenerativeRequest request, Pattern pattern, (int Width, int Height) size, double seconds)
    {
        int count = Math.Max(1, (int)(seconds * FrameRate));
        var frames = new Bitmap[count];
        for (int k = 0; k < count; k++)
        {
            // A start frame shows through at first and fades out.
            float weight = (float)k / count;
            frames[k] = request.Image is { } start
                ? Draw(size, (x, y) => Mix(Sample(start, x, y, size), pattern[x, y, k], weight))
                : Generate(pattern, size, transparent: false, k);
        }

        return (frames, FrameRate);
    }

    private static Bitmap EditImage(GenerativeRequest request, Pattern pattern, string? resolution)
    {
        Bitmap source = request.Image ?? throw new ArgumentException("An image edit needs an image.", nameof(request));
        (int Width, int Height) size = (source.Width, source.Height);
        switch (request.EditTask)
        {
            case AiImageEditTask.RemoveBackground:
                return Draw(size, (x, y) => InSubject(x, y, size) ? source[x, y] : source[x, y] with { A = 0 });
            case AiImageEditTask.Upscale:
                int factor = resolution == "4x" ? 4 : 2;
                size = (source.Width * factor, source.Height * factor);
                return Draw(size, (x, y) => Sample(source, x, y, size));
            case AiImageEditTask.Restyle:
                return Draw(size, (x, y) => Mix(source[x, y], pattern[x, y, 0], 0.5f));
            case AiImageEditTask.RemoveObject:
                // The object is taken to be in the middle; what replaces it follows the prompt.
                return Draw(size, (x, y) => InSubject(x, y, size) ? Mix(source[x, y], pattern[x, y, 0], 0.75f) : source[x, y]);
            case AiImageEditTask.Outpaint:
                float share = request.OutpaintExpansion switch
                {
                    AiOutpaintExpansion.Percent10 => 0.1f,
                    AiOutpaintExpansion.Percent50 => 0.5f,
                    _ => 0.25f,
                };
                int padX = Math.Max(1, (int)(source.Width * share)), padY = Math.Max(1, (int)(source.Height * share));
                size = (source.Width + (2 * padX), source.Height + (2 * padY));
                return Draw(size, (x, y) =>
                    x >= padX && y >= padY && x < padX + source.Width && y < padY + source.Height ? source[x - padX, y - padY] : pattern[x, y, 0]);
            default:
                throw new ArgumentException($"Unknown edit task {request.EditTask}.", nameof(request));
        }
    }

    private static (IReadOnlyList<Bitmap>, double) EditVideo(GenerativeRequest request, Pattern pattern, string? resolution, double seconds)
    {
        VideoSource source = request.Video ?? throw new ArgumentException("A video edit needs a video.", nameof(request));
        (int Width, int Height) size = Fit(source.Width, source.Height, LongSide(resolution));
        IEnumerable<Bitmap> frames;
        switch (request.VideoEditMode)
        {
            case AiVideoEditMode.Edit:
                frames = source.Frames.Select((frame, k) => Draw(size, (x, y) => Mix(Sample(frame, x, y, size), pattern[x, y, k], 0.5f)));
                break;
            case AiVideoEditMode.Extend:
                // The source, then new frames that drift from its last one.
                Bitmap last = source.Frames[^1];
                int added = Math.Max(1, (int)(seconds * source.FrameRate));
                frames = source.Frames.Select(frame => Draw(size, (x, y) => Sample(frame, x, y, size)))
                    .Concat(Enumerable.Range(1, added).Select(k => Draw(size, (x, y) => Mix(Sample(last, x, y, size), pattern[x, y, k], (float)k / added))));
                break;
            case AiVideoEditMode.Motion:
                Bitmap character = request.Image ?? throw new ArgumentException("Motion transfer needs a character image.", nameof(request));
                int longSide = LongSide(resolution) * (request.MotionQuality == AiMotionQuality.Pro ? 2 : 1);
                size = request.MotionOrientation == AiMotionOrientation.Image
                    ? Fit(character.Width, character.Height, longSide)
                    : Fit(source.Width, source.Height, longSide);
                frames = source.Frames.Select(frame => Draw(size, (x, y) => Mix(Sample(character, x, y, size), Sample(frame, x, y, size), 0.5f)));
                break;
            default:
                throw new ArgumentException($"Unknown video edit mode {request.VideoEditMode}.", nameof(request));
        }

        return (frames.ToArray(), source.FrameRate);
    }

    private static Bitmap Draw((int Width, int Height) size, Func<int, int, Rgba8888> pixel)
    {
        var bitmap = new Bitmap(size.Width, size.Height);
        for (int y = 0; y < size.Height; y++)
        {
            for (int x = 0; x < size.Width; x++)
                bitmap[x, y] = pixel(x, y);
        }

        return bitmap;
    }

    // The pixel of source under (x, y) of a picture of the given size covering the same area.
    private static Rgba8888 Sample(Bitmap source, int x, int y, (int Width, int Height) size)
        => source[x * source.Width / size.Width, y * source.Height / size.Height];

    private static Rgba8888 Mix(Rgba8888 a, Rgba8888 b, float weightOfB)
    {
        byte Lerp(byte p, byte q) => (byte)MathF.Round(p + ((q - p) * weightOfB));
        return new Rgba8888(Lerp(a.R, b.R), Lerp(a.G, b.G), Lerp(a.B, b.B), Lerp(a.A, b.A));
    }

    // Whether a pixel lies in the ellipse that fills the middle of the picture, where the stand-in
    // takes the subject to be.
    private static bool InSubject(int x, int y, (int Width, int Height) size)
    {
        double dx = ((x + 0.5) / size.Width) - 0.5, dy = ((y + 0.5) / size.Height) - 0.5;
        return (dx * dx) + (dy * dy) <= 0.16;
    }

    // Stripes between two colours, their slant, phase and motion per frame all read off the hash.
    private readonly struct Pattern(byte[] hash)
    {
        public Rgba8888 this[int x, int y, int frame]
        {
            get
            {
                int t = ((x * (1 + (hash[6] % 4))) + (y * (1 + (hash[7] % 4))) + (frame * (1 + (hash[8] % 3))) + hash[9]) % 32;
                float weight = (t < 16 ? t : 31 - t) / 15f;
                return Mix(new Rgba8888(hash[0], hash[1], hash[2], 255), new Rgba8888(hash[3], hash[4], hash[5], 255), weight);
            }
        }
    }
}

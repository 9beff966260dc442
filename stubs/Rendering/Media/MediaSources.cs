// Stand-in for the renderer: image and video sources held as in-memory bitmaps (no decoding
// pipeline, no GPU upload).
namespace Galvolia.Media.Source;

public sealed class ImageSource(string name, Bitmap bitmap) : IDisposable
{
    public string Name { get; } = name;

    public Bitmap Bitmap { get; } = bitmap;

    public int Width => Bitmap.Width;

    public int Height => Bitmap.Height;

    // Nothing unmanaged to free; the flag lets holders see a source they no longer own.
    public bool IsDisposed { get; private set; }

    public void Dispose() => IsDisposed = true;
}

/// <summary>
/// Frames of equal size shown at a fixed rate from time zero.
/// </summary>
public sealed class VideoSource : IDisposable
{
    public VideoSource(string name, IReadOnlyList<Bitmap> frames, double frameRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameRate);
        if (frames.Count == 0)
            throw new ArgumentException("A video needs at least one frame.", nameof(frames));

        Name = name;
        Frames = frames;
        FrameRate = frameRate;
    }

    public string Name { get; }

    public IReadOnlyList<Bitmap> Frames { get; }

    public double FrameRate { get; }

    public int Width => Frames[0].Width;

    public int Height => Frames[0].Height;

    public TimeSpan Duration => TimeSpan.FromSeconds(Frames.Count / FrameRate);

    public bool IsDisposed { get; private set; }

    // Before the start it shows the first frame, after the end the last.
    public Bitmap GetFrame(MediaTime time)
        => Frames[Math.Clamp((int)Math.Floor(time.ToSeconds() * FrameRate), 0, Frames.Count - 1)];

    public void Dispose() => IsDisposed = true;
}

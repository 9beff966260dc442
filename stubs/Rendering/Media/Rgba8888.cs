// Stand-in for the renderer: the pixel format of Bitmap. No GPU formats.
namespace Galvolia.Media.Pixel;

public readonly record struct Rgba8888(byte R, byte G, byte B, byte A);

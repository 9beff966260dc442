namespace Galvolia.Media;

/// <summary>
/// A size on a pixel grid, in whole pixels.
/// </summary>
public readonly record struct PixelSize(int Width, int Height);

namespace Galvolia.Media;

/// <summary>
/// A point on a pixel grid, in whole pixels.
/// </summary>
public readonly record struct PixelPoint(int X, int Y);

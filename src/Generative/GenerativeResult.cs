namespace Galvolia.NodeGraph.Generative;

/// <summary>
/// The service's answer to one request: the model it used (the request may have left it to the
/// service) and encoded image files, one for a picture or one per frame for a video, which the
/// host's decoders read.
/// </summary>
/// <param name="FrameRate">Frames per second of a video; unused for a picture.</param>
public sealed record GenerativeResult(string ModelId, IReadOnlyList<byte[]> Files, double FrameRate = 0);

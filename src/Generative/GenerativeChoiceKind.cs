/*
 * Categories of generative choices: model, aspect ratio, background, resolution and duration.
 */
namespace Galvolia.NodeGraph.Generative;

public enum GenerativeChoiceKind
{
    Model,
    AspectRatio,
    Background,
    Resolution,
    Duration
}

/*
 * The four generative operation kinds: image or video generation and editing.
 */
namespace Galvolia.NodeGraph.Generative;

public enum GenerativeOperation
{
    ImageGeneration,
    ImageEdit,
    VideoGeneration,
    VideoEdit
}

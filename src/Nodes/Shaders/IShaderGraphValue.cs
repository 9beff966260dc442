/*
 * Shader graph value that records into a context and can be ordered after a list of prerequisites.
 */
namespace Galvolia.NodeGraph.Nodes.Shaders;

internal interface IShaderGraphValue
{
    void Record(ShaderGraphRecordingContext context);

    IShaderGraphValue After(IReadOnlyList<IShaderGraphValue> prerequisites);
}

/*
 * Bundles a shader pass's label, program, reflection, named inputs, targets and output format into
 * one immutable record.
 */
using Galvolia.Graphics.Shaders;
using Galvolia.Graphics.Backend;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Program, Reflection, Settings and Targets are declared nullable.
/// </summary>
internal sealed record ShaderPassCapture(
    string Label,
    ShaderProgram? Program,
    ShaderPassReflection? Reflection,
    IReadOnlyDictionary<string, object> Inputs,
    IReadOnlyList<ShaderPassConfiguration>? Settings,
    IReadOnlyList<ShaderGraphValue<ShaderImage>>? Targets,
    TextureFormat Format,
    float Padding,
    float ResolutionScale);

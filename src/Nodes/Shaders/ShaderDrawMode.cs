/*
 * Shader draw modes Vertices, Indexed, Indirect and IndexedIndirect, each labelled through a
 * NodeGraphStrings key that matches its name.
 */
using System.ComponentModel.DataAnnotations;

using Galvolia.Language;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Vertices is the zero value and so the default for an unset field of this type.
/// </summary>
public enum ShaderDrawMode
{
    [Display(Name = nameof(NodeGraphStrings.ShaderDrawMode_Vertices), ResourceType = typeof(NodeGraphStrings))]
    Vertices,
    [Display(Name = nameof(NodeGraphStrings.ShaderDrawMode_Indexed), ResourceType = typeof(NodeGraphStrings))]
    Indexed,
    [Display(Name = nameof(NodeGraphStrings.ShaderDrawMode_Indirect), ResourceType = typeof(NodeGraphStrings))]
    Indirect,
    [Display(Name = nameof(NodeGraphStrings.ShaderDrawMode_IndexedIndirect), ResourceType = typeof(NodeGraphStrings))]
    IndexedIndirect
}

/*
 * Shader dispatch modes Image, Workgroups, Invocations and Indirect, each labelled through a
 * NodeGraphStrings key named after the member.
 */
using System.ComponentModel.DataAnnotations;

using Galvolia.Language;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Image is the zero value and so the default for an unset field of this type.
/// </summary>
public enum ShaderDispatchMode
{
    [Display(Name = nameof(NodeGraphStrings.ShaderDispatchMode_Image), ResourceType = typeof(NodeGraphStrings))]
    Image,
    [Display(Name = nameof(NodeGraphStrings.ShaderDispatchMode_Workgroups), ResourceType = typeof(NodeGraphStrings))]
    Workgroups,
    [Display(Name = nameof(NodeGraphStrings.ShaderDispatchMode_Invocations), ResourceType = typeof(NodeGraphStrings))]
    Invocations,
    [Display(Name = nameof(NodeGraphStrings.ShaderDispatchMode_Indirect), ResourceType = typeof(NodeGraphStrings))]
    Indirect
}

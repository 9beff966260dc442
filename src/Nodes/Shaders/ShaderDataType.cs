/*
 * Shader value types of 32 and 64 bits plus HexBytes, which is the only member with a localized
 * Display name.
 */
using System.ComponentModel.DataAnnotations;

using Galvolia.Language;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public enum ShaderDataType
{
    Float32,
    Int32,
    UInt32,
    Float64,
    Int64,
    UInt64,
    [Display(Name = nameof(NodeGraphStrings.ShaderDataType_HexBytes), ResourceType = typeof(NodeGraphStrings))]
    HexBytes
}

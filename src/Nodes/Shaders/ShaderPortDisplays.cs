using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using Galvolia.Language;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Labels of the shader nodes' ports, by the key each node passes (mostly the port's own name).
/// A key that is not listed is its own label.
/// </summary>
internal static class ShaderPortDisplays
{
    // Keys whose label is a translated string.
    private static readonly string[] s_localized =
    [
        nameof(NodeGraphStrings.ShaderPort_Buffer), nameof(NodeGraphStrings.ShaderPort_Code),
        nameof(NodeGraphStrings.ShaderPort_Commands), nameof(NodeGraphStrings.ShaderPort_Destination),
        nameof(NodeGraphStrings.ShaderPort_Image), nameof(NodeGraphStrings.ShaderPort_Mode),
        nameof(NodeGraphStrings.ShaderPort_Source),
    ];

    // Keys whose label is not the key itself (Format, Offset, X and the like are).
    private static readonly Dictionary<string, string> s_labels = new(StringComparer.Ordinal)
    {
        ["AddressU"] = "Address U", ["AddressV"] = "Address V", ["AddressW"] = "Address W",
        ["AlphaOperation"] = "Alpha operation", ["ArrayLayers"] = "Array layers", ["BaseLayer"] = "Base layer",
        ["BaseMip"] = "Base mip", ["ClearDepth"] = "Clear depth", ["ClearStencil"] = "Clear stencil",
        ["ColorOperation"] = "Color operation", ["CompareMask"] = "Compare mask", ["DataType"] = "Data type",
        ["DepthTest"] = "Depth test", ["DepthWrite"] = "Depth write", ["DestinationAlpha"] = "Destination alpha",
        ["DestinationColor"] = "Destination color", ["DrawCount"] = "Draw count", ["ElementCount"] = "Element count",
        ["FirstIndex"] = "First index", ["FirstInstance"] = "First instance", ["FirstVertex"] = "First vertex",
        ["Front"] = "Front face", ["IndexCount"] = "Index count", ["InstanceCount"] = "Instance count",
        ["MagFilter"] = "Magnification filter", ["MaxLod"] = "Maximum LOD", ["MinFilter"] = "Minification filter",
        ["MinLod"] = "Minimum LOD", ["MipLevels"] = "Mip levels", ["MipmapFilter"] = "Mipmap filter",
        ["PatchControlPoints"] = "Patch control points", ["Rate"] = "Input rate", ["ResetTime"] = "Reset time",
        ["ResolutionScale"] = "Resolution scale", ["SourceAlpha"] = "Source alpha", ["SourceColor"] = "Source color",
        ["StencilBack"] = "Stencil back", ["StencilDepthFail"] = "Depth fail", ["StencilFail"] = "Fail",
        ["StencilFront"] = "Stencil front", ["StencilPass"] = "Pass", ["StepsPerSecond"] = "Steps per second",
        ["TessellationControl"] = "Tessellation control", ["TessellationEvaluation"] = "Tessellation evaluation",
        ["UseCompare"] = "Use compare", ["Vec2"] = "Vector 2", ["Vec3"] = "Vector 3", ["Vec4"] = "Vector 4",
        ["VertexCount"] = "Vertex count", ["VertexOffset"] = "Vertex offset",
    };

    // One display per key, shared by every port that asks for it, as NodePortDisplays shares its own.
    private static readonly ConcurrentDictionary<string, DisplayAttribute> s_displays = new(StringComparer.Ordinal);

    public static DisplayAttribute Get(string key) => s_displays.GetOrAdd(key, static key =>
        s_localized.Contains("ShaderPort_" + key)
            ? new DisplayAttribute { Name = "ShaderPort_" + key, ResourceType = typeof(NodeGraphStrings) }
            : new DisplayAttribute { Name = s_labels.GetValueOrDefault(key, key) });
}

using System.ComponentModel.DataAnnotations;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>厳密 Shader ノードのポート定義。</summary>
/// <param name="Name">ポート名。</param>
/// <param name="Type">ポートのデータ型。</param>
/// <param name="IsOutput">出力ポートか。</param>
/// <param name="Display">表示名に用いる <see cref="DisplayAttribute"/>。</param>
/// <param name="Default">入力の既定値。</param>
internal sealed record ShaderPortSpec(
    string Name,
    Type Type,
    bool IsOutput,
    DisplayAttribute Display,
    object? Default = null);

/*
 * Registers every shader node type with GraphNodeRegistry in one builder chain. The chain creates
 * a Shaders category with its own id and the MediumPurple color. It adds four pass nodes at the
 * top level, then five subgroups: resources, operations, loops, inputs and pass settings. Each
 * subgroup has its own id and its own node list.
 */
using Galvolia.Language;
using Galvolia.Media;

namespace Galvolia.NodeGraph.Nodes.Shaders;

internal static class ShaderNodesRegistrar
{
    /// <summary>
    /// Every node type added here is listed with a display string from NodeGraphStrings, alongside
    /// its type.
    /// </summary>
    internal static void RegisterAll()
    {
        // Each subgroup builder is finished with its own Register() inside the lambda. The outer
        // chain is finished by the final Register() after the last AddGroup.
        GraphNodeRegistry.RegisterNodes(NodeGraphStrings.Shaders, Colors.MediumPurple)
            .WithId("Galvolia.Nodes.Shaders")
            .Add<ShaderFullscreenPassNode>(NodeGraphStrings.ShaderFullscreenPassNode)
            .Add<ShaderComputePassNode>(NodeGraphStrings.ShaderComputePassNode)
            .Add<ShaderRenderPassNode>(NodeGraphStrings.ShaderRenderPassNode)
            .Add<ShaderExtendedRenderPassNode>(NodeGraphStrings.ShaderExtendedRenderPassNode)
            .AddGroup(NodeGraphStrings.ShaderCategory_Resources, group => group
                .WithId("Galvolia.Nodes.Shaders.Resources")
                .Add<ShaderImageNode>(NodeGraphStrings.ShaderImageNode)
                .Add<ShaderFixedImageNode>(NodeGraphStrings.ShaderFixedImageNode)
                .Add<ShaderImageViewNode>(NodeGraphStrings.ShaderImageViewNode)
                .Add<ShaderBufferNode>(NodeGraphStrings.ShaderBufferNode)
                .Add<ShaderDataNode>(NodeGraphStrings.ShaderDataNode)
                .Add<ShaderPackNode>(NodeGraphStrings.ShaderPackNode)
                .Register())
            .AddGroup(NodeGraphStrings.ShaderCategory_Operations, group => group
                .WithId("Galvolia.Nodes.Shaders.Operations")
                .Add<ShaderClearImageNode>(NodeGraphStrings.ShaderClearImageNode)
                .Add<ShaderClearBufferNode>(NodeGraphStrings.ShaderClearBufferNode)
                .Add<ShaderCopyImageNode>(NodeGraphStrings.ShaderCopyImageNode)
                .Add<ShaderCopyBufferNode>(NodeGraphStrings.ShaderCopyBufferNode)
                .Add<ShaderGenerateMipmapsNode>(NodeGraphStrings.ShaderGenerateMipmapsNode)
                .Add<ShaderConvertColorNode>(NodeGraphStrings.ShaderConvertColorNode)
                .Register())

            .AddGroup(NodeGraphStrings.ShaderCategory_Loops, group => group
                .WithId("Galvolia.Nodes.Shaders.Loops")
                .Add<ShaderRepeatNode>(NodeGraphStrings.ShaderRepeatNode)
                .Add<ShaderReplayNode>(NodeGraphStrings.ShaderReplayNode)
                .Add<ShaderLoopInfoNode>(NodeGraphStrings.ShaderLoopInfoNode)
                .Add<ShaderLoopInput>(NodeGraphStrings.ShaderLoopInput)
                .Add<ShaderLoopOutput>(NodeGraphStrings.ShaderLoopOutput)
                .Register())

            .AddGroup(NodeGraphStrings.ShaderCategory_Inputs, group => group
                .WithId("Galvolia.Nodes.Shaders.Inputs")
                .Add<ShaderSamplerNode>(NodeGraphStrings.ShaderSamplerNode)
                .Add<ShaderInputRegionNode>(NodeGraphStrings.ShaderInputRegionNode)
                .Add<ShaderImageParametersNode>(NodeGraphStrings.ShaderImageParametersNode)
                .Add<ShaderVectorNode>(NodeGraphStrings.ShaderVectorNode)
                .Add<ShaderColorNode>(NodeGraphStrings.ShaderColorNode)
                .Register())

            .AddGroup(NodeGraphStrings.ShaderCategory_PassSettings, group => group
                .WithId("Galvolia.Nodes.Shaders.PassSettings")
                .Add<ShaderBlendNode>(NodeGraphStrings.ShaderBlendNode)
                .Add<ShaderDrawNode>(NodeGraphStrings.ShaderDrawNode)
                .Add<ShaderDispatchNode>(NodeGraphStrings.ShaderDispatchNode)
                .Add<ShaderRasterizerNode>(NodeGraphStrings.ShaderRasterizerNode)
                .Add<ShaderDepthNode>(NodeGraphStrings.ShaderDepthNode)
                .Add<ShaderStencilNode>(NodeGraphStrings.ShaderStencilNode)
                .Add<ShaderVertexBufferNode>(NodeGraphStrings.ShaderVertexBufferNode)
                .Add<ShaderVertexAttributeNode>(NodeGraphStrings.ShaderVertexAttributeNode)
                .Add<ShaderIndexBufferNode>(NodeGraphStrings.ShaderIndexBufferNode)
                .Add<ShaderLoadNode>(NodeGraphStrings.ShaderLoadNode)
                .Add<ShaderPartialRenderingNode>(NodeGraphStrings.ShaderPartialRenderingNode)
                .Add<ShaderPartialImagesNode>(NodeGraphStrings.ShaderPartialImagesNode)
                .Register())

            .Register();
    }
}

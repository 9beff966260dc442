/*
 * Wires update a picture passed by ref, so they may create or replace it. Each picture exposes a
 * render node and whether it has failed.
 */
using Galvolia.Graphics.Rendering;

namespace Galvolia.NodeGraph.Composition;

internal interface IPictureWire
{
    bool UpdatePicture(ref IWirePicture? picture, GraphNode owner, INodeMember output, GraphCompositionContext context);
}

internal interface IWirePicture : IDisposable
{
    RenderNode RenderNode { get; }

    bool HasFailed { get; }
}

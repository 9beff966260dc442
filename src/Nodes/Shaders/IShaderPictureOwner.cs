/*
 * Receives failure messages keyed by a picture object, and withdraws those reports.
 */
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

internal interface IShaderPictureOwner
{
    void ReportPictureFailure(object picture, string message);

    void WithdrawPictureFailure(object picture);
}

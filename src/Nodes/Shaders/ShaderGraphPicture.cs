/*
 * Turns a shader graph image value into a render node. Update records the value into a
 * description, validates new descriptions and installs them on a ShaderGraphEffect. It then hands
 * the installed description, together with its source and external render nodes, to a
 * ShaderGraphRenderNode. Recording and validation failures, and errors reported after execution
 * through OnExecuted, become one message passed to the owning node, which is found through group
 * interiors. A lock guards the owner, the messages and the disposed flag, since execution results
 * can arrive at any time.
 */
using Galvolia.Engine;
using Galvolia.Graphics.Effects;
using Galvolia.Graphics.Rendering;
using Galvolia.Graphics.Shaders;
using Galvolia.NodeGraph.Nodes.Group;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

// The rendered picture of a shader graph value. It also reports failures to the node that owns it.
internal sealed class ShaderGraphPicture : IWirePicture, IDisposable
{
    private readonly ShaderGraphEffect _effect = new();
    private readonly object _reportGate = new();
    private ShaderGraphEffect.Resource? _effectResource;
    private ShaderGraphRenderNode? _renderNode;
    private Exception? _recordingFailure;
    private string? _executionError;
    private IShaderPictureOwner? _pictureOwner;
    private bool _disposed;

    public RenderNode? RenderNode => _renderNode;

    public bool HasFailed => _recordingFailure is not null || _executionError is not null;

    public void Update(
        ShaderGraphValue<ShaderImage> image, GraphNode owner, INodeMember output,
        GraphCompositionContext context)
    {
        IShaderPictureOwner? pictureOwner = FindPictureOwner(owner, output);

        ShaderGraphDescription? description = null;
        RenderNode? root = null;
        IReadOnlyList<RenderNode> externals = [];
        // Cleared on every update, so a recording failure lasts only until a recording succeeds.
        _recordingFailure = null;

        var recorded = false;
        try
        {
            description = ShaderGraphRecordingContext.Build(image, out root, out externals);
            // A description with the same output identity as the installed one counts as already
            // recorded. It is neither validated nor installed, and the installed description keeps
            // its observer and its last execution error.
            recorded = IsRecorded(description);
            if (!recorded)
            {
                ShaderGraphPreflight.Validate(description);
            }
        }
        catch (Exception ex)
        {
            description = null;
            root = null;
            externals = [];
            // Validation errors land here as well; because description is null, the effect below
            // is cleared.
            _recordingFailure = ex;
        }

        if (description is null)
        {
            // Whenever a description exists, the last execution error is kept until that
            // description's next run reports.
            _executionError = null;
        }

        Report(pictureOwner);

        if (!recorded)
        {
            // Only newly installed descriptions get the observer that feeds OnExecuted.
            description?.ExecutionObserver = OnExecuted;
            _effect.Description.Value = description;
        }
        bool versionBumped = false;
        ResourceReconciler.ReconcileResource(context, _effect, ref _effectResource, ref versionBumped);

        // Created on the first update and reused afterwards; the graph handed to it is the
        // effect's installed description, which may be an earlier equivalent of the one just
        // built.
        _renderNode ??= new ShaderGraphRenderNode(_effectResource);
        _renderNode.Update(_effectResource);
        _renderNode.SetGraph(_effect.Description.Value, root, externals);
    }

    private bool IsRecorded(ShaderGraphDescription description)
    {
        return _effect.Description.Value?.OutputIdentity.Equals(description.OutputIdentity) == true;
    }

    private void OnExecuted(Exception? failure)
    {
        // The owner is read under the gate, so a result racing an owner switch reaches the new owner.
        lock (_reportGate)
        {
            _executionError = failure?.Message;
            Report(_pictureOwner);
        }
    }

    // Execution errors may be reported from another thread, so reporting and disposal are serialised.
    private void Report(IShaderPictureOwner? pictureOwner)
    {
        lock (_reportGate)
        {
            if (_disposed)
            {
                return;
            }

            if (!ReferenceEquals(_pictureOwner, pictureOwner))
            {
                // An owner that no longer owns this picture has its earlier report withdrawn.
                _pictureOwner?.WithdrawPictureFailure(this);
            }
            _pictureOwner = pictureOwner;

            // Example: a recording failure "bad input" with execution error "timeout" gives "bad
            // input"; a ShaderPassFailureException passes null to the owner, though HasFailed
            // stays true.
            string? message = _recordingFailure is ShaderPassFailureException
                ? null
                : _recordingFailure?.Message ?? _executionError;

            if (pictureOwner is null)
            {
                return;
            }

            pictureOwner.ReportPictureFailure(this, message);
        }
    }

    // Descends through group interiors to the node that produces the shader chain itself.
    private static IShaderPictureOwner? FindPictureOwner(GraphNode node, INodeMember output)
    {
        while (node is not IShaderPictureOwner)
        {
            // Stops with null at the first node that is neither an owner nor a group exposing an
            // inner source for the output.
            if (node is not GroupNode group || group.FindInnerSource(output) is not var (inner, innerOutput))
            {
                return null;
            }

            node = inner;
            output = innerOutput;
        }

        return (IShaderPictureOwner)node;
    }

    public void Dispose()
    {
        lock (_reportGate)
        {
            // Set under the lock, so an OnExecuted call arriving after disposal reports nothing.
            _disposed = true;
            _pictureOwner?.WithdrawPictureFailure(this);
            _pictureOwner = null;
        }

        _renderNode?.Dispose();
        _renderNode = null;
        _effectResource?.Dispose();
        _effectResource = null;
    }
}

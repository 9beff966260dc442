/*
 * Defines a shader-graph node that packs one face's stencil settings into a StencilFaceState
 * value. That type matches the StencilFront and StencilBack inputs of ShaderDepthNode. The node
 * declares the ports and their defaults. The nested Resource binds an ItemValue slot per port, and
 * on Update builds the state directly from the seven inputs. Unlike the pass-configuration nodes,
 * nothing is deferred into delegates.
 */
using System.ComponentModel.DataAnnotations;
using Galvolia.Composition;
using Galvolia.Engine.Expressions;
using Galvolia.Graphics.Backend;
using Galvolia.Language;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Node whose output is a plain stencil face description rather than a pass configuration.
/// </summary>
public class ShaderStencilNode : GraphNode
{
    /// <summary>
    /// The output uses the generic output display instead of a shader-specific one. Every input
    /// takes its display from ShaderPortDisplays.
    /// </summary>
    public ShaderStencilNode()
    {
        Output = this.AddOutput<StencilFaceState>("Output", NodePortDisplays.Output);

        Compare = this.AddInput<CompareFunction>("Compare", ShaderPortDisplays.Get("Compare"));
        // Compare defaults to Always, so the stencil test passes unless it is changed. Fail,
        // DepthFail, Pass and Reference keep the defaults of their properties.
        Compare.Property?.SetValue(CompareFunction.Always);
        Fail = this.AddInput<StencilOperation>("Fail", ShaderPortDisplays.Get("StencilFail"));
        DepthFail = this.AddInput<StencilOperation>("DepthFail", ShaderPortDisplays.Get("StencilDepthFail"));
        Pass = this.AddInput<StencilOperation>("Pass", ShaderPortDisplays.Get("StencilPass"));
        CompareMask = this.AddInput<uint>("CompareMask", ShaderPortDisplays.Get("CompareMask"));
        // Both masks default to uint.MaxValue, all 32 bits set, so no stencil bit is masked out of
        // comparison or writing.
        CompareMask.Property?.SetValue(uint.MaxValue);
        WriteMask = this.AddInput<uint>("WriteMask", ShaderPortDisplays.Get("WriteMask"));
        WriteMask.Property?.SetValue(uint.MaxValue);
        Reference = this.AddInput<uint>("Reference", ShaderPortDisplays.Get("Reference"));
    }

    public OutputPort<StencilFaceState> Output { get; }

    public InputPort<CompareFunction> Compare { get; }

    public InputPort<StencilOperation> Fail { get; }

    public InputPort<StencilOperation> DepthFail { get; }

    public InputPort<StencilOperation> Pass { get; }

    public InputPort<uint> CompareMask { get; }

    public InputPort<uint> WriteMask { get; }

    public InputPort<uint> Reference { get; }

    /// <summary>
    /// Creates and reconciles a new Resource. On failure the resource is disposed and the exception
    /// rethrown, so no partially reconciled instance escapes.
    /// </summary>
    public override Resource ToResource(CompositionContext context)
    {
        var resource = new Resource();
        var versionBumped = true;
        try
        {
            resource.Reconcile(this, context, ref versionBumped);
            return resource;
        }
        catch
        {
            resource.Dispose();
            throw;
        }
    }

    /// <summary>
    /// No properties are yielded when T is exactly ShaderStencilNode. Any other T is forwarded to
    /// the base scan.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) == typeof(ShaderStencilNode))
        {
            yield break;
        }
        else
        {
            foreach (var item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Per-composition state whose slots are filled by BindNodePortValues.
    /// </summary>
    public new class Resource : GraphNode.Resource
    {
        private ItemValue<StencilFaceState>? _output_ItemValue;
        private ItemValue<CompareFunction>? _compare_ItemValue;
        private ItemValue<StencilOperation>? _fail_ItemValue;
        private ItemValue<StencilOperation>? _depthFail_ItemValue;
        private ItemValue<StencilOperation>? _pass_ItemValue;
        private ItemValue<uint>? _compareMask_ItemValue;
        private ItemValue<uint>? _writeMask_ItemValue;
        private ItemValue<uint>? _reference_ItemValue;

        /// <summary>
        /// Builds the state from the current slot values in a fixed argument order: compare, the
        /// three operations, the two masks, then the reference. Reordering these would silently
        /// swap values of the same type, such as the two masks.
        /// </summary>
        public override void Update(GraphCompositionContext context)
        {
            Output = new StencilFaceState(
                Compare,
                Fail,
                DepthFail,
                Pass,
                CompareMask,
                WriteMask,
                Reference);
        }

        /// <summary>
        /// Reads as default when the output slot is unbound. A write then does nothing, so Update's
        /// result is discarded.
        /// </summary>
        public StencilFaceState Output
        {
            get => _output_ItemValue?.Value ?? default;
            set
            {
                if (_output_ItemValue != null)
                    _output_ItemValue.Value = value;
            }
        }

        /// <summary>
        /// An unbound input reads as default, not as the Always set in the node's constructor,
        /// because that default lives on the port property rather than in this slot.
        /// </summary>
        public CompareFunction Compare
        {
            get => _compare_ItemValue?.Value ?? default;
            set
            {
                if (_compare_ItemValue != null)
                    _compare_ItemValue.Value = value;
            }
        }

        public StencilOperation Fail
        {
            get => _fail_ItemValue?.Value ?? default;
            set
            {
                if (_fail_ItemValue != null)
                    _fail_ItemValue.Value = value;
            }
        }

        public StencilOperation DepthFail
        {
            get => _depthFail_ItemValue?.Value ?? default;
            set
            {
                if (_depthFail_ItemValue != null)
                    _depthFail_ItemValue.Value = value;
            }
        }

        public StencilOperation Pass
        {
            get => _pass_ItemValue?.Value ?? default;
            set
            {
                if (_pass_ItemValue != null)
                    _pass_ItemValue.Value = value;
            }
        }

        public uint CompareMask
        {
            get => _compareMask_ItemValue?.Value ?? default;
            set
            {
                if (_compareMask_ItemValue != null)
                    _compareMask_ItemValue.Value = value;
            }
        }

        public uint WriteMask
        {
            get => _writeMask_ItemValue?.Value ?? default;
            set
            {
                if (_writeMask_ItemValue != null)
                    _writeMask_ItemValue.Value = value;
            }
        }

        public uint Reference
        {
            get => _reference_ItemValue?.Value ?? default;
            set
            {
                if (_reference_ItemValue != null)
                    _reference_ItemValue.Value = value;
            }
        }

        public new ShaderStencilNode GetOriginal()
        {
            return (ShaderStencilNode)base.GetOriginal();
        }

        /// <summary>
        /// Hides the base method to return the typed node. The cast throws if the original is
        /// another node type.
        /// </summary>
        public new ShaderStencilNode RequireOriginal()
        {
            return (ShaderStencilNode)base.RequireOriginal();
        }

        /// <summary>
        /// Base binding runs first, then each port found in ItemIndexMap gets its typed slot. The
        /// cast throws if a slot holds a different item type.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out var outputIndex))
            {
                _output_ItemValue = (ItemValue<StencilFaceState>)ItemValues[outputIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Compare, out var compareIndex))
            {
                _compare_ItemValue = (ItemValue<CompareFunction>)ItemValues[compareIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Fail, out var failIndex))
            {
                _fail_ItemValue = (ItemValue<StencilOperation>)ItemValues[failIndex];
            }
            if (ItemIndexMap.TryGetValue(original.DepthFail, out var depthFailIndex))
            {
                _depthFail_ItemValue = (ItemValue<StencilOperation>)ItemValues[depthFailIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Pass, out var passIndex))
            {
                _pass_ItemValue = (ItemValue<StencilOperation>)ItemValues[passIndex];
            }
            if (ItemIndexMap.TryGetValue(original.CompareMask, out var compareMaskIndex))
            {
                _compareMask_ItemValue = (ItemValue<uint>)ItemValues[compareMaskIndex];
            }
            if (ItemIndexMap.TryGetValue(original.WriteMask, out var writeMaskIndex))
            {
                _writeMask_ItemValue = (ItemValue<uint>)ItemValues[writeMaskIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Reference, out var referenceIndex))
            {
                _reference_ItemValue = (ItemValue<uint>)ItemValues[referenceIndex];
            }
        }

        public override void Reconcile(Galvolia.Engine.EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}

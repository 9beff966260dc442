/*
 * Defines a shader-graph node that emits a pass configuration setting primitive topology, culling
 * and front-face winding, plus patch control points for patch lists. The nested Resource binds one
 * ItemValue slot per port. Update snapshots the four inputs and wraps them in a delegate that
 * needs nothing from the recording stage. The Topology value decides whether the patch setting is
 * emitted at all.
 */
using System.ComponentModel.DataAnnotations;
using Galvolia.Composition;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Node with one ShaderPassConfiguration output and four rasterizer inputs.
/// </summary>
public class ShaderRasterizerNode : GraphNode
{
    public ShaderRasterizerNode()
    {
        Output = this.AddOutput<ShaderPassConfiguration>("Output", ShaderPortDisplays.Get("Settings"));

        Topology = this.AddInput<PrimitiveTopology>("Topology", ShaderPortDisplays.Get("Topology"));
        Cull = this.AddInput<CullMode>("Cull", ShaderPortDisplays.Get("Cull"));
        Front = this.AddInput<FrontFace>("Front", ShaderPortDisplays.Get("Front"));
        // Front defaults to CounterClockwise and PatchControlPoints to 3. Topology and Cull keep
        // the defaults of their properties.
        Front.Property?.SetValue(FrontFace.CounterClockwise);
        PatchControlPoints = this.AddInput<int>("PatchControlPoints", ShaderPortDisplays.Get("PatchControlPoints"));
        PatchControlPoints.Property?.SetValue(3);
    }

    public OutputPort<ShaderPassConfiguration> Output { get; }

    public InputPort<PrimitiveTopology> Topology { get; }

    public InputPort<CullMode> Cull { get; }

    public InputPort<FrontFace> Front { get; }

    public InputPort<int> PatchControlPoints { get; }

    /// <summary>
    /// Same reconcile-or-dispose construction as the other nodes. A throwing Reconcile disposes the
    /// new resource and rethrows.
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
    /// Yields nothing when T is exactly ShaderRasterizerNode. Otherwise it defers to the base scan.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) == typeof(ShaderRasterizerNode))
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

    public new class Resource : GraphNode.Resource
    {
        private ItemValue<ShaderPassConfiguration>? _output_ItemValue;
        private ItemValue<PrimitiveTopology>? _topology_ItemValue;
        private ItemValue<CullMode>? _cull_ItemValue;
        private ItemValue<FrontFace>? _front_ItemValue;
        private ItemValue<int>? _patchControlPoints_ItemValue;

        /// <summary>
        /// Copies the inputs into locals, so the returned delegates apply the values from this
        /// Update even if the slots change before the pass is recorded.
        /// </summary>
        public override void Update(GraphCompositionContext context)
        {
            var topology = Topology;
            var cull = Cull;
            var front = Front;
            var controlPoints = PatchControlPoints;

            // The recording argument is ignored, because no resources need resolving. Only the
            // recorded-pass action does work.
            Output = new ShaderPassConfiguration(_ =>
            {
                return recorded =>
                {
                    recorded.Pass.Topology(topology);
                    // Cull takes the winding as well, since which faces count as back faces
                    // depends on it.
                    recorded.Pass.Cull(cull, front);

                    // The control-point count is set only for PatchList. For example, a
                    // TriangleList topology with PatchControlPoints 3 sends only the topology and
                    // cull calls.
                    if (topology == PrimitiveTopology.PatchList)
                    {
                        recorded.Pass.PatchControlPoints(controlPoints);
                    }
                };
            });
        }

        public ShaderPassConfiguration? Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue != null)
                    _output_ItemValue.Value = value;
            }
        }

        /// <summary>
        /// Unbound slots read as default and ignore writes, like every other port property here.
        /// </summary>
        public PrimitiveTopology Topology
        {
            get => _topology_ItemValue?.Value ?? default;
            set
            {
                if (_topology_ItemValue != null)
                    _topology_ItemValue.Value = value;
            }
        }

        public CullMode Cull
        {
            get => _cull_ItemValue?.Value ?? default;
            set
            {
                if (_cull_ItemValue != null)
                    _cull_ItemValue.Value = value;
            }
        }

        public FrontFace Front
        {
            get => _front_ItemValue?.Value ?? default;
            set
            {
                if (_front_ItemValue != null)
                    _front_ItemValue.Value = value;
            }
        }

        public int PatchControlPoints
        {
            get => _patchControlPoints_ItemValue?.Value ?? default;
            set
            {
                if (_patchControlPoints_ItemValue != null)
                    _patchControlPoints_ItemValue.Value = value;
            }
        }

        public new ShaderRasterizerNode GetOriginal()
        {
            return (ShaderRasterizerNode)base.GetOriginal();
        }

        /// <summary>
        /// Typed view of the original node. The cast throws if the original is a different node
        /// type.
        /// </summary>
        public new ShaderRasterizerNode RequireOriginal()
        {
            return (ShaderRasterizerNode)base.RequireOriginal();
        }

        /// <summary>
        /// After the base binding, each port found in ItemIndexMap gets its typed slot. A missing
        /// port leaves its slot null, so its property reads as default.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out var outputIndex))
            {
                _output_ItemValue = (ItemValue<ShaderPassConfiguration>)ItemValues[outputIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Topology, out var topologyIndex))
            {
                _topology_ItemValue = (ItemValue<PrimitiveTopology>)ItemValues[topologyIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Cull, out var cullIndex))
            {
                _cull_ItemValue = (ItemValue<CullMode>)ItemValues[cullIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Front, out var frontIndex))
            {
                _front_ItemValue = (ItemValue<FrontFace>)ItemValues[frontIndex];
            }
            if (ItemIndexMap.TryGetValue(original.PatchControlPoints, out var patchControlPointsIndex))
            {
                _patchControlPoints_ItemValue = (ItemValue<int>)ItemValues[patchControlPointsIndex];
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

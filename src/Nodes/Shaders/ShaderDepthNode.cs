/*
 * Defines a shader-graph node that turns depth and stencil settings into a pass configuration that
 * binds a depth image and sets depth/stencil test state. The node owns the ports and their
 * defaults. Its nested Resource mirrors each port through a bound ItemValue slot. Resource.Update
 * reads those slots into locals and builds a two-stage delegate. The first stage resolves the
 * image from the recording, and the second applies the attachment and the state to the recorded
 * pass. BindNodePortValues must run before Update or Output, or else every property reads as null
 * or default and every write is dropped.
 */
using System.ComponentModel.DataAnnotations;
using Galvolia.Composition;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Node whose single output is a ShaderPassConfiguration, built from one image input and eight
/// depth/stencil setting inputs.
/// </summary>
public class ShaderDepthNode : GraphNode
{
    /// <summary>
    /// Registers the output first, then the nine inputs. Defaults go through Property?, so a port
    /// with no editable property keeps its own default and no error is raised.
    /// </summary>
    public ShaderDepthNode()
    {
        Output = this.AddOutput<ShaderPassConfiguration>("Output", ShaderPortDisplays.Get("Settings"));

        Image = this.AddInput<ShaderGraphValue<ShaderImage>>("Image", ShaderPortDisplays.Get("Image"));
        Load = this.AddInput<AttachmentLoadOp>("Load", ShaderPortDisplays.Get("Load"));
        // Load defaults to Clear and ClearDepth to 1, so each pass starts from a cleared depth
        // buffer at the far value. ClearStencil and Compare get no default here.
        Load.Property?.SetValue(AttachmentLoadOp.Clear);
        ClearDepth = this.AddInput<float>("ClearDepth", ShaderPortDisplays.Get("ClearDepth"));
        ClearDepth.Property?.SetValue(1f);
        ClearStencil = this.AddInput<uint>("ClearStencil", ShaderPortDisplays.Get("ClearStencil"));
        Test = this.AddInput<bool>("Test", ShaderPortDisplays.Get("DepthTest"));
        // Depth test and depth write both start enabled.
        Test.Property?.SetValue(true);
        Write = this.AddInput<bool>("Write", ShaderPortDisplays.Get("DepthWrite"));
        Write.Property?.SetValue(true);
        Compare = this.AddInput<CompareFunction>("Compare", ShaderPortDisplays.Get("Compare"));
        StencilFront = this.AddInput<StencilFaceState>("StencilFront", ShaderPortDisplays.Get("StencilFront"));
        StencilBack = this.AddInput<StencilFaceState>("StencilBack", ShaderPortDisplays.Get("StencilBack"));
    }

    public OutputPort<ShaderPassConfiguration> Output { get; }

    public InputPort<ShaderGraphValue<ShaderImage>> Image { get; }

    public InputPort<AttachmentLoadOp> Load { get; }

    public InputPort<float> ClearDepth { get; }

    public InputPort<uint> ClearStencil { get; }

    public InputPort<bool> Test { get; }

    public InputPort<bool> Write { get; }

    public InputPort<CompareFunction> Compare { get; }

    public InputPort<StencilFaceState> StencilFront { get; }

    public InputPort<StencilFaceState> StencilBack { get; }

    /// <summary>
    /// Builds a fresh Resource and reconciles it against this node, treating the version as already
    /// bumped. If Reconcile throws, the half-built resource is disposed before the exception is
    /// rethrown, so the caller only ever gets a reconciled instance.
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
    /// For T exactly equal to this node type, no properties are yielded at all. Any other T falls
    /// through to the base scan, item by item.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) == typeof(ShaderDepthNode))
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
    /// Per-composition state for ShaderDepthNode. It hides GraphNode.Resource so ToResource can
    /// return the typed class.
    /// </summary>
    public new class Resource : GraphNode.Resource
    {
        /// <summary>
        /// Each slot is null until BindNodePortValues finds the matching port in ItemIndexMap.
        /// </summary>
        private ItemValue<ShaderPassConfiguration>? _output_ItemValue;
        private ItemValue<ShaderGraphValue<ShaderImage>>? _image_ItemValue;
        private ItemValue<AttachmentLoadOp>? _load_ItemValue;
        private ItemValue<float>? _clearDepth_ItemValue;
        private ItemValue<uint>? _clearStencil_ItemValue;
        private ItemValue<bool>? _test_ItemValue;
        private ItemValue<bool>? _write_ItemValue;
        private ItemValue<CompareFunction>? _compare_ItemValue;
        private ItemValue<StencilFaceState>? _stencilFront_ItemValue;
        private ItemValue<StencilFaceState>? _stencilBack_ItemValue;

        /// <summary>
        /// Reads every input once, before any delegate is built. The delegates then use the values
        /// from this Update, not values read later when the pass is recorded.
        /// </summary>
        public override void Update(GraphCompositionContext context)
        {
            var image = Image;
            var load = Load;
            var clearDepth = ClearDepth;
            var clearStencil = ClearStencil;

            // The original node is needed only to ask the context whether the stencil ports have
            // wired connections. Their values alone cannot tell a wired default from an unwired
            // one.
            var originalNode = RequireOriginal();
            bool hasStencilFront = context.HasConnection(originalNode.StencilFront);
            bool hasStencilBack = context.HasConnection(originalNode.StencilBack);
            // Stencil is enabled if either face port is connected. A connected face fills in for
            // an unconnected one. For example, with only StencilFront wired, both front and back
            // get StencilFront. With neither wired, stencil is off and the face values are unused
            // defaults.
            var state = new DepthStencilState(
                Test,
                Write,
                Compare,
                hasStencilFront || hasStencilBack,
                hasStencilFront ? StencilFront : StencilBack,
                hasStencilBack ? StencilBack : StencilFront);

            // The outer delegate runs with the recording and returns the per-pass action. An image
            // that cannot be resolved therefore fails at the Require call, before any pass state
            // is touched.
            Output = new ShaderPassConfiguration(recording =>
            {
                // The string passed with the image identifies the Image port to Require.
                var img = recording.Require(image, NodeGraphStrings.ShaderPort_Image);
                return recorded =>
                {
                    // 深度添付を設定。
                    recorded.Pass.DepthAttachment(img, load, clearDepth, clearStencil);
                    // depth/stencil試験の状態を設定。
                    recorded.Pass.DepthStencil(state);
                    // Stores the image on the recorded object after configuring the pass, so later
                    // consumers of the recorded state can read which depth image is attached.
                    recorded.DepthAttachment = img;
                };
            });
        }

        /// <summary>
        /// Returns null when the output slot is unbound. Setting it while unbound does nothing.
        /// </summary>
        public ShaderPassConfiguration? Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue != null)
                    _output_ItemValue.Value = value;
            }
        }

        public ShaderGraphValue<ShaderImage>? Image
        {
            get => _image_ItemValue?.Value;
            set
            {
                if (_image_ItemValue != null)
                    _image_ItemValue.Value = value;
            }
        }

        /// <summary>
        /// Value-typed ports fall back to default when unbound, so Update still builds a
        /// configuration from zeros and false values.
        /// </summary>
        public AttachmentLoadOp Load
        {
            get => _load_ItemValue?.Value ?? default;
            set
            {
                if (_load_ItemValue != null)
                    _load_ItemValue.Value = value;
            }
        }

        public float ClearDepth
        {
            get => _clearDepth_ItemValue?.Value ?? default;
            set
            {
                if (_clearDepth_ItemValue != null)
                    _clearDepth_ItemValue.Value = value;
            }
        }

        public uint ClearStencil
        {
            get => _clearStencil_ItemValue?.Value ?? default;
            set
            {
                if (_clearStencil_ItemValue != null)
                    _clearStencil_ItemValue.Value = value;
            }
        }

        public bool Test
        {
            get => _test_ItemValue?.Value ?? default;
            set
            {
                if (_test_ItemValue != null)
                    _test_ItemValue.Value = value;
            }
        }

        public bool Write
        {
            get => _write_ItemValue?.Value ?? default;
            set
            {
                if (_write_ItemValue != null)
                    _write_ItemValue.Value = value;
            }
        }

        public CompareFunction Compare
        {
            get => _compare_ItemValue?.Value ?? default;
            set
            {
                if (_compare_ItemValue != null)
                    _compare_ItemValue.Value = value;
            }
        }

        public StencilFaceState StencilFront
        {
            get => _stencilFront_ItemValue?.Value ?? default;
            set
            {
                if (_stencilFront_ItemValue != null)
                    _stencilFront_ItemValue.Value = value;
            }
        }

        public StencilFaceState StencilBack
        {
            get => _stencilBack_ItemValue?.Value ?? default;
            set
            {
                if (_stencilBack_ItemValue != null)
                    _stencilBack_ItemValue.Value = value;
            }
        }

        /// <summary>
        /// Hides the base method to return the typed node. The cast throws if the original is some
        /// other node type.
        /// </summary>
        public new ShaderDepthNode GetOriginal()
        {
            return (ShaderDepthNode)base.GetOriginal();
        }

        public new ShaderDepthNode RequireOriginal()
        {
            return (ShaderDepthNode)base.RequireOriginal();
        }

        /// <summary>
        /// Runs the base binding first so ItemIndexMap and ItemValues are filled, then caches one
        /// typed slot per port.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            // A port missing from the map leaves its slot null rather than throwing. The cast does
            // throw if the slot at that index holds another value type.
            if (ItemIndexMap.TryGetValue(original.Output, out var outputIndex))
            {
                _output_ItemValue = (ItemValue<ShaderPassConfiguration>)ItemValues[outputIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Image, out var imageIndex))
            {
                _image_ItemValue = (ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[imageIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Load, out var loadIndex))
            {
                _load_ItemValue = (ItemValue<AttachmentLoadOp>)ItemValues[loadIndex];
            }
            if (ItemIndexMap.TryGetValue(original.ClearDepth, out var clearDepthIndex))
            {
                _clearDepth_ItemValue = (ItemValue<float>)ItemValues[clearDepthIndex];
            }
            if (ItemIndexMap.TryGetValue(original.ClearStencil, out var clearStencilIndex))
            {
                _clearStencil_ItemValue = (ItemValue<uint>)ItemValues[clearStencilIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Test, out var testIndex))
            {
                _test_ItemValue = (ItemValue<bool>)ItemValues[testIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Write, out var writeIndex))
            {
                _write_ItemValue = (ItemValue<bool>)ItemValues[writeIndex];
            }
            if (ItemIndexMap.TryGetValue(original.Compare, out var compareIndex))
            {
                _compare_ItemValue = (ItemValue<CompareFunction>)ItemValues[compareIndex];
            }
            if (ItemIndexMap.TryGetValue(original.StencilFront, out var stencilFrontIndex))
            {
                _stencilFront_ItemValue = (ItemValue<StencilFaceState>)ItemValues[stencilFrontIndex];
            }
            if (ItemIndexMap.TryGetValue(original.StencilBack, out var stencilBackIndex))
            {
                _stencilBack_ItemValue = (ItemValue<StencilFaceState>)ItemValues[stencilBackIndex];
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

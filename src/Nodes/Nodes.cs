/*
 * Registers the built-in node types with the graph node registry, grouped into named, colored
 * categories that each carry an id, and defines the OutputNode sink and two rectangle geometry
 * nodes. Every node here builds its resource the same way: ToResource creates a fresh Resource,
 * reconciles it against the node with versionBumped set to true, and disposes it before rethrowing
 * if that fails. OutputNode.Resource finds its input port's value slot in BindNodePortValues, so
 * its InputPort property reads null until that binding succeeds. ScanPropertiesCore yields nothing
 * when T is exactly the node's own type and otherwise passes the base properties through.
 */
using System.Diagnostics.CodeAnalysis;
using Galvolia.Animation;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Language;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;
using Galvolia.NodeGraph.Nodes.Generative;
using Galvolia.NodeGraph.Nodes.Group;
using Galvolia.NodeGraph.Nodes.Shaders;
using Galvolia.NodeGraph.Nodes.Utilities;
using Galvolia.NodeGraph.Nodes.Utilities.Struct;
using Galvolia.Graphics.Effects;
using Galvolia.ProjectSystem;

namespace Galvolia.NodeGraph.Nodes;

/// <summary>
/// Public entry point for registering all built-in nodes in Galvolia.NodeGraph.
/// </summary>
public static class NodesRegistrar
{
    /// <summary>
    /// Shared with the nested Script group, whose id becomes "Galvolia.Nodes.FilterEffect.Script".
    /// Changing it changes both ids.
    /// </summary>
    internal const string FilterEffectGroupId = "Galvolia.Nodes.FilterEffect";

    /// <summary>
    /// Each category is built by a fluent chain: RegisterNodes takes a display name and an optional
    /// color, WithId gives the category its id, each Add&lt;T&gt; adds a node type with its display
    /// name, and Register closes the chain. The calls run in this order, so categories reach the
    /// registry in the same order they appear here.
    /// </summary>
    public static void RegisterAll()
    {
        // Graph entry and exit points share one crimson category: layer inputs, the OutputNode
        // sink defined below, and the input of a filter effect.
        GraphNodeRegistry.RegisterNodes(NodeGraphStrings.InputAndOutput, Colors.Crimson)
            .WithId("Galvolia.Nodes.InputAndOutput")
            .Add<LayerInputNode>(NodeGraphStrings.GraphInputs)
            .Add<OutputNode>(NodeGraphStrings.GraphOutput)
            .Add<FilterEffectInputNode>(NodeGraphStrings.EffectInput)
            .Register();

        // Drawing and Geometry both use ForestGreen but have separate ids. Geometry's id is
        // "Galvolia.Nodes.Shapes" rather than a name matching its display string.
        GraphNodeRegistry.RegisterNodes(NodeGraphStrings.Drawing, Colors.ForestGreen)
            .WithId("Galvolia.Nodes.Drawing")
            .Add<TextNode>(GraphicsStrings.TextBlock)
            .Add<ImageSourceNode>(GraphicsStrings.SourceImage)
            .Add<VideoSourceNode>(GraphicsStrings.SourceVideo)
            .Add<SceneNode>(GraphicsStrings.SceneDrawable)
            .Register();

        GraphNodeRegistry.RegisterNodes(NodeGraphStrings.Geometry, Colors.ForestGreen)
            .WithId("Galvolia.Nodes.Shapes")
            .Add<GeometryShapeNode>(GraphicsStrings.GeometryShapeNode)
            .Add<RectGeometryNode>(GraphicsStrings.RectShape)
            .Add<EllipseGeometryNode>(GraphicsStrings.EllipseShape)
            .Add<RoundedRectGeometryNode>(GraphicsStrings.RoundedRectShape)
            .Register();

        // AI prompt, image and video generation and edit nodes form one category with its own id.
        GraphNodeRegistry.RegisterNodes(NodeGraphStrings.AiGeneration, Colors.DeepPink)
            .WithId("Galvolia.Nodes.AiGeneration")
            .Add<AiPromptNode>(NodeGraphStrings.AiPrompt)
            .Add<AiImageGenerationNode>(NodeGraphStrings.AiImageGeneration)
            .Add<AiImageEditNode>(NodeGraphStrings.AiImageEdit)
            .Add<AiVideoGenerationNode>(NodeGraphStrings.AiVideoGeneration)
            .Add<AiVideoEditNode>(NodeGraphStrings.AiVideoEdit)
            .Register();

        // GroupInput and GroupOutput are registered next to GroupNode, in the same category.
        GraphNodeRegistry.RegisterNodes(NodeGraphStrings.Groups, Colors.Gold)
            .WithId("Galvolia.Nodes.Groups")
            .Add<GroupInput>(NodeGraphStrings.GroupInputs)
            .Add<GroupOutput>(NodeGraphStrings.GroupOutputs)
            .Add<GroupNode>(NodeGraphStrings.Group)
            .Register();

        // Each filter effect type is wrapped in FilterEffectNode<T>, so one generic node class
        // serves every effect. The Script subgroup is built and registered inside the AddGroup
        // lambda, and its id is derived from FilterEffectGroupId. If that constant changes, both
        // ids change.
        GraphNodeRegistry.RegisterNodes(GraphicsStrings.FilterEffect, Colors.DodgerBlue)
            .WithId(FilterEffectGroupId)
            .Add<FilterEffectNode<Blur>>(GraphicsStrings.Blur)
            .Add<FilterEffectNode<Sharpen>>(GraphicsStrings.Sharpen)
            .Add<FilterEffectNode<RadialBlur>>(GraphicsStrings.RadialBlur)
            .Add<FilterEffectNode<Bokeh>>(GraphicsStrings.Bokeh)
            .Add<FilterEffectNode<Bloom>>(GraphicsStrings.Bloom)
            .Add<FilterEffectNode<LightRays>>(GraphicsStrings.LightRays)
            .Add<FilterEffectNode<DropShadow>>(GraphicsStrings.DropShadow)
            .Add<FilterEffectNode<InnerShadow>>(GraphicsStrings.InnerShadow)
            .Add<FilterEffectNode<FlatShadow>>(GraphicsStrings.FlatShadow)
            .Add<FilterEffectNode<StrokeEffect>>(GraphicsStrings.StrokeEffect)
            .Add<FilterEffectNode<Clipping>>(GraphicsStrings.Clipping)
            .Add<FilterEffectNode<DiagonalClipping>>(GraphicsStrings.DiagonalClipping)
            .Add<FilterEffectNode<Dilate>>(GraphicsStrings.Dilate)
            .Add<FilterEffectNode<Erode>>(GraphicsStrings.Erode)
            .Add<FilterEffectNode<HighContrast>>(GraphicsStrings.HighContrast)
            .Add<FilterEffectNode<HueRotate>>(GraphicsStrings.HueRotate)
            .Add<FilterEffectNode<Lighting>>(GraphicsStrings.Lighting)
            .Add<FilterEffectNode<LumaColor>>(GraphicsStrings.LumaColor)
            .Add<FilterEffectNode<Saturate>>(GraphicsStrings.Saturate)
            .Add<FilterEffectNode<Threshold>>(GraphicsStrings.Threshold)
            .Add<FilterEffectNode<EdgeDetection>>(GraphicsStrings.EdgeDetection)
            .Add<FilterEffectNode<Brightness>>(GraphicsStrings.Brightness)
            .Add<FilterEffectNode<OpacityEffect>>(GraphicsStrings.OpacityEffect)
            .Add<FilterEffectNode<Gamma>>(GraphicsStrings.Gamma)
            .Add<FilterEffectNode<ColorGrading>>(GraphicsStrings.ColorGrading)
            .Add<FilterEffectNode<Curves>>(GraphicsStrings.Curves)
            .Add<FilterEffectNode<FilmGrain>>(GraphicsStrings.FilmGrain)
            .Add<FilterEffectNode<Vignette>>(GraphicsStrings.Vignette)
            .Add<FilterEffectNode<Invert>>(GraphicsStrings.Invert)
            .Add<FilterEffectNode<LutEffect>>(GraphicsStrings.LutEffect)
            .Add<FilterEffectNode<BlendEffect>>(GraphicsStrings.BlendEffect)
            .Add<FilterEffectNode<Negaposi>>(GraphicsStrings.Negaposi)
            .Add<FilterEffectNode<ChromaKey>>(GraphicsStrings.ChromaKey)
            .Add<FilterEffectNode<ColorKey>>(GraphicsStrings.ColorKey)
            .Add<FilterEffectNode<LumaKey>>(GraphicsStrings.LumaKey)
            .Add<FilterEffectNode<SplitEffect>>(GraphicsStrings.SplitEffect)
            .Add<FilterEffectNode<PartsSplitEffect>>(GraphicsStrings.PartsSplitEffect)
            .Add<FilterEffectNode<DelayAnimationEffect>>(GraphicsStrings.DelayAnimationEffect)
            .Add<FilterEffectNode<RangeAnimatorEffect>>(GraphicsStrings.RangeAnimatorEffect)
            .Add<FilterEffectNode<RepeatEffect>>(GraphicsStrings.RepeatEffect)
            .Add<FilterEffectNode<TransformEffect>>(GraphicsStrings.Transform)
            .Add<FilterEffectNode<MosaicEffect>>(GraphicsStrings.MosaicEffect)
            .Add<FilterEffectNode<ColorShift>>(GraphicsStrings.ColorShift)
            .Add<FilterEffectNode<LensChromaticAberration>>(GraphicsStrings.LensChromaticAberration)
            .Add<FilterEffectNode<ShakeEffect>>(GraphicsStrings.ShakeEffect)
            .Add<FilterEffectNode<DisplacementMapEffect>>(GraphicsStrings.DisplacementMapEffect)
            .Add<FilterEffectNode<MeshWarp>>(GraphicsStrings.MeshWarp)
            .Add<FilterEffectNode<CornerPin>>(GraphicsStrings.CornerPin)
            .Add<FilterEffectNode<Puppet>>(GraphicsStrings.Puppet)
            .Add<FilterEffectNode<WaveRefraction>>(GraphicsStrings.WaveRefraction)
            .Add<FilterEffectNode<PolarCoordinates>>(GraphicsStrings.PolarCoordinates)
            .Add<FilterEffectNode<PathFollowEffect>>(GraphicsStrings.PathFollowEffect)
            .Add<FilterEffectNode<TextOnPathEffect>>(GraphicsStrings.TextOnPathEffect)
            .Add<FilterEffectNode<LayerEffect>>(GraphicsStrings.LayerEffect)
            .Add<FilterEffectNode<PixelSortEffect>>(GraphicsStrings.PixelSortEffect)
            .AddGroup(GraphicsStrings.Script, o => o
                .WithId($"{FilterEffectGroupId}.Script")
                .Add<FilterEffectNode<CSharpScriptEffect>>(GraphicsStrings.CSharpScriptEffect)
                .Add<FilterEffectNode<SKSLScriptEffect>>(GraphicsStrings.SKSLScriptEffect)
                .Add<FilterEffectNode<GLSLScriptEffect>>(GraphicsStrings.GLSLScriptEffect)
                .Register())
            .Register();

        // Shader nodes are registered by a separate registrar, placed between the filter effects
        // and the brushes.
        ShaderNodesRegistrar.RegisterAll();

        // Brush types are wrapped in FactoryNode<T> instead of FilterEffectNode<T>.
        GraphNodeRegistry.RegisterNodes(GraphicsStrings.Brush, Colors.Orange)
            .WithId("Galvolia.Nodes.Brush")
            .Add<FactoryNode<SolidColorBrush>>(GraphicsStrings.SolidColorBrush)
            .Add<FactoryNode<LinearGradientBrush>>(GraphicsStrings.LinearGradientBrush)
            .Add<FactoryNode<ConicGradientBrush>>(GraphicsStrings.ConicGradientBrush)
            .Add<FactoryNode<RadialGradientBrush>>(GraphicsStrings.RadialGradientBrush)
            .Add<FactoryNode<PerlinNoiseBrush>>(GraphicsStrings.PerlinNoiseBrush)
            .Add<FactoryNode<DrawableBrush>>(GraphicsStrings.DrawableBrushNode)
            .Register();

        // This category passes no color. Its subgroups nest up to three levels deep (Values
        // contains RandomNumbers and CoordinatesAndSizes). Each nested builder calls Register
        // inside its lambda before the outer chain continues. TransformNode is the only entry here
        // that is added with its own color argument.
        GraphNodeRegistry.RegisterNodes(NodeGraphStrings.ToolsAndValues)
            .WithId("Galvolia.Nodes.ToolsAndValues")
            .AddGroup(NodeGraphStrings.Math, o => o
                .WithId("Galvolia.Nodes.ToolsAndValues.Math")
                .Add<SwitchNode>(NodeGraphStrings.ConditionalSwitch)
                .Add<MeasureNode>(NodeGraphStrings.MeasureBounds)
                .Add<ExpressionNode>(NodeGraphStrings.CSharpExpression)
                .Register())
            .AddGroup(NodeGraphStrings.TransformMatrices, o => o
                .WithId("Galvolia.Nodes.ToolsAndValues.TransformMatrices")
                .Add<TransformNode>(GraphicsStrings.Transform, Colors.MediumPurple)
                .Add<TranslateMatrixNode>(NodeGraphStrings.TranslationMatrix)
                .Add<RotationMatrixNode>(NodeGraphStrings.RotationMatrix)
                .Add<Rotation3DMatrixNode>(NodeGraphStrings.Rotation3DMatrix)
                .Add<ScaleMatrixNode>(NodeGraphStrings.ScaleMatrix)
                .Add<SkewMatrixNode>(NodeGraphStrings.SkewMatrix)
                .Register())
            .AddGroup(NodeGraphStrings.Values, values => values
                .WithId("Galvolia.Nodes.ToolsAndValues.Values")
                .Add<TimeNode>(NodeGraphStrings.TimelineTime)
                .AddGroup(NodeGraphStrings.RandomNumbers, o => o
                    .WithId("Galvolia.Nodes.ToolsAndValues.RandomNumbers")
                    .Add<RandomSingleNode>(NodeGraphStrings.RandomFloat32)
                    .Add<RandomDoubleNode>(NodeGraphStrings.RandomFloat64)
                    .Add<RandomInt32Node>(NodeGraphStrings.RandomInt32)
                    .Add<RandomInt64Node>(NodeGraphStrings.RandomInt64)
                    .Register())
                .AddGroup(NodeGraphStrings.CoordinatesAndSizes, o => o
                    .WithId("Galvolia.Nodes.ToolsAndValues.CoordinatesAndSizes")
                    .Add<PointNode>(NodeGraphStrings.Point)
                    .Add<SizeNode>(NodeGraphStrings.Size)
                    .Add<RectNode>(NodeGraphStrings.Rectangle)
                    .Add<RelativePointNode>(NodeGraphStrings.RelativePoint)
                    .Add<RelativeRectNode>(NodeGraphStrings.RelativeRectangle)
                    .Add<PixelPointNode>(NodeGraphStrings.PixelPoint)
                    .Add<PixelSizeNode>(NodeGraphStrings.PixelSize)
                    .Add<PixelRectNode>(NodeGraphStrings.PixelRectangle)
                    .Register())
                .Register())
            .AddGroup(NodeGraphStrings.Debugging, o => o
                .WithId("Galvolia.Nodes.ToolsAndValues.Debugging")
                .Add<PreviewNode>(NodeGraphStrings.ImagePreview)
                .Register())
            .Register();
    }
}

/// <summary>
/// Sink node that pulls a single value out of the graph and exposes it through its resource.
/// </summary>
public class OutputNode : GraphNode
{
    public OutputNode()
    {
        // The port is typed object, so a value of any type can be connected as the graph's output.
        InputPort = AddInput<object>("Output", NodePortDisplays.Output);
    }

    public InputPort<object> InputPort { get; }

    /// <summary>
    /// Builds a resource that mirrors this node. A fresh Resource is reconciled against the node
    /// before the caller ever sees it.
    /// </summary>
    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        // versionBumped is passed by ref and may be changed by Reconcile. Its value after the call
        // is not read here.
        bool versionBumped = true;
        try
        {
            res.Reconcile(this, context, ref versionBumped);
            return res;
        }
        catch
        {
            // A Reconcile failure would otherwise leak the half-built resource. It is disposed,
            // then the bare throw rethrows the original exception with its stack trace intact.
            res.Dispose();
            throw;
        }
    }

    public new class Resource : GraphNode.Resource
    {
        /// <summary>
        /// Holds the value slot for OutputNode.InputPort. It stays null until BindNodePortValues
        /// finds that port in ItemIndexMap.
        /// </summary>
        private ItemValue<object>? _inputPort_ItemValue;

        public object? InputPort
        {
            // Reads null both when the slot is unbound and when the bound value itself is null.
            get => _inputPort_ItemValue?.Value;
            set
            {
                // When the slot is unbound, a set is dropped without any error.
                if (_inputPort_ItemValue != null)
                    _inputPort_ItemValue.Value = value;
            }
        }

        /// <summary>
        /// Hides the base method with a version typed as OutputNode. The cast throws
        /// InvalidCastException if the original is some other node type.
        /// </summary>
        public new OutputNode GetOriginal() => (OutputNode)base.GetOriginal();

        public new OutputNode RequireOriginal() => (OutputNode)base.RequireOriginal();

        /// <summary>
        /// Connects the resource to the node's port values by index. Example: if ItemIndexMap maps
        /// the node's InputPort to 2, then ItemValues[2] is cast to ItemValue&lt;object&gt; and
        /// stored.
        /// </summary>
        public override void BindNodePortValues()
        {
            // The base binding runs first. The lookup below reads ItemIndexMap and ItemValues from
            // the base resource.
            base.BindNodePortValues();
            var original = RequireOriginal();
            // If the port is missing from the map, the field keeps whatever it held before; it is
            // not reset to null. If the entry is found but is not an ItemValue<object>, the cast
            // throws.
            if (ItemIndexMap.TryGetValue(original.InputPort, out int inputPortIndex))
                _inputPort_ItemValue = (ItemValue<object>)ItemValues[inputPortIndex];
        }

        /// <summary>
        /// Only delegates to the base. OutputNode adds no state of its own to reconcile beyond the
        /// port binding.
        /// </summary>
        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        /// <summary>
        /// Adds no cleanup of its own. The bound slot field is not cleared here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// This is an iterator, so nothing runs until the caller enumerates it. When T is exactly
    /// OutputNode, the sequence is empty; for any other T, including a subclass, every base
    /// property is yielded unchanged.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(OutputNode))
        {
            foreach (IProperty item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }
}

/// <summary>
/// Geometry node for RectGeometry built on GeometryNode&lt;RectGeometry&gt;. It follows the same
/// create, reconcile, dispose-on-failure pattern as OutputNode, and adds no ports or state of its
/// own.
/// </summary>
public sealed class RectGeometryNode : GeometryNode<RectGeometry>
{
    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        // Starts as true and is handed by ref to Reconcile. The result is not read after the call.
        bool versionBumped = true;
        try
        {
            res.Reconcile(this, context, ref versionBumped);
            return res;
        }
        catch
        {
            // Frees the partly reconciled resource before the exception leaves this method.
            res.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns an empty sequence when T is exactly RectGeometryNode and the base properties
    /// otherwise. Evaluation is deferred until enumeration.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(RectGeometryNode))
        {
            foreach (IProperty item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Resource for RectGeometryNode that inherits all behavior from
    /// GeometryNode&lt;RectGeometry&gt;.Resource. It only narrows the return types of the
    /// accessors.
    /// </summary>
    public new class Resource : GeometryNode<RectGeometry>.Resource
    {
        /// <summary>
        /// The cast throws InvalidCastException if the original node is not a RectGeometryNode.
        /// </summary>
        public new RectGeometryNode GetOriginal() => (RectGeometryNode)base.GetOriginal();

        public new RectGeometryNode RequireOriginal() => (RectGeometryNode)base.RequireOriginal();

        /// <summary>
        /// Delegates to the base geometry resource; there is no rectangle-specific state to update.
        /// </summary>
        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        /// <summary>
        /// No extra cleanup beyond the base resource.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}

/// <summary>
/// Geometry node for RoundedRectGeometry built on GeometryNode&lt;RoundedRectGeometry&gt;. It
/// mirrors RectGeometryNode member for member: same resource creation, same property filtering, and
/// a typed Resource with no state of its own.
/// </summary>
public sealed class RoundedRectGeometryNode : GeometryNode<RoundedRectGeometry>
{
    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        // Passed by ref into Reconcile. The value left after the call is discarded.
        bool versionBumped = true;
        try
        {
            res.Reconcile(this, context, ref versionBumped);
            return res;
        }
        catch
        {
            // Frees the partly built resource and rethrows the original exception unchanged.
            res.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Yields nothing when T is exactly RoundedRectGeometryNode; for any other T it yields the base
    /// properties.
    /// </summary>
    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(RoundedRectGeometryNode))
        {
            foreach (IProperty item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    public new class Resource : GeometryNode<RoundedRectGeometry>.Resource
    {
        /// <summary>
        /// Narrows the base result to RoundedRectGeometryNode. The cast throws if the original is
        /// another type.
        /// </summary>
        public new RoundedRectGeometryNode GetOriginal() => (RoundedRectGeometryNode)base.GetOriginal();

        public new RoundedRectGeometryNode RequireOriginal() => (RoundedRectGeometryNode)base.RequireOriginal();

        /// <summary>
        /// Delegates entirely to the GeometryNode&lt;RoundedRectGeometry&gt; resource.
        /// </summary>
        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        /// <summary>
        /// Only delegates to base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}

/*
 * Builds a video-generation request from a prompt and choice inputs, optionally starting from a
 * rasterized picture. The Resource binds the start frame and the three string choices.
 * BuildRequest checks the prompt and then copies those values into the base request.
 * ApplyRequestInputs writes the choices back onto the ports. Update sets the Video output after
 * the base update.
 */
using Galvolia.Composition;
using Galvolia.Graphics.Rendering;
using Galvolia.Media.Source;
using Galvolia.NodeGraph.Composition;
using Galvolia.NodeGraph.Generative;

namespace Galvolia.NodeGraph.Nodes.Generative;

/// <summary>
/// Makes a video from a prompt, starting from the connected picture when there is one.
/// </summary>
public class AiVideoGenerationNode : AiGenerativeNode
{
    public AiVideoGenerationNode()
    {
        Video = AddOutput<VideoSource>(nameof(Video), GenerativePortDisplays.Video);
        Prompt = AddPromptInput();
        StartFrame = AddInput<RenderNode>(nameof(StartFrame), GenerativePortDisplays.StartFrame);
        Model = AddChoiceInput(nameof(Model), GenerativePortDisplays.Model, GenerativeChoiceKind.Model);
        AspectRatio = AddChoiceInput(nameof(AspectRatio), GenerativePortDisplays.AspectRatio, GenerativeChoiceKind.AspectRatio);
        Resolution = AddChoiceInput(nameof(Resolution), GenerativePortDisplays.Resolution, GenerativeChoiceKind.Resolution);
        Duration = AddChoiceInput(nameof(Duration), GenerativePortDisplays.Duration, GenerativeChoiceKind.Duration);
        (Seed, SeedControl) = AddSeedInputs();
    }

    /// <summary>The chosen record's video itself, for nodes that take a whole video.</summary>
    public OutputPort<VideoSource> Video { get; }

    public InputPort<RenderNode> StartFrame { get; }

    public InputPort<string> AspectRatio { get; }

    public InputPort<string> Resolution { get; }

    public InputPort<string> Duration { get; }

    public override GenerativeOperation Operation => GenerativeOperation.VideoGeneration;

    public override Resource ToResource(CompositionContext context) => Reconciled(new Resource(), context);

    protected internal override GenerativeRequest BuildRequest(GraphNode.Resource resource, GraphCompositionContext context)
    {
        var r = (Resource)resource;
        GenerativeRequest request = CreateRequest(r);
        // A prompt is required even when a start frame is connected. A picture alone does not make
        // a valid request.
        if (request.Prompt.Length == 0)
            throw new InvalidOperationException("The prompt is empty.");

        return request with
        {
            AspectRatio = r.AspectRatio,
            Resolution = r.Resolution,
            Duration = r.Duration,
            Image = Rasterize(r.StartFrame, context),
        };
    }

    protected internal override void ApplyRequestInputs(GenerativeRequest request)
    {
        base.ApplyRequestInputs(request);
        ApplyInput(AspectRatio, request.AspectRatio ?? string.Empty);
        ApplyInput(Resolution, request.Resolution ?? string.Empty);
        // Duration is written back unconditionally, with null becoming an empty string. That is
        // the same value an unbound Duration reads as in the Resource.
        ApplyInput(Duration, request.Duration ?? string.Empty);
    }

    public new class Resource : AiGenerativeNode.Resource
    {
        private ItemValue<VideoSource>? _video_ItemValue;
        private ItemValue<RenderNode>? _startFrame_ItemValue;
        private ItemValue<string>? _aspectRatio_ItemValue;
        private ItemValue<string>? _resolution_ItemValue;
        /// <summary>
        /// Each of these fields is null until binding, and the getters below map null to null or to
        /// an empty string.
        /// </summary>
        private ItemValue<string>? _duration_ItemValue;

        public VideoSource? Video => _video_ItemValue?.Value;

        public RenderNode? StartFrame => _startFrame_ItemValue?.Value;

        public string AspectRatio => _aspectRatio_ItemValue?.Value ?? string.Empty;

        public string Resolution => _resolution_ItemValue?.Value ?? string.Empty;

        public string Duration => _duration_ItemValue?.Value ?? string.Empty;

        public new AiVideoGenerationNode GetOriginal() => (AiVideoGenerationNode)base.GetOriginal();

        public new AiVideoGenerationNode RequireOriginal() => (AiVideoGenerationNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            AiVideoGenerationNode node = RequireOriginal();
            _video_ItemValue = Bind<VideoSource>(node.Video);
            _startFrame_ItemValue = Bind<RenderNode>(node.StartFrame);
            _aspectRatio_ItemValue = Bind<string>(node.AspectRatio);
            _resolution_ItemValue = Bind<string>(node.Resolution);
            _duration_ItemValue = Bind<string>(node.Duration);
        }

        public override void Update(GraphCompositionContext context)
        {
            base.Update(context);
            SetVideoOutput(_video_ItemValue);
        }

        internal override string ComputeParameterFingerprint(int? seedOverride)
            => GenerativeRequest.ComputeFingerprint(GenerativeOperation.VideoGeneration, Model, AspectRatio, Resolution, Duration, seedOverride ?? RequestSeed);
    }
}

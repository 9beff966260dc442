/*
 * Builds a video-edit request in one of three modes: Edit, Extend or Motion. Every mode needs a
 * connected source video. Edit also needs a prompt, and Motion needs a character picture that
 * Rasterize can turn into a bitmap. The Resource exposes mode-gated views (ExtendDuration,
 * MotionOrientation, MotionQuality) that are null outside their mode. BuildRequest and the
 * fingerprint both read these views, so a setting that belongs to another mode changes neither the
 * request nor the fingerprint. ApplyRequestInputs writes back only the values a request actually
 * carries.
 */
using Galvolia.Composition;
using Galvolia.Graphics.Rendering;
using Galvolia.Media;
using Galvolia.Media.Source;
using Galvolia.NodeGraph.Composition;
using Galvolia.NodeGraph.Generative;

namespace Galvolia.NodeGraph.Nodes.Generative;

/// <summary>
/// Edits the connected video as the prompt says, extends it by the duration, or transfers its motion
/// to the connected character picture (framed as the video or as the picture, per the orientation).
/// </summary>
public class AiVideoEditNode : AiGenerativeNode
{
    public AiVideoEditNode()
    {
        Video = AddOutput<VideoSource>(nameof(Video), GenerativePortDisplays.Video);
        Mode = AddInput<AiVideoEditMode>(nameof(Mode), GenerativePortDisplays.Mode);
        Source = AddInput<VideoSource>(nameof(Source), GenerativePortDisplays.SourceVideo);
        CharacterImage = AddInput<RenderNode>(nameof(CharacterImage), GenerativePortDisplays.CharacterImage);
        Orientation = AddInput<AiMotionOrientation>(nameof(Orientation), GenerativePortDisplays.Orientation);
        Quality = AddInput<AiMotionQuality>(nameof(Quality), GenerativePortDisplays.Quality);
        Prompt = AddPromptInput();
        Model = AddChoiceInput(nameof(Model), GenerativePortDisplays.Model, GenerativeChoiceKind.Model);
        Resolution = AddChoiceInput(nameof(Resolution), GenerativePortDisplays.Resolution, GenerativeChoiceKind.Resolution);
        Duration = AddChoiceInput(nameof(Duration), GenerativePortDisplays.Duration, GenerativeChoiceKind.Duration);
        (Seed, SeedControl) = AddSeedInputs();
    }

    /// <summary>The chosen record's video itself, for nodes that take a whole video.</summary>
    public OutputPort<VideoSource> Video { get; }

    public InputPort<AiVideoEditMode> Mode { get; }

    public InputPort<VideoSource> Source { get; }

    /// <summary>The character that takes the source's motion (Motion only).</summary>
    public InputPort<RenderNode> CharacterImage { get; }

    /// <summary>Whether the motion result is framed as the source video or the character picture (Motion only).</summary>
    public InputPort<AiMotionOrientation> Orientation { get; }

    /// <summary>Motion only.</summary>
    public InputPort<AiMotionQuality> Quality { get; }

    public InputPort<string> Resolution { get; }

    /// <summary>How much an extension adds (Extend only).</summary>
    public InputPort<string> Duration { get; }

    public override GenerativeOperation Operation => GenerativeOperation.VideoEdit;

    public override Resource ToResource(CompositionContext context) => Reconciled(new Resource(), context);

    protected internal override GenerativeRequest BuildRequest(GraphNode.Resource resource, GraphCompositionContext context)
    {
        var r = (Resource)resource;
        // The source is checked first, so a missing video fails in every mode, even before the
        // prompt or the character picture is looked at.
        VideoSource source = r.Source ?? throw new InvalidOperationException("No source video is connected.");
        GenerativeRequest request = CreateRequest(r);
        Bitmap? character = null;
        // Only Motion needs the picture and only Edit needs a prompt. An Extend request with an
        // empty prompt therefore passes both checks.
        if (r.Mode == AiVideoEditMode.Motion)
        {
            // A null result from Rasterize stops Motion mode here. The bitmap is only produced in
            // this mode, so Image stays null for Edit and Extend.
            character = Rasterize(r.CharacterImage, context)
                ?? throw new InvalidOperationException("Motion transfer needs a character picture.");
        }
        else if (r.Mode == AiVideoEditMode.Edit && request.Prompt.Length == 0)
        {
            throw new InvalidOperationException("The prompt is empty.");
        }

        // Duration, MotionOrientation and MotionQuality come from the mode-gated properties. For
        // example, in Edit mode all three are null even if their inputs hold values.
        return request with
        {
            Resolution = r.Resolution,
            Duration = r.ExtendDuration,
            VideoEditMode = r.Mode,
            MotionOrientation = r.MotionOrientation,
            MotionQuality = r.MotionQuality,
            Image = character,
            Video = source,
        };
    }

    protected internal override void ApplyRequestInputs(GenerativeRequest request)
    {
        base.ApplyRequestInputs(request);
        // Resolution is always written back. Each nullable setting is applied only when present,
        // so an Edit request, whose Duration is null, leaves the Duration input as it was.
        ApplyInput(Resolution, request.Resolution ?? string.Empty);
        if (request.Duration is { } duration)
            ApplyInput(Duration, duration);
        if (request.VideoEditMode is { } mode)
            ApplyInput(Mode, mode);
        if (request.MotionOrientation is { } orientation)
            ApplyInput(Orientation, orientation);
        if (request.MotionQuality is { } quality)
            ApplyInput(Quality, quality);
    }

    public new class Resource : AiGenerativeNode.Resource
    {
        private ItemValue<VideoSource>? _video_ItemValue;
        private ItemValue<AiVideoEditMode>? _mode_ItemValue;
        private ItemValue<VideoSource>? _source_ItemValue;
        private ItemValue<RenderNode>? _characterImage_ItemValue;
        private ItemValue<AiMotionOrientation>? _orientation_ItemValue;
        private ItemValue<AiMotionQuality>? _quality_ItemValue;
        private ItemValue<string>? _resolution_ItemValue;
        private ItemValue<string>? _duration_ItemValue;

        public VideoSource? Video => _video_ItemValue?.Value;

        /// <summary>
        /// An unbound mode reads as the enum's default member, which the mode checks in
        /// BuildRequest compare against.
        /// </summary>
        public AiVideoEditMode Mode => _mode_ItemValue?.Value ?? default;

        public VideoSource? Source => _source_ItemValue?.Value;

        public RenderNode? CharacterImage => _characterImage_ItemValue?.Value;

        public AiMotionOrientation Orientation => _orientation_ItemValue?.Value ?? default;

        public AiMotionQuality Quality => _quality_ItemValue?.Value ?? default;

        public string Resolution => _resolution_ItemValue?.Value ?? string.Empty;

        public string Duration => _duration_ItemValue?.Value ?? string.Empty;

        // The settings that only one mode takes are left out of the others' requests.
        public string? ExtendDuration => Mode == AiVideoEditMode.Extend ? Duration : null;

        /// <summary>
        /// For example, in Extend mode ExtendDuration equals Duration while MotionOrientation and
        /// MotionQuality are null. In Motion mode the reverse holds.
        /// </summary>
        public AiMotionOrientation? MotionOrientation => Mode == AiVideoEditMode.Motion ? Orientation : null;

        public AiMotionQuality? MotionQuality => Mode == AiVideoEditMode.Motion ? Quality : null;

        public new AiVideoEditNode GetOriginal() => (AiVideoEditNode)base.GetOriginal();

        public new AiVideoEditNode RequireOriginal() => (AiVideoEditNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            AiVideoEditNode node = RequireOriginal();
            _video_ItemValue = Bind<VideoSource>(node.Video);
            _mode_ItemValue = Bind<AiVideoEditMode>(node.Mode);
            _source_ItemValue = Bind<VideoSource>(node.Source);
            _characterImage_ItemValue = Bind<RenderNode>(node.CharacterImage);
            _orientation_ItemValue = Bind<AiMotionOrientation>(node.Orientation);
            _quality_ItemValue = Bind<AiMotionQuality>(node.Quality);
            _resolution_ItemValue = Bind<string>(node.Resolution);
            _duration_ItemValue = Bind<string>(node.Duration);
        }

        public override void Update(GraphCompositionContext context)
        {
            // The base update runs first, and then the Video output is set from its bound item
            // value.
            base.Update(context);
            SetVideoOutput(_video_ItemValue);
        }

        /// <summary>
        /// Because the gated views are used, changing Duration while in Edit mode leaves the
        /// fingerprint unchanged. The source video, the character picture and the prompt are not
        /// among the values passed.
        /// </summary>
        internal override string ComputeParameterFingerprint(int? seedOverride)
            => GenerativeRequest.ComputeFingerprint(
                GenerativeOperation.VideoEdit, Model, Mode, MotionOrientation, MotionQuality, Resolution, ExtendDuration, seedOverride ?? RequestSeed);
    }
}

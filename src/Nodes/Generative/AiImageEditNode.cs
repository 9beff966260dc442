/*
 * Declares the ports of an image edit and builds a generation request from an evaluated Resource.
 * BuildRequest rasterizes the connected picture and starts from the shared request, which holds
 * the model, the trimmed prompt and the seed. It rejects a prompt-less Restyle or RemoveObject,
 * then adds the resolution, task, outpaint expansion and image. ApplyRequestInputs works the other
 * way, writing a request's values back onto the ports. The Resource exposes the expansion only for
 * an outpaint, so both the request and its fingerprint carry it only then.
 */
using Galvolia.Composition;
using Galvolia.Graphics.Rendering;
using Galvolia.Media;
using Galvolia.NodeGraph.Composition;
using Galvolia.NodeGraph.Generative;

namespace Galvolia.NodeGraph.Nodes.Generative;

/// <summary>
/// Edits the connected picture by one task: remove its background, upscale it (by the factor the
/// Resolution choice names), restyle it or remove an object as the prompt says, or paint beyond its
/// edges by the expansion.
/// </summary>
public class AiImageEditNode : AiGenerativeNode
{
    public AiImageEditNode()
    {
        Image = AddInput<RenderNode>(nameof(Image), GenerativePortDisplays.Image);
        EditTask = AddInput<AiImageEditTask>("Task", GenerativePortDisplays.Task);
        Expansion = AddInput<AiOutpaintExpansion>(nameof(Expansion), GenerativePortDisplays.Expansion);
        // The expansion starts at Percent25. The value is only used when the task is Outpaint.
        Expansion.Property!.SetValue(AiOutpaintExpansion.Percent25);
        Prompt = AddPromptInput();
        Model = AddChoiceInput(nameof(Model), GenerativePortDisplays.Model, GenerativeChoiceKind.Model);
        Resolution = AddChoiceInput(nameof(Resolution), GenerativePortDisplays.Resolution, GenerativeChoiceKind.Resolution);
        (Seed, SeedControl) = AddSeedInputs();
    }

    public InputPort<RenderNode> Image { get; }

    public InputPort<AiImageEditTask> EditTask { get; }

    /// <summary>How far an outpaint reaches beyond each edge, as a share of the picture's size.</summary>
    public InputPort<AiOutpaintExpansion> Expansion { get; }

    public InputPort<string> Resolution { get; }

    public override GenerativeOperation Operation => GenerativeOperation.ImageEdit;

    /// <summary>
    /// Reconciled handles the new Resource the same way ToResource does for every node in this set.
    /// </summary>
    public override Resource ToResource(CompositionContext context) => Reconciled(new Resource(), context);

    protected internal override GenerativeRequest BuildRequest(GraphNode.Resource resource, GraphCompositionContext context)
    {
        var r = (Resource)resource;
        // A null from Rasterize stops the build with an exception before any request is created.
        Bitmap image = Rasterize(r.Image, context) ?? throw new InvalidOperationException("No picture to edit is connected.");
        GenerativeRequest request = CreateRequest(r);
        // The prompt was already trimmed by CreateRequest, so a prompt made only of spaces counts
        // as empty. The "is ... or ..." pattern applies only to EditTask, so other tasks may run
        // without a prompt.
        if (request.Prompt.Length == 0 && r.EditTask is AiImageEditTask.Restyle or AiImageEditTask.RemoveObject)
            throw new InvalidOperationException($"{r.EditTask} needs a prompt.");

        // Returns a copy of the base request with these four fields replaced. OutpaintExpansion is
        // null for every task except Outpaint.
        return request with { Resolution = r.Resolution, EditTask = r.EditTask, OutpaintExpansion = r.OutpaintExpansion, Image = image };
    }

    protected internal override void ApplyRequestInputs(GenerativeRequest request)
    {
        base.ApplyRequestInputs(request);
        // A null resolution becomes an empty string. Task and expansion are written only when the
        // request carries them, and otherwise the ports keep their current values.
        ApplyInput(Resolution, request.Resolution ?? string.Empty);
        if (request.EditTask is { } task)
            ApplyInput(EditTask, task);
        if (request.OutpaintExpansion is { } expansion)
            ApplyInput(Expansion, expansion);
    }

    public new class Resource : AiGenerativeNode.Resource
    {
        private ItemValue<RenderNode>? _image_ItemValue;
        private ItemValue<AiImageEditTask>? _editTask_ItemValue;
        private ItemValue<AiOutpaintExpansion>? _expansion_ItemValue;
        private ItemValue<string>? _resolution_ItemValue;

        public RenderNode? Image => _image_ItemValue?.Value;

        /// <summary>
        /// Reads the enum's default value when the port is unbound.
        /// </summary>
        public AiImageEditTask EditTask => _editTask_ItemValue?.Value ?? default;

        public AiOutpaintExpansion Expansion => _expansion_ItemValue?.Value ?? default;

        /// <summary>The expansion when the task is an outpaint; no other task takes one.</summary>
        public AiOutpaintExpansion? OutpaintExpansion => EditTask == AiImageEditTask.Outpaint ? Expansion : null;

        public string Resolution => _resolution_ItemValue?.Value ?? string.Empty;

        public new AiImageEditNode GetOriginal() => (AiImageEditNode)base.GetOriginal();

        public new AiImageEditNode RequireOriginal() => (AiImageEditNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            AiImageEditNode node = RequireOriginal();
            _image_ItemValue = Bind<RenderNode>(node.Image);
            _editTask_ItemValue = Bind<AiImageEditTask>(node.EditTask);
            _expansion_ItemValue = Bind<AiOutpaintExpansion>(node.Expansion);
            _resolution_ItemValue = Bind<string>(node.Resolution);
        }

        /// <summary>
        /// Uses OutpaintExpansion, not Expansion, so changing the expansion under any other task
        /// leaves the fingerprint unchanged. A given seedOverride replaces RequestSeed in the
        /// fingerprint.
        /// </summary>
        internal override string ComputeParameterFingerprint(int? seedOverride)
            => GenerativeRequest.ComputeFingerprint(GenerativeOperation.ImageEdit, Model, EditTask, OutpaintExpansion, Resolution, seedOverride ?? RequestSeed);
    }
}

/*
 * Turns a prompt and several choice inputs into a picture-generation request. The constructor
 * registers the ports, and ToResource hands a fresh Resource to the base class's Reconciled.
 * During binding, the Resource picks up the aspect ratio, background and resolution values.
 * BuildRequest reads those values from the Resource and adds them to the base request.
 * ApplyRequestInputs does the reverse, writing a request's settings back onto the ports. The
 * fingerprint covers the operation, the model, the three choices and the seed.
 */
using Galvolia.Composition;
using Galvolia.NodeGraph.Composition;
using Galvolia.NodeGraph.Generative;

namespace Galvolia.NodeGraph.Nodes.Generative;

/// <summary>
/// Makes a picture from a prompt.
/// </summary>
public class AiImageGenerationNode : AiGenerativeNode
{
    public AiImageGenerationNode()
    {
        Prompt = AddPromptInput();
        Model = AddChoiceInput(nameof(Model), GenerativePortDisplays.Model, GenerativeChoiceKind.Model);
        AspectRatio = AddChoiceInput(nameof(AspectRatio), GenerativePortDisplays.AspectRatio, GenerativeChoiceKind.AspectRatio);
        Background = AddChoiceInput(nameof(Background), GenerativePortDisplays.Background, GenerativeChoiceKind.Background);
        Resolution = AddChoiceInput(nameof(Resolution), GenerativePortDisplays.Resolution, GenerativeChoiceKind.Resolution);
        (Seed, SeedControl) = AddSeedInputs();
    }

    public InputPort<string> AspectRatio { get; }

    public InputPort<string> Background { get; }

    public InputPort<string> Resolution { get; }

    public override GenerativeOperation Operation => GenerativeOperation.ImageGeneration;

    public override Resource ToResource(CompositionContext context) => Reconciled(new Resource(), context);

    protected internal override GenerativeRequest BuildRequest(GraphNode.Resource resource, GraphCompositionContext context)
    {
        var r = (Resource)resource;
        GenerativeRequest request = CreateRequest(r);
        // The prompt is checked after CreateRequest, so an empty prompt is rejected before any of
        // the choices are attached.
        if (request.Prompt.Length == 0)
            throw new InvalidOperationException("The prompt is empty.");

        // The `with` expression copies the base request and adds the three choices. An unset
        // choice arrives as an empty string, because the Resource getters fall back to
        // string.Empty.
        return request with { AspectRatio = r.AspectRatio, Background = r.Background, Resolution = r.Resolution };
    }

    protected internal override void ApplyRequestInputs(GenerativeRequest request)
    {
        base.ApplyRequestInputs(request);
        // A request with no aspect ratio sets the input to an empty string, the same value the
        // Resource reports for an unbound choice.
        ApplyInput(AspectRatio, request.AspectRatio ?? string.Empty);
        ApplyInput(Background, request.Background ?? string.Empty);
        ApplyInput(Resolution, request.Resolution ?? string.Empty);
    }

    public new class Resource : AiGenerativeNode.Resource
    {
        /// <summary>
        /// These fields stay null until BindNodePortValues runs, and until then the getters below
        /// return empty strings.
        /// </summary>
        private ItemValue<string>? _aspectRatio_ItemValue;
        private ItemValue<string>? _background_ItemValue;
        private ItemValue<string>? _resolution_ItemValue;

        public string AspectRatio => _aspectRatio_ItemValue?.Value ?? string.Empty;

        public string Background => _background_ItemValue?.Value ?? string.Empty;

        public string Resolution => _resolution_ItemValue?.Value ?? string.Empty;

        public new AiImageGenerationNode GetOriginal() => (AiImageGenerationNode)base.GetOriginal();

        public new AiImageGenerationNode RequireOriginal() => (AiImageGenerationNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            AiImageGenerationNode node = RequireOriginal();
            _aspectRatio_ItemValue = Bind<string>(node.AspectRatio);
            _background_ItemValue = Bind<string>(node.Background);
            _resolution_ItemValue = Bind<string>(node.Resolution);
        }

        internal override string ComputeParameterFingerprint(int? seedOverride)
            => GenerativeRequest.ComputeFingerprint(GenerativeOperation.ImageGeneration, Model, AspectRatio, Background, Resolution, seedOverride ?? RequestSeed);
    }
}

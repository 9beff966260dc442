using Galvolia.Composition;
using Galvolia.NodeGraph.Composition;
using Galvolia.NodeGraph.Generative;

namespace Galvolia.NodeGraph.Nodes.Generative;

/// <summary>
/// What the AI nodes share: a prompt, a model and a seed, set back from a request or a record
/// alike, and the fields every one of their requests carries.
/// </summary>
public abstract class AiGenerativeNode : SeededGenerativeNode, IPromptInputNode
{
    public InputPort<string> Prompt { get; private protected init; } = null!;

    public abstract override Resource ToResource(CompositionContext context);

    /// <summary>A multi-line prompt input, empty to start with.</summary>
    private protected InputPort<string> AddPromptInput()
    {
        InputPort<string> port = AddInput<string>(nameof(Prompt), GenerativePortDisplays.Prompt);
        port.Property!.SetValue(string.Empty);
        UseMultilineEditor(port);
        return port;
    }

    /// <summary>The seed ports, which every AI node adds last: a random seed, randomized after each run.</summary>
    private protected (InputPort<int> Seed, InputPort<GenerativeSeedControl> SeedControl) AddSeedInputs()
    {
        InputPort<int> seed = AddInput<int>(nameof(Seed), GenerativePortDisplays.Seed);
        seed.Property!.SetValue(Random.Shared.Next(MinSeed, MaxSeed));
        InputPort<GenerativeSeedControl> control = AddInput<GenerativeSeedControl>(nameof(SeedControl), GenerativePortDisplays.SeedControl);
        control.Property!.SetValue(GenerativeSeedControl.Randomize);
        return (seed, control);
    }

    /// <summary>A request with the model, the trimmed prompt and the seed of the evaluated node.</summary>
    private protected GenerativeRequest CreateRequest(Resource resource) => new()
    {
        Operation = Operation,
        ModelId = resource.Model,
        Prompt = resource.Prompt.Trim(),
        Seed = resource.RequestSeed,
        ParameterFingerprint = resource.ComputeParameterFingerprint(),
    };

    protected internal override void ApplyRequestInputs(GenerativeRequest request)
    {
        base.ApplyRequestInputs(request);
        ApplyInput(Prompt, request.Prompt);
        ApplyInput(Model, request.ModelId);
    }

    protected internal override void ApplyRecordInputs(GenerationRecord record)
    {
        base.ApplyRecordInputs(record);
        ApplyInput(Model, record.ModelId.Value ?? string.Empty);
    }

    public abstract new class Resource : SeededGenerativeNode.Resource
    {
        private ItemValue<string>? _prompt_ItemValue;

        public string Prompt => _prompt_ItemValue?.Value ?? string.Empty;

        public new AiGenerativeNode GetOriginal() => (AiGenerativeNode)base.GetOriginal();

        public new AiGenerativeNode RequireOriginal() => (AiGenerativeNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            _prompt_ItemValue = Bind<string>(RequireOriginal().Prompt);
        }
    }
}

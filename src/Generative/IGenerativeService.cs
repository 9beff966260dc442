namespace Galvolia.NodeGraph.Generative;

/// <summary>
/// The generation service: it lists its models per operation and answers a request with media
/// files. The host hands it to <see cref="GenerativeNode.RunAsync"/>.
/// </summary>
public interface IGenerativeService : IGenerativeModelCatalog
{
    Task<GenerativeResult> GenerateAsync(GenerativeRequest request, CancellationToken cancellationToken);
}

/*
 * Asynchronously lists model information for an operation named by a string, with cancellation
 * support.
 */
namespace Galvolia.NodeGraph.Generative;

public interface IGenerativeModelCatalog
{
    Task<IReadOnlyList<GenerativeModelInfo>> GetModelsAsync(string operationId, CancellationToken cancellationToken);
}

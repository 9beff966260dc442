/*
 * Request with an optional seed that produces a request for a given seed and parameter
 * fingerprint.
 */
namespace Galvolia.NodeGraph.Generative;

internal interface ISeededGenerativeRequest
{
    int? Seed { get; }

    GenerativeRequest WithSeed(int seed, string parameterFingerprint);
}

/*
 * Prompt store kept per operation: it reads entries, records prompts, and saves named templates,
 * returning a string on save.
 */
namespace Galvolia.NodeGraph.Generative;

public interface IGenerativePromptLibrary
{
    IReadOnlyList<GenerativePromptEntry> GetEntries(GenerativeOperation operation);

    void Record(GenerativeOperation operation, string prompt);

    string SaveTemplate(GenerativeOperation operation, string name, string prompt);
}

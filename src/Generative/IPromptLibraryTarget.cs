/*
 * Exposes its prompt operation, composes a prompt, and reports whether it can apply one.
 */
namespace Galvolia.NodeGraph.Generative;

public interface IPromptLibraryTarget
{
    GenerativeOperation PromptOperation { get; }

    bool CanApplyPrompt { get; }

    string ComposePrompt();

    void ApplyPrompt(string prompt);
}

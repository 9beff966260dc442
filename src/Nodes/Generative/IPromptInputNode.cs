using Galvolia.NodeGraph.Generative;

namespace Galvolia.NodeGraph.Nodes.Generative;

// Generative node exposing a prompt input port
internal interface IPromptInputNode : IPromptLibraryTarget
{
    GenerativeOperation Operation { get; }
    InputPort<string> Prompt { get; }

    GenerativeOperation IPromptLibraryTarget.PromptOperation => Operation;

    // Connected prompt input wins over local port value
    bool IPromptLibraryTarget.CanApplyPrompt => Prompt.Connection.Value.IsNull;

    /// <summary>
    /// Returns the trimmed local value, or an empty string when the port has no property or the
    /// value is null.
    /// </summary>
    string IPromptLibraryTarget.ComposePrompt() => Prompt.Property?.GetValue()?.Trim() ?? string.Empty;

    void IPromptLibraryTarget.ApplyPrompt(string prompt) => Prompt.Property?.SetValue(prompt);
}

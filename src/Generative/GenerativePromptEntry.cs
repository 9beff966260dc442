namespace Galvolia.NodeGraph.Generative;

/// <summary>
/// A prompt kept by the host's prompt library: one used in a run (history) or one saved under a
/// name (template).
/// </summary>
/// <param name="Id">The library's key for the entry; SaveTemplate returns it.</param>
public sealed record GenerativePromptEntry(string Id, string Name, string Prompt, bool IsTemplate);

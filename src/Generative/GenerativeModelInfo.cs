namespace Galvolia.NodeGraph.Generative;

/// <summary>
/// A model the generation service offers for one operation, with the values it takes for each
/// choice. An empty list means the model has no such setting.
/// </summary>
public sealed record GenerativeModelInfo(string Id, string DisplayName)
{
    public IReadOnlyList<string> AspectRatios { get; init; } = [];

    public IReadOnlyList<string> Backgrounds { get; init; } = [];

    public IReadOnlyList<string> Resolutions { get; init; } = [];

    public IReadOnlyList<string> Durations { get; init; } = [];

    public IReadOnlyList<string> GetChoices(GenerativeChoiceKind kind) => kind switch
    {
        GenerativeChoiceKind.Model => [Id],
        GenerativeChoiceKind.AspectRatio => AspectRatios,
        GenerativeChoiceKind.Background => Backgrounds,
        GenerativeChoiceKind.Resolution => Resolutions,
        GenerativeChoiceKind.Duration => Durations,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// The string id under which the service lists the models of an operation
    /// (<see cref="IGenerativeModelCatalog.GetModelsAsync"/>).
    /// </summary>
    public static string GetOperationId(GenerativeOperation operation) => operation switch
    {
        GenerativeOperation.ImageGeneration => "image-generation",
        GenerativeOperation.ImageEdit => "image-edit",
        GenerativeOperation.VideoGeneration => "video-generation",
        GenerativeOperation.VideoEdit => "video-edit",
        _ => throw new ArgumentOutOfRangeException(nameof(operation)),
    };
}

namespace Galvolia.Composition;

/// <summary>
/// What a resource is built for; graph evaluation derives its own context from it.
/// </summary>
public class CompositionContext
{
}

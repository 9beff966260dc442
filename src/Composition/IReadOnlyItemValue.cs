/*
 * Typed read-only item values, a delegate that receives a typed value from an item value, and the
 * outcomes of propagation.
 */
namespace Galvolia.NodeGraph.Composition;

public delegate bool ItemValueReceiver<T>(IItemValue source, out T received);

public interface IReadOnlyItemValue<out T> : IItemValue
{
    T GetValue();
}

public enum PropagateResult
{
    Success,
    Converted,
    Failed,
}

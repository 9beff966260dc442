/*
 * Input port whose value can be copied in from an item value.
 */
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph;

public interface IEnginePropertyBackedInputPort
{
    void CopyFrom(IItemValue itemValue);
}

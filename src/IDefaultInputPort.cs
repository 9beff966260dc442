/*
 * Input port that accepts a property adapter passed as an untyped object.
 */
namespace Galvolia.NodeGraph;

internal interface IDefaultInputPort : IInputPort
{
    public void SetPropertyAdapter(object property);
}

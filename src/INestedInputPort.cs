/*
 * Input port that reaches a property through a path of names under a root member. It is bound to
 * an owner's property and can later be unbound.
 */
using System.ComponentModel.DataAnnotations;

using Galvolia.Engine;
using Galvolia.Extensibility;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph;

public interface INestedInputPort : IInputPort, IEnginePropertyBackedInputPort
{
    Reference<NodeMember> RootMember { get; }

    IReadOnlyList<string> PropertyPath { get; }

    void Bind(EngineObject owner, IProperty property);

    void Unbind();
}

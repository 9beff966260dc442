// Stands in for the loop step of ShaderLoopNode.cs while Nodes/Shaders is out of the build.
namespace Galvolia.NodeGraph.Nodes.Shaders;

internal readonly record struct ShaderLoopStep(int Index, int Count, double Time, double Delta);

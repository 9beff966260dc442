/*
 * Gives expressions the argument list, the current time, PI and E, range remapping, and seeded
 * random numbers. Each Random call builds a new generator, so the same seed always gives the same
 * value.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

using Galvolia.Engine.Expressions;
using Galvolia.ProjectSystem;

namespace Galvolia.NodeGraph.Nodes.Utilities;

public partial class ExpressionNodeGlobals(List<object?> args, double time)
{
    public List<object?> args { get; } = args;

    public double Time { get; } = time;

    public double PI => Math.PI;

    public double E => Math.E;

    public T Remap<T>(T value, T fromMin, T fromMax, T toMin, T toMax)
        where T : IFloatingPointIeee754<T>
    {
        return Lerp(toMin, toMax, InverseLerp(fromMin, fromMax, value));
    }

    public double Random(int seed)
    {
        return new Random(seed).NextDouble();
    }

    public double Random(int seed, double min, double max)
    {
        return min + new Random(seed).NextDouble() * (max - min);
    }

    /// <summary>
    /// The seed is Time in milliseconds, truncated. Time 1.2345 gives seed 1234, so calls within
    /// the same millisecond repeat their value.
    /// </summary>
    public double FrameRandom() => Random((int)(Time * 1000));

    public double FrameRandom(double min, double max) => Random((int)(Time * 1000), min, max);
}

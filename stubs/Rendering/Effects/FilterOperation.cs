// Stand-in for the renderer: one recorded filter step. No GPU; only ColorMap is drawn in software.
using System.Numerics;

namespace Galvolia.Graphics.Filter;

// Name is the effect's type name; Parameters its property values when it was applied.
public sealed record FilterOperation(string Name, IReadOnlyDictionary<string, object?> Parameters, Func<Vector4, Vector4>? ColorMap = null);

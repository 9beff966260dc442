// Stand-in for the renderer: effects written as scripts. No GPU and no script host; the code is
// kept as a parameter and the software preview draws the input unchanged.
namespace Galvolia.Graphics.Effects;

public sealed class CSharpScriptEffect : FilterEffect { public IProperty<string> Code { get; } = Property.CreateValue(string.Empty); }
public sealed class SKSLScriptEffect : FilterEffect { public IProperty<string> Code { get; } = Property.CreateValue(string.Empty); }
public sealed class GLSLScriptEffect : FilterEffect { public IProperty<string> Code { get; } = Property.CreateValue(string.Empty); }

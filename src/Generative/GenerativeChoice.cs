namespace Galvolia.NodeGraph.Generative;

/// <summary>
/// ノードプロパティが採用している Engine の選択肢。
/// </summary>
/// <param name="Node">この選択肢を保持しているノード。</param>
/// <param name="Kind">使われている Engine の種類。</param>
public sealed record GenerativeChoice(GenerativeNode Node, GenerativeChoiceKind Kind);

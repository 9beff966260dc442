using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Galvolia.Extensibility;

namespace Galvolia.NodeGraph.Generative;

/// <summary>
/// ノードプロパティごとの Engine 選択肢 (<see cref="GenerativeChoice"/>) を関連付けて保持するレジストリ。
/// キーは <see cref="IPropertyAdapter"/> 参照。
/// </summary>
public static class GenerativeChoices
{
    /// <summary>
    /// The table compares keys by reference and does not keep an adapter alive. Its entry
    /// disappears once the adapter is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<IPropertyAdapter, GenerativeChoice> s_choices = new();

    /// <summary>アダプターに Engine 選択肢を登録する。</summary>
    public static void Register(IPropertyAdapter adapter, GenerativeChoice choice)
    {
        // Registering again for the same adapter replaces the earlier choice.
        s_choices.AddOrUpdate(adapter, choice);
    }

    /// <summary>アダプターに登録された Engine 選択肢を取得する。</summary>
    public static bool TryGet(IPropertyAdapter adapter, [NotNullWhen(true)] out GenerativeChoice? choice)
    {
        return s_choices.TryGetValue(adapter, out choice);
    }
}

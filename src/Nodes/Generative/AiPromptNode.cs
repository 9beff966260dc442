/*
 * Copies the Prompt input, trimmed, to the Text output each time its Resource updates. The Target
 * input is only read through Operation, which reports the operation this prompt is meant for.
 * ToResource reconciles a new Resource, and if that fails it disposes the Resource and rethrows.
 * BindNodePortValues finds each port's item value through ItemIndexMap.
 */
using Galvolia.Composition;
using Galvolia.NodeGraph.Composition;
using Galvolia.NodeGraph.Generative;

namespace Galvolia.NodeGraph.Nodes.Generative;

/// <summary>
/// Holds a prompt to feed into the prompt inputs of AI nodes, so that several share one text. It
/// calls no service; Target says whose prompt library its prompt belongs to.
/// </summary>
public class AiPromptNode : GraphNode, IPromptInputNode
{
    public AiPromptNode()
    {
        Text = AddOutput<string>(nameof(Text), GenerativePortDisplays.Text);
        Prompt = AddInput<string>(nameof(Prompt), GenerativePortDisplays.Prompt);
        // The prompt starts as an empty string rather than null, so Trim in Update always has a
        // string to work on.
        Prompt.Property!.SetValue(string.Empty);
        UseMultilineEditor(Prompt);
        Target = AddInput<GenerativeOperation>(nameof(Target), GenerativePortDisplays.Operation);
    }

    /// <summary>The prompt, trimmed.</summary>
    public OutputPort<string> Text { get; }

    public InputPort<string> Prompt { get; }

    public InputPort<GenerativeOperation> Target { get; }

    /// <summary>
    /// When Target has no property, Operation falls back to the enum's default member.
    /// </summary>
    public GenerativeOperation Operation => Target.Property?.GetValue() ?? default;

    public override Resource ToResource(CompositionContext context)
    {
        var res = new Resource();
        bool versionBumped = true;
        try
        {
            res.Reconcile(this, context, ref versionBumped);
            return res;
        }
        catch
        {
            res.Dispose();
            throw;
        }
    }

    public new class Resource : GraphNode.Resource
    {
        private ItemValue<string>? _text_ItemValue;
        private ItemValue<string>? _prompt_ItemValue;

        public string Text => _text_ItemValue?.Value ?? string.Empty;

        public string Prompt => _prompt_ItemValue?.Value ?? string.Empty;

        public new AiPromptNode GetOriginal() => (AiPromptNode)base.GetOriginal();

        public new AiPromptNode RequireOriginal() => (AiPromptNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            AiPromptNode node = RequireOriginal();
            // A port missing from the map leaves its field null. In that case Text reads as empty
            // and Update writes nothing.
            if (ItemIndexMap.TryGetValue(node.Text, out int textIndex))
                _text_ItemValue = (ItemValue<string>)ItemValues[textIndex];
            if (ItemIndexMap.TryGetValue(node.Prompt, out int promptIndex))
                _prompt_ItemValue = (ItemValue<string>)ItemValues[promptIndex];
        }

        public override void Update(GraphCompositionContext context)
        {
            // For example, a prompt of "  a red fox \n" gives the Text output "a red fox".
            if (_text_ItemValue != null)
                _text_ItemValue.Value = Prompt.Trim();
        }
    }
}

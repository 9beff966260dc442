/*
 * A group node whose inner graph runs repeatedly over steps that subclasses supply. The
 * constructor seeds the group with input, output and info nodes, each with an Image port. On
 * Update, outer inputs are copied into a boundary array. Each step evaluates the inner graph with
 * its own time and step record, and connected outputs feed back into the boundary for the next
 * step. Shader values seen after each step are collected as prerequisites. Afterwards, paired
 * outputs are wrapped with After so those values get recorded, and extra outputs come from the
 * last step.
 */
using Galvolia.Collections;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.Graphics.Rendering;
using Galvolia.Editor;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.Media;
using Galvolia.Media.Source;
using Galvolia.NodeGraph.Composition;
using Galvolia.NodeGraph.Editors;
using Galvolia.NodeGraph.Nodes.Group;
using Galvolia.Serialization;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// One iteration, exposed to the inner graph through the composition context's LoopStep.
/// </summary>
internal readonly record struct ShaderLoopStep(int Index, int Count, double Time, double Delta);

public abstract partial class ShaderLoopNode : GroupNode, IShaderPictureOwner
{
    private ShaderErrorReports? _errors;

    public abstract override Resource ToResource(CompositionContext context);

    protected ShaderLoopNode()
    {
        var input = new ShaderLoopInput();
        var output = new ShaderLoopOutput();
        var info = new ShaderLoopInfoNode();
        var imageInput = new GroupInput.GroupInputPort<ShaderGraphValue<ShaderImage>>
        {
            Name = { Value = "Image" },
            Display = { Value = ShaderPortDisplays.Get("Image") },
        };
        var imageOutput = new GroupOutput.GroupOutputPort<ShaderGraphValue<ShaderImage>>
        {
            Name = { Value = "Image" },
            Display = { Value = ShaderPortDisplays.Get("Image") },
        };
        input.Items.Add(imageInput);
        output.Items.Add(imageOutput);
        Group.Value.Nodes.Add(input);
        Group.Value.Nodes.Add(output);
        Group.Value.Nodes.Add(info);
        input.Position.Value = (20, 20);
        info.Position.Value = (20, 200);
        output.Position.Value = (360, 20);
        MirrorBoundaryPorts();
    }

    public NodeMonitor<string> Error { get; private protected set; } = null!;

    /// <summary>
    /// Created on first use, so it wraps whichever Error monitor has been assigned by then.
    /// </summary>
    private ShaderErrorReports Errors => _errors ??= new(Error);

    void IShaderPictureOwner.ReportPictureFailure(object picture, string message)
        => Errors.ReportPicture(picture, message);

    void IShaderPictureOwner.WithdrawPictureFailure(object picture)
        => Errors.WithdrawPicture(picture);

    public override void Deserialize(ICoreSerializationContext context)
    {
        // Leading items are dropped until only FixedPortCount remain before the base reads
        // serialized state; for example, with 5 items and 3 fixed, the first two are removed.
        int excess = Items.Count - FixedPortCount;
        if (excess > 0)
            Items.RemoveRange(0, excess);

        base.Deserialize(context);
    }

    public abstract class Resource : GroupNode.Resource
    {
        /// <summary>
        /// Limit checked by IsTooMany; TooManySteps formats a message with the offending count and
        /// this limit.
        /// </summary>
        private const int MaximumSteps = 100_000;

        private protected virtual ShaderLoopStep[] GetSteps(GraphCompositionContext context, out string? error)
        {
            // The default yields no steps, so Update skips the loop and paired outputs receive the
            // inputs unchanged.
            error = null;
            return [];
        }

        private protected static string TooManySteps(long count)
            => string.Format(NodeGraphStrings.ShaderError_TooManySteps, count, MaximumSteps);

        private protected static bool IsTooMany(long count) => count > MaximumSteps;

        public override void Update(GraphCompositionContext context)
        {
            var node = RequireOriginal();
            GraphSnapshot? snapshot = InnerSnapshot;
            // Without an inner snapshot nothing is evaluated and the outputs keep their previous
            // values.
            if (snapshot == null)
                return;

            GraphGroup group = node.Group.Value;
            snapshot.Build(group, context);

            GroupInput? input = group.Input.Value;
            GroupOutput? output = group.Output.Value;
            int inputCount = input?.Items.Count ?? 0;
            int outputCount = output?.Items.Count ?? 0;

            var outerBoundary = new IItemValue[inputCount];
            for (int i = 0; i < inputCount; i++)
            {
                outerBoundary[i] = input!.Items[i].CreateItemValue();
                // ItemValues lists outputs first and inputs after them, so input i sits at
                // outputCount + i; with 2 outputs, input 0 is at index 2.
                outerBoundary[i].PropagateFrom(ItemValues[outputCount + i]);
            }

            ShaderLoopStep[] steps = GetSteps(context, out string? failure);
            // The failure, possibly null, is handed to the error reports on every update.
            node.Errors.ReportOwn(failure);

            try
            {
                var prerequisites = new List<IShaderGraphValue>();
                if (steps != null && steps.Length > 0)
                {
                    int inputIndex = snapshot.FindSlotIndex(input);
                    int outputIndex = snapshot.FindSlotIndex(output);
                    if (snapshot.GetResource(inputIndex) is GroupInput.Resource inputResource)
                        inputResource.OuterInputValues = outerBoundary;

                    // A separate context keeps per-step Time and LoopStep off the caller's context
                    // while copying its resource-sharing flag and conditions.
                    var innerContext = new GraphCompositionContext(context.Time)
                    {
                        DisableResourceShare = context.DisableResourceShare,
                        Conditions = context.Conditions,
                    };
                    foreach (ShaderLoopStep step in steps)
                    {
                        innerContext.Time = StepTime(node, context, step);
                        innerContext.LoopStep = step;
                        snapshot.Evaluate(innerContext);
                        // Only the first min(inputs, outputs) ports loop back, output i feeding
                        // input i; an unconnected output leaves that input's previous value in
                        // place.
                        for (int i = 0; i < Math.Min(inputCount, outputCount); i++)
                        {
                            if (!snapshot.HasInputConnection(outputIndex, i))
                                continue;

                            IItemValue? value = snapshot.GetItemValue(outputIndex, i);
                            if (value != null)
                                outerBoundary[i].PropagateFrom(value);
                        }

                        // Collected after every step, so the list gains up to inputCount entries
                        // per step.
                        foreach (IItemValue item in outerBoundary)
                        {
                            if (item.GetBoxed() is IShaderGraphValue value)
                                prerequisites.Add(value);
                        }
                    }

                    // Outputs beyond the paired ones take their value only from the final step's
                    // evaluation.
                    for (int i = Math.Min(inputCount, outputCount); i < outputCount; i++)
                    {
                        IItemValue? value = snapshot.GetItemValue(outputIndex, i);
                        if (value != null)
                            ItemValues[i].PropagateFrom(value);
                    }
                }

                // Paired outputs publish the final boundary; a shader value is wrapped with After
                // when prerequisites exist, so every collected per-step value is recorded before
                // it.
                for (int i = 0; i < Math.Min(inputCount, outputCount); i++)
                {
                    IItemValue destination = ItemValues[i];
                    IShaderGraphValue? value =
                        outerBoundary[i].GetBoxed() as IShaderGraphValue;
                    destination.PropagateFrom(
                        value is null || prerequisites.Count == 0
                            ? outerBoundary[i] : new ItemValue<object>
                            {
                                Value = value.After(prerequisites),
                            });
                }
            }
            finally
            {
                // Boundary values are disposed whether or not the loop throws.
                foreach (IItemValue item in outerBoundary)
                    item.Dispose();
            }
        }

        private protected virtual MediaTime StepTime(
            ShaderLoopNode node, GraphCompositionContext context, ShaderLoopStep step)
            => context.Time;

        public new ShaderLoopNode GetOriginal() => (ShaderLoopNode)base.GetOriginal();

        public new ShaderLoopNode RequireOriginal() => (ShaderLoopNode)base.RequireOriginal();

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}

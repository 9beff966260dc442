using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Numerics;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;
using Galvolia.Validation;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace Galvolia.NodeGraph.Nodes.Utilities;

/// <summary>
/// Evaluates a C# expression (or a script whose last line is an expression) at every evaluation
/// and outputs its result. The script sees the members of <see cref="ExpressionNodeGlobals"/>:
/// <c>args</c>, the values connected to Arguments in the order of their connections, <c>Time</c> in
/// seconds, and helpers such as Remap, Lerp and Random; the namespaces System, System.Linq,
/// System.Collections.Generic, System.Numerics, Galvolia.Graphics and Galvolia.Media are imported,
/// and so are the members of System.Math (Sin, Abs, Clamp...). For example,
/// <c>Convert.ToDouble(args[0]) * 2 + Time</c> with 3 connected gives 7.5 at 1.5 s.
/// A text that does not compile, or that throws, outputs null and shows the reason on Error.
/// </summary>
public class ExpressionNode : GraphNode
{
    internal const string DefaultExpression = "Time";

    private static Attribute[]? s_expressionAttributes;

    private static IValidator? s_expressionValidator;

    public ExpressionNode()
    {
        // Scanning first gives Expression its name and attributes before it becomes an input.
        ScanProperties<ExpressionNode>();
        Output = AddOutput<object>(nameof(Output), NodePortDisplays.Output);
        ExpressionInput = AddInput(this, Expression);
        UseMultilineEditor(ExpressionInput);
        Arguments = AddListInput<object>(nameof(Arguments), NodePortDisplays.Arguments);
        Error = AddTextMonitor(nameof(Error), NodePortDisplays.Error);
    }

    public override double EditorWidth => 300;

    [DataType("Code")]
    [Display(Name = "Expression")]
    public IProperty<string> Expression { get; } = new ValueOnlyProperty<string>(DefaultExpression);

    public OutputPort<object> Output { get; }

    /// <summary>
    /// The port that edits Expression; a string connected to it replaces the text.
    /// </summary>
    public InputPort<string> ExpressionInput { get; }

    public ListInputPort<object> Arguments { get; }

    /// <summary>
    /// The compile or run error of the last evaluation; null when it worked.
    /// </summary>
    public NodeMonitor<string> Error { get; }

    /// <summary>
    /// If Reconcile throws, the resource is disposed before rethrowing.
    /// </summary>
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

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) == typeof(ExpressionNode))
        {
            s_expressionAttributes ??= [new DataTypeAttribute("Code"), NodePortDisplays.Expression];
            s_expressionValidator ??= Expression.CreateValidator(s_expressionAttributes);
            Expression.SetValidator(s_expressionValidator);
            Expression.SetAttributes(nameof(Expression), s_expressionAttributes);
            Expression.SetOwnerObject(this);
            yield return Expression;
        }
        else
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        private ItemValue<object>? _output_ItemValue;
        private ItemValue<string>? _expression_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            ExpressionNode original = RequireOriginal();
            List<object?> args = context.CollectListInputValues(original.Arguments)!;
            (object? result, string? error) = ExpressionScripts.Run(Expression ?? "", new ExpressionNodeGlobals(args, context.Time.ToSeconds()));
            Output = result;

            // Written only when it changes, so that a monitor is not told of every frame; a success
            // clears an earlier error.
            if (original.Error.Value != error)
            {
                original.Error.Value = error!;
            }
        }

        /// <summary>
        /// While unbound, reads return null and writes are dropped.
        /// </summary>
        public object? Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue != null) _output_ItemValue.Value = value!;
            }
        }

        public string? Expression
        {
            get => _expression_ItemValue?.Value;
            set
            {
                if (_expression_ItemValue != null) _expression_ItemValue.Value = value!;
            }
        }

        public new ExpressionNode GetOriginal() => (ExpressionNode)base.GetOriginal();

        public new ExpressionNode RequireOriginal() => (ExpressionNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            ExpressionNode original = RequireOriginal();
            if (ItemIndexMap.TryGetValue(original.Output, out int outputIndex)) _output_ItemValue = (ItemValue<object>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(original.ExpressionInput, out int expressionIndex)) _expression_ItemValue = (ItemValue<string>)ItemValues[expressionIndex];
        }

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

/// <summary>
/// Compiles expression texts with Roslyn's scripting and keeps each compiled text, shared by all
/// nodes, so that a text is compiled once and not at every frame (a failure is kept too).
/// </summary>
internal static class ExpressionScripts
{
    // Every compiled text loads an assembly that stays loaded; the cache is emptied when it grows
    // past this many texts, so that typing does not keep every draft.
    private const int MaxCachedTexts = 256;

    private static readonly ConcurrentDictionary<string, Lazy<Compiled>> s_cache = new();

    private static readonly ScriptOptions s_options = ScriptOptions.Default
        .WithReferences(
            typeof(object).Assembly,
            typeof(Enumerable).Assembly,
            typeof(Vector2).Assembly,
            typeof(ExpressionNodeGlobals).Assembly)
        .WithImports(
            "System",
            "System.Collections.Generic",
            "System.Linq",
            "System.Numerics",
            "System.Math",
            "Galvolia.Graphics",
            "Galvolia.Media")
        .WithOptimizationLevel(OptimizationLevel.Release);

    private sealed record Compiled(ScriptRunner<object>? Runner, string? Error);

    /// <summary>
    /// The value of the text with these globals, or null and the reason it failed to compile or run.
    /// </summary>
    public static (object? Result, string? Error) Run(string text, ExpressionNodeGlobals globals)
    {
        Compiled compiled = GetOrCompile(text);
        if (compiled.Runner == null)
            return (null, compiled.Error);

        try
        {
            return (compiled.Runner(globals).GetAwaiter().GetResult(), null);
        }
        catch (Exception ex)
        {
            return (null, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static Compiled GetOrCompile(string text)
    {
        if (s_cache.TryGetValue(text, out Lazy<Compiled>? cached))
            return cached.Value;

        if (s_cache.Count >= MaxCachedTexts)
            s_cache.Clear();

        return s_cache.GetOrAdd(text, t => new Lazy<Compiled>(() => Compile(t))).Value;
    }

    private static Compiled Compile(string text)
    {
        try
        {
            Script<object> script = CSharpScript.Create<object>(text, s_options, typeof(ExpressionNodeGlobals));
            Diagnostic[] errors = script.Compile().Where(d => d.Severity == DiagnosticSeverity.Error).ToArray();
            if (errors.Length > 0)
                return new Compiled(null, string.Join(Environment.NewLine, errors.Select(d => d.ToString())));

            return new Compiled(script.CreateDelegate(), null);
        }
        catch (Exception ex)
        {
            return new Compiled(null, $"{ex.GetType().Name}: {ex.Message}");
        }
    }
}

public partial class ExpressionNodeGlobals
{
    /// <summary>
    /// The value that lies the fraction t of the way from a to b: Lerp(0.0, 100.0, 0.5) is 50. A t
    /// outside 0 to 1 extrapolates.
    /// </summary>
    public T Lerp<T>(T a, T b, T t)
        where T : IFloatingPointIeee754<T>
    {
        return T.Lerp(a, b, t);
    }

    /// <summary>
    /// The fraction of the way from a to b at which value lies: InverseLerp(0.0, 10.0, 5.0) is 0.5.
    /// When a equals b there is no way to go, and the result is 0.
    /// </summary>
    public T InverseLerp<T>(T a, T b, T value)
        where T : IFloatingPointIeee754<T>
    {
        T range = b - a;
        return range == T.Zero ? T.Zero : (value - a) / range;
    }
}

/*
 * A loop node that replays fixed-interval steps from a reset time up to a current time. The
 * current time comes from the Time input when that value is IConvertible; otherwise it is the
 * seconds since the node's Start. StepsPerSecond (default 60) sets the interval, and ResetTime
 * sets the starting point. GetSteps validates these values and converts them to TimeSpan. It sizes
 * the step array with ShaderGraphBuilder.CountReplaySteps and fills it from
 * ShaderGraphBuilder.ReplaySteps. StepTime places each step at Start plus its own time.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.NodeGraph.Composition;
using Galvolia.Serialization;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderReplayNode : ShaderLoopNode
{
    public ShaderReplayNode()
    {
        Time = AddInput<object?>("Time", NodePortDisplays.Time);
        StepsPerSecond = AddInput<double>("StepsPerSecond", ShaderPortDisplays.Get(nameof(StepsPerSecond)));
        // At the default of 60, the interval is 1/60 s.
        StepsPerSecond.Property?.SetValue(60);
        ResetTime = AddInput<double>("ResetTime", ShaderPortDisplays.Get(nameof(ResetTime)));
        Error = AddTextMonitor("Error", NodePortDisplays.Error);
    }

    public InputPort<object?> Time { get; }

    public InputPort<double> StepsPerSecond { get; }

    public InputPort<double> ResetTime { get; }

    private protected override int FixedPortCount => 4;

    public override Resource ToResource(CompositionContext context)
    {
        Resource resource = new();
        bool versionBumped = true;

        try
        {
            resource.Reconcile(this, context, ref versionBumped);
            return resource;
        }
        catch
        {
            resource.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(ShaderReplayNode))
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    public class Resource : ShaderLoopNode.Resource
    {
        // Keep replay snapshots finite and representable by TimeSpan.
        private const double MaximumSeconds = 100_000_000;
        private ItemValue<object?>? _time_ItemValue;
        private ItemValue<double>? _stepsPerSecond_ItemValue;
        private ItemValue<double>? _resetTime_ItemValue;

        private protected override ShaderLoopStep[]? GetSteps(GraphCompositionContext context, out string? error)
        {
            double currentTime;
            try
            {
                // A string such as "2.5" is parsed with the invariant culture to 2.5. A null or
                // non-IConvertible value falls back to node-relative time.
                currentTime = Time is IConvertible convertible
                    ? convertible.ToDouble(System.Globalization.CultureInfo.InvariantCulture)
                    : (context.Time - RequireOriginal().Start).ToSeconds();
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                error = NodeGraphStrings.ShaderError_InvalidReplayTime;
                return null;
            }

            // A NaN rate is not caught by <= 0 but is caught by IsFinite. A rate of 1e-9 gives an
            // interval of 1e9 s, which exceeds MaximumSeconds and is rejected.
            if (StepsPerSecond <= 0 ||
                !double.IsFinite(StepsPerSecond) ||
                !double.IsFinite(currentTime) ||
                !double.IsFinite(ResetTime) ||
                System.Math.Abs(currentTime) > MaximumSeconds ||
                System.Math.Abs(ResetTime) > MaximumSeconds ||
                (1.0 / StepsPerSecond) > MaximumSeconds)
            {
                error = NodeGraphStrings.ShaderError_InvalidReplayTime;
                return null;
            }

            TimeSpan time = TimeSpan.FromSeconds(currentTime);
            // TimeSpan only stores ticks.
            // If the requested frequency is faster than one tick, it is rejected.
            TimeSpan interval = TimeSpan.FromSeconds(1.0 / StepsPerSecond);
            TimeSpan reset = TimeSpan.FromSeconds(ResetTime);
            if (interval.Ticks <= 0)
            {
                error = NodeGraphStrings.ShaderError_InvalidReplayTime;
                return null;
            }

            // The out value is discarded, and the count is checked against the step limit before
            // the array is allocated.
            long count = ShaderGraphBuilder.CountReplaySteps(time, interval, reset, out _);
            if (IsTooMany(count))
            {
                error = TooManySteps(count);
                return null;
            }

            error = null;
            var steps = new ShaderLoopStep[count];
            // Each yielded step is stored at its own Index, so ReplaySteps must yield indexes
            // below count.
            foreach (ShaderTimeStep step in ShaderGraphBuilder.ReplaySteps(time, interval, reset))
            {
                // TotalSeconds converts the TimeSpan values back to the double seconds that
                // ShaderLoopStep takes.
                steps[step.Index] = new(step.Index, steps.Length, step.Time.TotalSeconds, step.Delta.TotalSeconds);
            }

            return steps;
        }

        /// <summary>
        /// Uses the node passed in rather than RequireOriginal. For example, a Start of 10 s and a
        /// step time of 2.5 give 12.5 s.
        /// </summary>
        private protected override MediaTime StepTime(ShaderLoopNode node, GraphCompositionContext context, ShaderLoopStep step)
        {
            return node.Start + MediaTime.FromSeconds(step.Time);
        }

        public object? Time
        {
            // Reads null while unbound, which sends GetSteps to the node-relative fallback.
            get => _time_ItemValue?.Value ?? default!;
            set
            {
                if (_time_ItemValue != null)
                    _time_ItemValue.Value = value;
            }
        }

        public double StepsPerSecond
        {
            // Reads 0 while unbound, which GetSteps rejects as an invalid replay time.
            get => _stepsPerSecond_ItemValue?.Value ?? default!;
            set
            {
                if (_stepsPerSecond_ItemValue != null)
                    _stepsPerSecond_ItemValue.Value = value;
            }
        }

        public double ResetTime
        {
            get => _resetTime_ItemValue?.Value ?? default!;
            set
            {
                if (_resetTime_ItemValue != null)
                    _resetTime_ItemValue.Value = value;
            }
        }

        public new ShaderReplayNode GetOriginal()
        {
            return (ShaderReplayNode)base.GetOriginal();
        }

        public new ShaderReplayNode RequireOriginal()
        {
            return (ShaderReplayNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            ShaderReplayNode original = RequireOriginal();
            // Each port that is absent from ItemIndexMap leaves its field null, so that input
            // reads its default.
            if (ItemIndexMap.TryGetValue(original.Time, out int timeIndex))
            {
                _time_ItemValue = (ItemValue<object?>)ItemValues[timeIndex];
            }

            if (ItemIndexMap.TryGetValue(original.StepsPerSecond, out int stepsPerSecondIndex))
            {
                _stepsPerSecond_ItemValue = (ItemValue<double>)ItemValues[stepsPerSecondIndex];
            }

            if (ItemIndexMap.TryGetValue(original.ResetTime, out int resetTimeIndex))
            {
                _resetTime_ItemValue = (ItemValue<double>)ItemValues[resetTimeIndex];
            }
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

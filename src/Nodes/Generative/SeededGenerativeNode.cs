/*
 * Gives generative nodes a seed and a seed-control port and keeps the seed consistent across runs.
 * After each generation, OnGenerated advances or rerolls the seed according to the control.
 * BuildVariation gives each variation after the first its own seed. ApplyRequestInputs and
 * ApplyRecordInputs write a seed back into the Seed port. The nested Resource reads seed and
 * control through item values cached by BindNodePortValues, and supplies RequestSeed and parameter
 * fingerprints.
 */
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;
using Galvolia.NodeGraph.Generative;

namespace Galvolia.NodeGraph.Nodes.Generative;

// Base for nodes driven by a seed with fixed/randomize/increment/iterate behaviour
public abstract class SeededGenerativeNode : GenerativeNode
{
    // Non-negative signed 32-bit integer range accepted by seed-based generation APIs
    internal const int MinSeed = 0;
    internal const int MaxSeed = int.MaxValue;

    public InputPort<int> Seed { get; private protected init; } = null!;
    public InputPort<GenerativeSeedControl> SeedControl { get; private protected init; } = null!;

    protected internal override void OnGenerated(GenerationRecord record)
    {
        // A missing control property falls back to the enum's default value; a missing seed
        // property skips the update entirely.
        var control = SeedControl.Property?.GetValue() ?? default(GenerativeSeedControl);
        if (Seed.Property is not { } seed) return;
        // Only Increment and Randomize change the seed; every other control leaves it as is.
        switch (control)
        {
            case GenerativeSeedControl.Increment:
                // Wraps MaxSeed back to MinSeed so incrementing never overflows into a negative seed.
                seed.SetValue(seed.GetValue() == MaxSeed ? MinSeed : seed.GetValue() + 1);
                break;
            case GenerativeSeedControl.Randomize:
                // Random.Next excludes its upper bound, so a randomized seed is at most MaxSeed -
                // 1.
                seed.SetValue(Random.Shared.Next(MinSeed, MaxSeed));
                break;
        }
    }

    protected internal override GenerativeRequest BuildVariation(GraphNode.Resource resource, GraphCompositionContext context, int index)
    {
        var request = BuildRequest(resource, context);
        // Variation 0, non-seeded requests and requests without a seed are returned as built, so
        // the first variation reproduces the base request.
        if (index == 0 ||
            request is not ISeededGenerativeRequest { Seed: { } baseSeed } seededRequest)
        {
            return request;
        }

        // The fingerprint is recomputed with the varied seed so each variation is identified by
        // its own seed.
        var variedSeed = VarySeed(baseSeed, index);
        return seededRequest.WithSeed(
            variedSeed,
            ((Resource)resource).ComputeParameterFingerprint(variedSeed));
    }

    protected internal override void ApplyRequestInputs(GenerativeRequest request)
    {
        ApplySeedInput((request as ISeededGenerativeRequest)?.Seed);
    }

    protected internal override void ApplyRecordInputs(GenerationRecord record)
    {
        ApplySeedInput(record.Seed.Value);
    }

    /// <summary>
    /// For example, seed 2147483647 with index 2 gives 2147483649 % 2147483648 = 1.
    /// </summary>
    private static int VarySeed(int seed, int index) =>
        // Offset the seed by the variation index, wrapping at 2^31.
        (int)(((long)seed + index) % 2147483648L);

    private void ApplySeedInput(int? seedValue)
    {
        // Like the prompt port, a connected Seed input wins, so the local value is only
        // overwritten when nothing is connected.
        if (seedValue is { } seed &&
            Seed.Connection.Value.IsNull)
        {
            Seed.Property?.SetValue(seed);
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // When T is exactly SeededGenerativeNode no properties are yielded; any other T delegates
        // to the base scan.
        if (typeof(T) == typeof(SeededGenerativeNode))
        {
            yield break;
        }

        foreach (var property in base.ScanPropertiesCore<T>())
        {
            yield return property;
        }
    }

    public abstract override Resource ToResource(CompositionContext context);

    public abstract new class Resource : GenerativeNode.Resource
    {
        ItemValue<int>? _seed_ItemValue;
        ItemValue<GenerativeSeedControl>? _seedControl_ItemValue;

        internal abstract string ComputeParameterFingerprint(int? seedOverride);

        /// <summary>
        /// ModelDefault sends no seed, leaving seed choice to the model.
        /// </summary>
        internal int? RequestSeed =>
            SeedControl == GenerativeSeedControl.ModelDefault ? null : Seed;

        internal string ComputeParameterFingerprint() => ComputeParameterFingerprint(null);

        public int Seed
        {
            // Reads 0 until BindNodePortValues has found the Seed port; writes before then are
            // dropped.
            get => _seed_ItemValue?.Value ?? 0;
            set
            {
                if (_seed_ItemValue is not null)
                    _seed_ItemValue.Value = value;
            }
        }

        public GenerativeSeedControl SeedControl
        {
            // Reads Fixed until the control item value is bound.
            get => _seedControl_ItemValue?.Value ?? GenerativeSeedControl.Fixed;
            set
            {
                if (_seedControl_ItemValue is not null)
                    _seedControl_ItemValue.Value = value;
            }
        }

        public new SeededGenerativeNode GetOriginal() => (SeededGenerativeNode)base.GetOriginal();
        public new SeededGenerativeNode RequireOriginal() => (SeededGenerativeNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();

            SeededGenerativeNode node = RequireOriginal();

            // A port missing from ItemIndexMap leaves its field null, so the accessors above fall
            // back to their defaults.
            if (ItemIndexMap.TryGetValue(node.Seed, out int seedIndex))
                _seed_ItemValue = (ItemValue<int>)ItemValues[seedIndex];
            if (ItemIndexMap.TryGetValue(node.SeedControl, out int seedControlIndex))
                _seedControl_ItemValue = (ItemValue<GenerativeSeedControl>)ItemValues[seedControlIndex];
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped) =>
            base.Reconcile(obj, context, ref versionBumped);

        protected override void Dispose(bool disposing) => base.Dispose(disposing);
    }
}

/*
 * Attaches sampler settings to an image value in a shader graph. The constructor adds an image
 * output, an image input and one input port for each sampler setting, and gives some of those
 * ports starting values. ToResource builds a Resource and reconciles it. The resource reads the
 * inputs through ItemValue fields that BindNodePortValues looks up from ItemIndexMap. Its Update
 * combines those values into a SamplerState and wraps the source image in a
 * ShaderSampledImageValue. When no image is connected, Update falls back to
 * ShaderGraphRecordingContext.SourceImage.
 */
using Galvolia.Engine;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.NodeGraph.Composition;
using Galvolia.Serialization;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderSamplerNode : ShaderImageProducerNode
{
    public ShaderSamplerNode()
    {
        // The output is added before the inputs, so it comes first among this node's ports.
        Output = AddOutput<ShaderGraphValue<ShaderImage>>(nameof(Output), NodePortDisplays.Output);
        Image = AddInput<ShaderGraphValue<ShaderImage>>(nameof(Image), ShaderPortDisplays.Get("Image"));
        MinFilter = AddInput<SamplerFilter>(nameof(MinFilter), ShaderPortDisplays.Get("MinFilter"));
        // The ?. skips the starting value when the port has no property. Filters start at Linear,
        // address modes at ClampToEdge and MaxLod at 1000. MinLod, UseCompare and Compare get no
        // value here.
        MinFilter.Property?.SetValue(SamplerFilter.Linear);
        MagFilter = AddInput<SamplerFilter>(nameof(MagFilter), ShaderPortDisplays.Get("MagFilter"));
        MagFilter.Property?.SetValue(SamplerFilter.Linear);
        MipmapFilter = AddInput<SamplerFilter>(nameof(MipmapFilter), ShaderPortDisplays.Get("MipmapFilter"));
        MipmapFilter.Property?.SetValue(SamplerFilter.Linear);
        AddressU = AddInput<SamplerAddressMode>(nameof(AddressU), ShaderPortDisplays.Get("AddressU"));
        AddressU.Property?.SetValue(SamplerAddressMode.ClampToEdge);
        AddressV = AddInput<SamplerAddressMode>(nameof(AddressV), ShaderPortDisplays.Get("AddressV"));
        AddressV.Property?.SetValue(SamplerAddressMode.ClampToEdge);
        AddressW = AddInput<SamplerAddressMode>(nameof(AddressW), ShaderPortDisplays.Get("AddressW"));
        AddressW.Property?.SetValue(SamplerAddressMode.ClampToEdge);
        MinLod = AddInput<float>(nameof(MinLod), ShaderPortDisplays.Get("MinLod"));
        MaxLod = AddInput<float>(nameof(MaxLod), ShaderPortDisplays.Get("MaxLod"));
        MaxLod.Property?.SetValue(1000f);
        UseCompare = AddInput<bool>(nameof(UseCompare), ShaderPortDisplays.Get("UseCompare"));
        Compare = AddInput<CompareFunction>(nameof(Compare), ShaderPortDisplays.Get("Compare"));
        // Called after every port exists.
        AddErrorMonitor();
    }

    public OutputPort<ShaderGraphValue<ShaderImage>> Output { get; }
    public InputPort<ShaderGraphValue<ShaderImage>> Image { get; }
    public InputPort<SamplerFilter> MinFilter { get; }
    public InputPort<SamplerFilter> MagFilter { get; }
    public InputPort<SamplerFilter> MipmapFilter { get; }
    public InputPort<SamplerAddressMode> AddressU { get; }
    public InputPort<SamplerAddressMode> AddressV { get; }
    public InputPort<SamplerAddressMode> AddressW { get; }
    public InputPort<float> MinLod { get; }
    public InputPort<float> MaxLod { get; }
    public InputPort<bool> UseCompare { get; }
    public InputPort<CompareFunction> Compare { get; }

    public override Resource ToResource(Galvolia.Composition.CompositionContext context)
    {
        var resource = new Resource();
        // True for a new resource.
        var versionBumped = true;
        try
        {
            resource.Reconcile(this, context, ref versionBumped);
            return resource;
        }
        catch
        {
            // Disposes the resource if Reconcile throws, then rethrows.
            resource.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // This node declares no scanned properties of its own. For exactly this type the scan
        // yields nothing and does not include the base properties; any other T delegates to the
        // base scan.
        if (typeof(T) == typeof(ShaderSamplerNode)) { yield break; }
        foreach (var property in base.ScanPropertiesCore<T>()) yield return property;
    }

    public new class Resource : ShaderImageProducerNode.Resource
    {
        /// <summary>
        /// Each field stays null until BindNodePortValues finds its port in ItemIndexMap. The
        /// matching properties below then read null, default, 0f or false, and their writes are
        /// dropped.
        /// </summary>
        private ItemValue<ShaderGraphValue<ShaderImage>>? _output_ItemValue;
        private ItemValue<ShaderGraphValue<ShaderImage>>? ImageItemValue;
        private ItemValue<SamplerFilter>? MinFilterItemValue;
        private ItemValue<SamplerFilter>? MagFilterItemValue;
        private ItemValue<SamplerFilter>? MipmapFilterItemValue;
        private ItemValue<SamplerAddressMode>? AddressUItemValue;
        private ItemValue<SamplerAddressMode>? AddressVItemValue;
        private ItemValue<SamplerAddressMode>? AddressWItemValue;
        private ItemValue<float>? MinLodItemValue;
        private ItemValue<float>? MaxLodItemValue;
        private ItemValue<bool>? UseCompareItemValue;
        private ItemValue<CompareFunction>? CompareItemValue;

        public override void Update(GraphCompositionContext context)
        {
            // Compare is passed only when UseCompare is true; for example, UseCompare false with
            // Compare set to any function gives a null Compare.
            var state = new SamplerState(MinFilter, MagFilter, AddressU, AddressV)
            {
                AddressW = AddressW,
                MipmapFilter = MipmapFilter,
                MinLod = MinLod,
                MaxLod = MaxLod,
                Compare = UseCompare ? Compare : null
            };
            // An unconnected or null Image falls back to the recording context's source image.
            ShaderGraphValue<ShaderImage> source = Image ?? ShaderGraphRecordingContext.SourceImage;
            // If the source is already a sampled image, its Region is carried over and the new
            // state replaces its sampler settings; for any other source the region is null.
            Output = new ShaderSampledImageValue(source, state,
                (source as ShaderSampledImageValue)?.Region);
        }

        /// <summary>
        /// Returns null while unbound.
        /// </summary>
        public ShaderGraphValue<ShaderImage> Output { get => _output_ItemValue?.Value; set { if (_output_ItemValue is not null) _output_ItemValue.Value = value!; } }

        public ShaderGraphValue<ShaderImage> Image { get => ImageItemValue?.Value; set { if (ImageItemValue is not null) ImageItemValue.Value = value!; } }

        /// <summary>
        /// An unbound enum input reads as the enum's default value, not the Linear or ClampToEdge
        /// starting value set on the node's port property.
        /// </summary>
        public SamplerFilter MinFilter { get => MinFilterItemValue?.Value ?? default; set { if (MinFilterItemValue is not null) MinFilterItemValue.Value = value!; } }

        public SamplerFilter MagFilter { get => MagFilterItemValue?.Value ?? default; set { if (MagFilterItemValue is not null) MagFilterItemValue.Value = value!; } }

        public SamplerFilter MipmapFilter { get => MipmapFilterItemValue?.Value ?? default; set { if (MipmapFilterItemValue is not null) MipmapFilterItemValue.Value = value!; } }

        public SamplerAddressMode AddressU { get => AddressUItemValue?.Value ?? default; set { if (AddressUItemValue is not null) AddressUItemValue.Value = value!; } }

        public SamplerAddressMode AddressV { get => AddressVItemValue?.Value ?? default; set { if (AddressVItemValue is not null) AddressVItemValue.Value = value!; } }

        public SamplerAddressMode AddressW { get => AddressWItemValue?.Value ?? default; set { if (AddressWItemValue is not null) AddressWItemValue.Value = value!; } }

        public float MinLod { get => MinLodItemValue?.Value ?? 0f; set { if (MinLodItemValue is not null) MinLodItemValue.Value = value!; } }

        /// <summary>
        /// An unbound MaxLod reads 0f, not the 1000 the constructor gives the port property.
        /// </summary>
        public float MaxLod { get => MaxLodItemValue?.Value ?? 0f; set { if (MaxLodItemValue is not null) MaxLodItemValue.Value = value!; } }

        /// <summary>
        /// An unbound UseCompare reads false, so the sampler then gets no Compare.
        /// </summary>
        public bool UseCompare { get => UseCompareItemValue?.Value ?? false; set { if (UseCompareItemValue is not null) UseCompareItemValue.Value = value!; } }

        public CompareFunction Compare { get => CompareItemValue?.Value ?? default; set { if (CompareItemValue is not null) CompareItemValue.Value = value!; } }

        public new ShaderSamplerNode GetOriginal() => (ShaderSamplerNode)base.GetOriginal();
        public new ShaderSamplerNode RequireOriginal() => (ShaderSamplerNode)base.RequireOriginal();
        /// <summary>
        /// Each port is looked up on its own, so a port missing from ItemIndexMap leaves only its
        /// own field null and the others still bind.
        /// </summary>
        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var node = RequireOriginal();
            if (ItemIndexMap.TryGetValue(node.Output, out int outputIndex)) _output_ItemValue = (ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[outputIndex];
            if (ItemIndexMap.TryGetValue(node.Image, out int imageIndex)) ImageItemValue = (ItemValue<ShaderGraphValue<ShaderImage>>)ItemValues[imageIndex];
            if (ItemIndexMap.TryGetValue(node.MinFilter, out int minFilterIndex)) MinFilterItemValue = (ItemValue<SamplerFilter>)ItemValues[minFilterIndex];
            if (ItemIndexMap.TryGetValue(node.MagFilter, out int magFilterIndex)) MagFilterItemValue = (ItemValue<SamplerFilter>)ItemValues[magFilterIndex];
            if (ItemIndexMap.TryGetValue(node.MipmapFilter, out int mipmapFilterIndex)) MipmapFilterItemValue = (ItemValue<SamplerFilter>)ItemValues[mipmapFilterIndex];
            if (ItemIndexMap.TryGetValue(node.AddressU, out int addressUIndex)) AddressUItemValue = (ItemValue<SamplerAddressMode>)ItemValues[addressUIndex];
            if (ItemIndexMap.TryGetValue(node.AddressV, out int addressVIndex)) AddressVItemValue = (ItemValue<SamplerAddressMode>)ItemValues[addressVIndex];
            if (ItemIndexMap.TryGetValue(node.AddressW, out int addressWIndex)) AddressWItemValue = (ItemValue<SamplerAddressMode>)ItemValues[addressWIndex];
            if (ItemIndexMap.TryGetValue(node.MinLod, out int minLodIndex)) MinLodItemValue = (ItemValue<float>)ItemValues[minLodIndex];
            if (ItemIndexMap.TryGetValue(node.MaxLod, out int maxLodIndex)) MaxLodItemValue = (ItemValue<float>)ItemValues[maxLodIndex];
            if (ItemIndexMap.TryGetValue(node.UseCompare, out int useCompareIndex)) UseCompareItemValue = (ItemValue<bool>)ItemValues[useCompareIndex];
            if (ItemIndexMap.TryGetValue(node.Compare, out int compareIndex)) CompareItemValue = (ItemValue<CompareFunction>)ItemValues[compareIndex];
        }
        /// <summary>
        /// Only the base reconcile runs; this resource keeps no node-level value of its own to
        /// copy.
        /// </summary>
        public override void Reconcile(EngineObject obj, Galvolia.Composition.CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}

using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.Graphics.Rendering;
using Galvolia.Media;
using Galvolia.Media.Decoding;
using Galvolia.Media.Source;
using Galvolia.NodeGraph.Composition;
using Galvolia.NodeGraph.Nodes.Group;

namespace Galvolia.NodeGraph.Generative;

/// <summary>
/// A node whose media the generation service makes. The host runs it (<see cref="RunAsync"/>); each
/// run adds one <see cref="GenerationRecord"/> per variation, and the node outputs the chosen
/// record's media as a picture.
/// </summary>
public abstract class GenerativeNode : GraphNode
{
    // Input pictures are sent at one pixel per unit, down-scaled to this on their longer side.
    internal const int MaxInputSize = 1024;

    private readonly ListProperty<GenerationRecord> _records = new();

    protected GenerativeNode()
    {
        Output = AddOutput<RenderNode>(nameof(Output), NodePortDisplays.Output);
        _records.CollectionChanged += OnRecordsChanged;
        ScanProperties<GenerativeNode>();
    }

    public OutputPort<RenderNode> Output { get; }

    /// <summary>The model id; empty leaves it to the service. Each node sets it in its constructor.</summary>
    public InputPort<string> Model { get; private protected init; } = null!;

    public abstract GenerativeOperation Operation { get; }

    public string OperationId => GenerativeModelInfo.GetOperationId(Operation);

    /// <summary>Every result so far, oldest first.</summary>
    public IListProperty<GenerationRecord> Records => _records;

    /// <summary>The record whose media the node outputs.</summary>
    public IProperty<GenerationRecord?> SelectedRecord { get; } = Property.CreateValue<GenerationRecord?>(null);

    public IProperty<GenerativeNodeStatus> Status { get; } = Property.CreateValue(GenerativeNodeStatus.Idle);

    /// <summary>Why the last run was blocked or failed; null otherwise.</summary>
    public IProperty<string?> StatusMessage { get; } = Property.CreateValue<string?>(null);

    /// <summary>The requests of the last run that got as far as sending them, in variation order.</summary>
    public IReadOnlyList<GenerativeRequest> LastRequests { get; private set; } = [];

    public abstract override Resource ToResource(CompositionContext context);

    /// <summary>
    /// Runs the node: on the render thread it evaluates the node's graph at the host's current time
    /// and builds one request per variation (<see cref="BuildVariation"/>); it sends them to the
    /// service; then on the UI thread it adds a record for each answer, calls
    /// <see cref="OnGenerated"/> for each, chooses the first, records the prompt in
    /// <paramref name="prompts"/> and commits the change to the host's history.
    /// <see cref="Status"/> tells how the run ended: Blocked when the node's inputs cannot make a
    /// request, Failed when the evaluation, the service or the decoding failed, Canceled. Returns the new records,
    /// none unless the run succeeded.
    /// </summary>
    public async Task<IReadOnlyList<GenerationRecord>> RunAsync(
        IGenerativeRunHost host,
        IGenerativeService service,
        int variations = 1,
        IGenerativePromptLibrary? prompts = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(variations);
        if (Status.Value is GenerativeNodeStatus.Queued or GenerativeNodeStatus.Running)
            throw new InvalidOperationException("The node is already running.");

        await SetStatusAsync(host, GenerativeNodeStatus.Queued, null);

        IReadOnlyList<GenerativeRequest> requests;
        try
        {
            requests = await host.InvokeOnRenderThreadAsync(() => BuildRequests(host.CurrentTime, variations));
        }
        catch (InvalidOperationException ex)
        {
            await SetStatusAsync(host, GenerativeNodeStatus.Blocked, ex.Message);
            return [];
        }
        catch (Exception ex)
        {
            // The graph failed to evaluate; the node must not stay queued.
            await SetStatusAsync(host, GenerativeNodeStatus.Failed, ex.Message);
            return [];
        }

        LastRequests = requests;
        await SetStatusAsync(host, GenerativeNodeStatus.Running, null);
        GenerationRecord[] records;
        try
        {
            GenerativeResult[] results = await Task.WhenAll(requests.Select(r => service.GenerateAsync(r, cancellationToken)));
            records = requests.Select((r, i) => CreateRecord(r, results[i], host.Decoders)).ToArray();
        }
        catch (OperationCanceledException)
        {
            await SetStatusAsync(host, GenerativeNodeStatus.Canceled, null);
            return [];
        }
        catch (Exception ex)
        {
            await SetStatusAsync(host, GenerativeNodeStatus.Failed, ex.Message);
            return [];
        }

        await host.InvokeOnUIThreadAsync(() =>
        {
            foreach (GenerationRecord record in records)
            {
                Records.Add(record);
                OnGenerated(record);
            }

            SelectedRecord.Value = records[0];
            Status.Value = GenerativeNodeStatus.Idle;
            StatusMessage.Value = null;
            if (requests[0].Prompt.Length > 0)
                prompts?.Record(Operation, requests[0].Prompt);
            host.CommitHistory(Name.Value.Length > 0 ? Name.Value : GetType().Name);
            host.MarkUnsaved(this);
        });
        return records;
    }

    /// <summary>
    /// Chooses the record the node outputs; with <paramref name="applyInputs"/> its seed and model
    /// are set back on the node's inputs (those not connected).
    /// </summary>
    public void Choose(GenerationRecord record, bool applyInputs = false)
    {
        if (!Records.Contains(record))
            throw new ArgumentException("The record is not one of this node's.", nameof(record));

        SelectedRecord.Value = record;
        if (applyInputs)
            ApplyRecordInputs(record);
    }

    /// <summary>Sets what a request sent back on the node's inputs (those not connected).</summary>
    public void ApplyInputs(GenerativeRequest request) => ApplyRequestInputs(request);

    /// <summary>
    /// The values the service offers for one of this node's choices: its models for Model, else the
    /// choices of the model on the Model port (the first model when that is empty).
    /// </summary>
    public async Task<IReadOnlyList<string>> GetChoicesAsync(
        IGenerativeModelCatalog catalog, GenerativeChoiceKind kind, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<GenerativeModelInfo> models = await catalog.GetModelsAsync(OperationId, cancellationToken);
        if (kind == GenerativeChoiceKind.Model)
            return models.Select(m => m.Id).ToArray();

        string modelId = Model.Property?.GetValue() ?? string.Empty;
        GenerativeModelInfo? model = modelId.Length == 0 ? models.FirstOrDefault() : models.FirstOrDefault(m => m.Id == modelId);
        return model?.GetChoices(kind) ?? [];
    }

    /// <summary>Called for each new record, after it is added, on the UI thread.</summary>
    protected internal virtual void OnGenerated(GenerationRecord record)
    {
    }

    /// <summary>
    /// Builds the request from the node's evaluated resource. Throws InvalidOperationException when
    /// the inputs cannot make one (the run is then Blocked).
    /// </summary>
    protected internal abstract GenerativeRequest BuildRequest(GraphNode.Resource resource, GraphCompositionContext context);

    /// <summary>The request of variation <paramref name="index"/> of a run, 0 being the node's own.</summary>
    protected internal virtual GenerativeRequest BuildVariation(GraphNode.Resource resource, GraphCompositionContext context, int index)
        => BuildRequest(resource, context);

    protected internal virtual void ApplyRequestInputs(GenerativeRequest request)
    {
    }

    protected internal virtual void ApplyRecordInputs(GenerationRecord record)
    {
    }

    /// <summary>Sets a value on an input that nothing is connected to; a connected input keeps its source.</summary>
    protected static void ApplyInput<T>(InputPort<T> port, T value)
    {
        if (port.Connection.Value.IsNull)
            port.Property?.SetValue(value);
    }

    /// <summary>A string input whose values the service offers, registered in <see cref="GenerativeChoices"/>.</summary>
    protected InputPort<string> AddChoiceInput(string name, DisplayAttribute display, GenerativeChoiceKind kind)
    {
        InputPort<string> port = AddInput<string>(name, display);
        port.Property!.SetValue(string.Empty);
        GenerativeChoices.Register(port.Property, new GenerativeChoice(this, kind));
        return port;
    }

    /// <summary>The usual ToResource: reconciles a new resource, disposing it if that fails.</summary>
    protected TResource Reconciled<TResource>(TResource resource, CompositionContext context)
        where TResource : Resource
    {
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

    /// <summary>
    /// Rasterizes an input picture at one pixel per unit (down-scaled to fit
    /// <see cref="MaxInputSize"/>); null when nothing is connected or the picture draws nothing.
    /// </summary>
    protected static Bitmap? Rasterize(RenderNode? picture, GraphCompositionContext context)
    {
        if (picture is null)
            return null;

        return TargetDomainFallback.Render(picture, new RenderNodeRenderRequest { Intent = RenderIntent.Final }, context.TargetDomain, renderer =>
        {
            Rect region = renderer.Measure(context.TargetDomain).QueryBounds;
            if (region.IsEmpty)
                return null;

            float scale = MathF.Min(1, MaxInputSize / MathF.Max(region.Width, region.Height));
            return renderer.Rasterize(region, Math.Max(1, (int)MathF.Round(region.Width * scale)), Math.Max(1, (int)MathF.Round(region.Height * scale)));
        });
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) == typeof(GenerativeNode))
        {
            yield return Attach(Records, nameof(Records));
            yield return Attach(SelectedRecord, nameof(SelectedRecord));
            yield return Attach(Status, nameof(Status));
            yield return Attach(StatusMessage, nameof(StatusMessage));
        }
        else
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
                yield return property;
        }
    }

    private IProperty Attach(IProperty property, string name)
    {
        property.SetAttributes(name, []);
        property.SetOwnerObject(this);
        return property;
    }

    private void OnRecordsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (GenerationRecord record in e.OldItems?.OfType<GenerationRecord>() ?? [])
        {
            record.HierarchicalParent = null;
            if (ReferenceEquals(SelectedRecord.Value, record))
                SelectedRecord.Value = null;
        }

        foreach (GenerationRecord record in e.NewItems?.OfType<GenerationRecord>() ?? [])
            record.HierarchicalParent = this;
    }

    private Task SetStatusAsync(IGenerativeRunHost host, GenerativeNodeStatus status, string? message)
        => host.InvokeOnUIThreadAsync(() =>
        {
            Status.Value = status;
            StatusMessage.Value = message;
        });

    // Evaluates the graph the node is in, as the host would at that time, and builds the requests
    // while the evaluated pictures are still alive.
    private GenerativeRequest[] BuildRequests(MediaTime time, int variations)
    {
        GraphModel model = FindHierarchicalParent<GraphModel>()
            ?? throw new InvalidOperationException("The node is not in a graph.");
        // The outermost graph is evaluated, so that values entering the groups around the node reach it.
        var groups = new Stack<GroupNode>();
        while (model.HierarchicalParent is GroupNode group && group.FindHierarchicalParent<GraphModel>() is { } outer)
        {
            groups.Push(group);
            model = outer;
        }

        var context = new GraphCompositionContext(time);
        using var snapshot = new GraphSnapshot();
        snapshot.Build(model, context);
        snapshot.Evaluate(context);
        GraphSnapshot inner = snapshot;
        foreach (GroupNode group in groups)
            inner = ((GroupNode.Resource)inner.GetResource(inner.FindSlotIndex(group))!).InnerSnapshot!;
        GraphNode.Resource resource = inner.GetResource(inner.FindSlotIndex(this))!;
        return Enumerable.Range(0, variations).Select(i => BuildVariation(resource, context, i)).ToArray();
    }

    private GenerationRecord CreateRecord(GenerativeRequest request, GenerativeResult result, DecoderRegistry decoders)
    {
        string name = $"{OperationId}-{request.Seed?.ToString() ?? "auto"}";
        Bitmap[] frames = result.Files.Select((file, i) =>
            decoders.TryDecodeImage($"{name}-{i}", new MemoryStream(file))?.Bitmap
            ?? throw new InvalidDataException($"No decoder of the host reads the service's file {i + 1} of {result.Files.Count}.")).ToArray();
        if (frames.Length == 0)
            throw new InvalidDataException("The service answered no media.");

        var record = new GenerationRecord();
        if (Operation is GenerativeOperation.VideoGeneration or GenerativeOperation.VideoEdit)
            record.Video.Value = new VideoSource(name, frames, result.FrameRate);
        else
            record.Image.Value = new ImageSource(name, frames[0]);

        record.Fingerprint.Value = request.Fingerprint;
        record.ParameterFingerprint.Value = request.ParameterFingerprint;
        record.ModelId.Value = result.ModelId;
        record.Seed.Value = request.Seed;
        record.Summary.Value = request.Summary;
        record.CreatedAt.Value = DateTimeOffset.Now;
        return record;
    }

    /// <summary>
    /// Outputs the chosen record's media as a picture: the image, or the video's frame at the
    /// graph's time counted from the node's <see cref="GraphNode.Start"/>.
    /// </summary>
    public abstract new class Resource : GraphNode.Resource
    {
        private readonly ImageRenderNode _picture = new();
        private ItemValue<RenderNode>? _output_ItemValue;
        private ItemValue<string>? _model_ItemValue;
        private MediaTime _start;

        /// <summary>The chosen record as of the last reconcile.</summary>
        public GenerationRecord? Record { get; private set; }

        public RenderNode? Output
        {
            get => _output_ItemValue?.Value;
            set
            {
                if (_output_ItemValue != null)
                    _output_ItemValue.Value = value!;
            }
        }

        public string Model => _model_ItemValue?.Value ?? string.Empty;

        public new GenerativeNode GetOriginal() => (GenerativeNode)base.GetOriginal();

        public new GenerativeNode RequireOriginal() => (GenerativeNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            GenerativeNode node = RequireOriginal();
            _output_ItemValue = Bind<RenderNode>(node.Output);
            _model_ItemValue = Bind<string>(node.Model);
        }

        /// <summary>The item value of a member of the node, null for one it does not have.</summary>
        protected ItemValue<T>? Bind<T>(INodeMember? member)
            => member != null && ItemIndexMap.TryGetValue(member, out int index) ? (ItemValue<T>)ItemValues[index] : null;

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
            var node = (GenerativeNode)obj;
            if (!ReferenceEquals(Record, node.SelectedRecord.Value))
            {
                Record = node.SelectedRecord.Value;
                versionBumped = true;
            }

            _start = node.Start;
        }

        /// <summary>Puts the chosen record's video, or null, on a video output of the node.</summary>
        protected void SetVideoOutput(ItemValue<VideoSource>? output)
        {
            if (output != null)
                output.Value = Record?.Video.Value!;
        }

        public override void Update(GraphCompositionContext context)
        {
            _picture.Bitmap = Record?.Image.Value?.Bitmap ?? Record?.Video.Value?.GetFrame(context.Time - _start);
            Output = _picture.Bitmap is null ? null : _picture;
        }

        protected override void Dispose(bool disposing)
        {
            _picture.Dispose();
            base.Dispose(disposing);
        }
    }
}

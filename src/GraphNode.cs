using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvolia.Collections;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Extensibility;
using Galvolia.NodeGraph.Composition;
using Galvolia.Serialization;

namespace Galvolia.NodeGraph;

/// <summary>
/// A node of a graph: an ordered list of members (ports, properties, monitors) and a Resource that
/// evaluates them.
/// </summary>
public abstract class GraphNode : EngineObject
{
    private readonly HashSet<INodeMember> _multiline = new(ReferenceEqualityComparer.Instance);

    protected GraphNode()
    {
        Items.CollectionChanged += OnItemsChanged;
    }

    public CoreList<INodeMember> Items { get; } = new();

    public IProperty<(double X, double Y)> Position { get; } = Property.CreateValue<(double X, double Y)>(default);

    public virtual double EditorWidth => 200;

    /// <summary>
    /// Where the node starts on the timeline; time-driven nodes count from here.
    /// </summary>
    public MediaTime Start { get; set; }

    public IReadOnlySet<INodeMember> MultilineMembers => _multiline;

    public event EventHandler? TopologyChanged;

    public abstract override Resource ToResource(CompositionContext context);

    protected void RaiseTopologyChanged() => TopologyChanged?.Invoke(this, EventArgs.Empty);

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (Hierarchical item in e.OldItems?.OfType<Hierarchical>() ?? [])
            item.HierarchicalParent = null;
        foreach (Hierarchical item in e.NewItems?.OfType<Hierarchical>() ?? [])
            item.HierarchicalParent = this;
    }

    private static TMember Named<TMember>(TMember member, string name, DisplayAttribute? display)
        where TMember : INodeMember
    {
        member.Name.Value = name;
        member.Display.Value = display ?? new DisplayAttribute { Name = name };
        return member;
    }

    private TMember Add<TMember>(TMember member)
        where TMember : INodeMember
    {
        Items.Add(member);
        return member;
    }

    protected InputPort<T> CreateInput<T>(string name, DisplayAttribute? display) => Named(new InputPort<T>(), name, display);

    protected OutputPort<T> CreateOutput<T>(string name, DisplayAttribute? display) => Named(new OutputPort<T>(), name, display);

    protected INodeMember CreateInput(string name, Type type, DisplayAttribute? display)
        => Named((INodeMember)Activator.CreateInstance(typeof(InputPort<>).MakeGenericType(type))!, name, display);

    protected INodeMember CreateOutput(string name, Type type, DisplayAttribute? display)
        => Named((INodeMember)Activator.CreateInstance(typeof(OutputPort<>).MakeGenericType(type))!, name, display);

    protected InputPort<T> AddInput<T>(string name, DisplayAttribute? display) => Add(CreateInput<T>(name, display));

    protected OutputPort<T> AddOutput<T>(string name, DisplayAttribute? display) => Add(CreateOutput<T>(name, display));

    /// <summary>
    /// An input that edits the owner's property: what is set on the port is set on the property.
    /// </summary>
    protected InputPort<T> AddInput<T>(EngineObject owner, IProperty<T> property)
    {
        property.SetOwnerObject(owner);
        var port = new InputPort<T> { Property = new PropertyAdapter<T>(property) };
        return Add(Named(port, property.Name, property.Attributes.OfType<DisplayAttribute>().FirstOrDefault()));
    }

    protected ListInputPort<T> AddListInput<T>(string name, DisplayAttribute? display) => Add(Named(new ListInputPort<T>(), name, display));

    protected NodeMember<T> AddProperty<T>(string name, DisplayAttribute? display) => Add(Named(new NodeMember<T>(), name, display));

    protected NodeMonitor<string> AddTextMonitor(string name, DisplayAttribute? display)
        => Add(Named(new NodeMonitor<string> { ContentKind = NodeMonitorContentKind.Text }, name, display));

    protected void UseMultilineEditor(INodeMember member) => _multiline.Add(member);

    /// <summary>
    /// Saves each member's type and name, and the value of each input or property that holds data.
    /// </summary>
    public override void Serialize(ICoreSerializationContext context)
    {
        base.Serialize(context);
        context.SetValue(nameof(Position), new JsonArray(Position.Value.X, Position.Value.Y));
        var items = new JsonArray();
        foreach (INodeMember member in Items)
        {
            var entry = new JsonObject { ["$type"] = CoreSerializer.TypeName(member.GetType()), ["Name"] = member.Name.Value };
            // Only plain data is saved; objects (pictures, media) come back from the host or the graph.
            if (member is not (IOutputPort or INodeMonitor) && IsPlainData(member.AssociatedType) && member.Property.GetValue() is { } value)
                entry["Value"] = JsonSerializer.SerializeToNode(value, member.AssociatedType, CoreSerializer.Options);
            items.Add(entry);
        }

        context.SetValue(nameof(Items), items);
    }

    private static bool IsPlainData(Type type) => type.IsValueType || type == typeof(string);

    /// <summary>
    /// Recreates the members saved by a node whose members are all added at run time (the group
    /// boundary nodes), before their values are restored.
    /// </summary>
    private protected void RestoreItems(ICoreSerializationContext context)
    {
        Items.RemoveRange(0, Items.Count);
        foreach (JsonObject entry in context.GetValue<JsonArray>(nameof(Items))?.OfType<JsonObject>() ?? [])
        {
            if (CoreSerializer.DeserializeFromJsonObject(entry, typeof(INodeMember)) is INodeMember member
                && entry["Name"]?.GetValue<string>() is { } name)
                Items.Add(Named(member, name, null));
        }
    }

    /// <summary>
    /// Restores the saved values into the members of the same name that Serialize saved them from.
    /// </summary>
    public override void Deserialize(ICoreSerializationContext context)
    {
        base.Deserialize(context);
        if (context.GetValue<JsonArray>(nameof(Position)) is [{ } x, { } y])
            Position.Value = (x.GetValue<double>(), y.GetValue<double>());

        foreach (JsonObject entry in context.GetValue<JsonArray>(nameof(Items))?.OfType<JsonObject>() ?? [])
        {
            string? name = entry["Name"]?.GetValue<string>();
            if (entry["Value"] is { } value && Items.FirstOrDefault(m => m.Name.Value == name && m is not (IOutputPort or INodeMonitor)) is { } member)
                member.Property.SetValue(value.Deserialize(member.AssociatedType, CoreSerializer.Options));
        }
    }

    /// <summary>
    /// Holds one item value per member, at the member's index.
    /// </summary>
    public new class Resource : EngineObject.Resource
    {
        public INodeMember[] Members { get; private set; } = [];

        public IItemValue[] ItemValues { get; private set; } = [];

        public Dictionary<INodeMember, int> ItemIndexMap { get; } = new(ReferenceEqualityComparer.Instance);

        public new GraphNode GetOriginal() => (GraphNode)base.GetOriginal()!;

        public new GraphNode RequireOriginal() => (GraphNode)base.RequireOriginal();

        // Whether the members are still those of the node, in its order.
        internal bool Matches(GraphNode node) => Members.AsSpan().SequenceEqual(node.Items.ToArray(), ReferenceEqualityComparer.Instance);

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
            var node = (GraphNode)obj;
            if (Members.Length > 0 && Matches(node))
                return;

            // A member that stays keeps its value; the values of removed members are disposed.
            var previous = new Dictionary<INodeMember, IItemValue>(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < Members.Length; i++)
                previous[Members[i]] = ItemValues[i];

            Members = node.Items.ToArray();
            ItemValues = new IItemValue[Members.Length];
            ItemIndexMap.Clear();
            for (int i = 0; i < Members.Length; i++)
            {
                ItemValues[i] = previous.Remove(Members[i], out IItemValue? kept) ? kept : Members[i].CreateItemValue();
                ItemIndexMap[Members[i]] = i;
            }

            foreach (IItemValue dropped in previous.Values)
                dropped.Dispose();

            versionBumped = true;
            BindNodePortValues();
        }

        public virtual void BindNodePortValues()
        {
        }

        public virtual void Update(GraphCompositionContext context)
        {
        }

        protected override void Dispose(bool disposing)
        {
            foreach (IItemValue value in ItemValues)
                value.Dispose();
            base.Dispose(disposing);
        }
    }
}

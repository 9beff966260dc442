/*
 * Keeps a process-wide list of node categories, guarded by a lock, that callers build through the
 * fluent Builder. RegisterNodes starts a top-level builder, Add and AddGroup collect node types
 * and nested categories, and Register turns them into immutable records. A nested builder's
 * Register appends to its parent's list, so it must be called inside the AddGroup callback before
 * the parent registers. Only a top-level Register takes the lock and stores the group. Groups
 * returns a copy, so readers iterate without holding the lock.
 */
using Galvolia.Media;

namespace Galvolia.NodeGraph;

public sealed record GraphNodeRegistryItem(string DisplayName, Type NodeType, Color? Color)
{
    /// <summary>
    /// Add&lt;T&gt; requires T to derive from GraphNode and have a parameterless constructor, so
    /// items made by the builder satisfy both the cast and the creation.
    /// </summary>
    public GraphNode CreateNode() => (GraphNode)Activator.CreateInstance(NodeType)!;
}

public sealed record GraphNodeRegistryGroup(
    string DisplayName, string? Id, Color? Color, IReadOnlyList<GraphNodeRegistryItem> Items, IReadOnlyList<GraphNodeRegistryGroup> Groups);

/// <summary>
/// The catalogue of node types, by category; the editor's node menu reads it.
/// </summary>
public static class GraphNodeRegistry
{
    private static readonly List<GraphNodeRegistryGroup> s_groups = [];
    private static readonly Lock s_lock = new();

    public static IReadOnlyList<GraphNodeRegistryGroup> Groups
    {
        get
        {
            // Copied under the lock, so a later registration never changes a list already
            // returned.
            lock (s_lock) return [.. s_groups];
        }
    }

    public static Builder RegisterNodes(string displayName, Color? color = null) => new(displayName, color, null);

    private static void Record(GraphNodeRegistryGroup group)
    {
        lock (s_lock)
        {
            // Registering a category again replaces it, so RegisterAll can run twice.
            s_groups.RemoveAll(g => g.Id != null && g.Id == group.Id);
            // A null Id never matches, so categories without WithId pile up when registered twice.
            // A replaced category goes to the end of the list.
            s_groups.Add(group);
        }
    }

    /// <summary>
    /// Collects one category; nothing is recorded until Register. A nested group's Register hands
    /// it to its parent.
    /// </summary>
    public sealed class Builder
    {
        private readonly string _displayName;
        private readonly Color? _color;
        private readonly Builder? _parent;
        private readonly List<GraphNodeRegistryItem> _items = [];
        private readonly List<GraphNodeRegistryGroup> _groups = [];
        private string? _id;

        internal Builder(string displayName, Color? color, Builder? parent)
        {
            _displayName = displayName;
            _color = color;
            _parent = parent;
        }

        public Builder WithId(string id)
        {
            _id = id;
            return this;
        }

        public Builder Add<T>(string displayName, Color? color = null)
            where T : GraphNode, new()
        {
            // An item without its own colour takes the builder's. Through AddGroup a nested
            // builder gets its parent's colour.
            _items.Add(new GraphNodeRegistryItem(displayName, typeof(T), color ?? _color));
            return this;
        }

        public Builder AddGroup(string displayName, Action<Builder> configure)
        {
            configure(new Builder(displayName, _color, this));
            return this;
        }

        public void Register()
        {
            // The lists are copied, so later Add calls on this builder leave the registered record
            // unchanged.
            var group = new GraphNodeRegistryGroup(_displayName, _id, _color, [.. _items], [.. _groups]);
            if (_parent != null)
                _parent._groups.Add(group);
            else
                Record(group);
        }
    }
}

/*
 * Keeps a shader node's ports split into a fixed set, sealed once by a subclass, and a dynamic set
 * that SyncPorts reshapes to match a list of ShaderPortSpec values. Dynamic outputs sit at the
 * front of Items, then the fixed ports up to the input anchor, then the dynamic inputs. SyncPorts
 * and Deserialize compute insertion indices the same way. Deserialize rebuilds the dynamic ports
 * from the saved JSON before the base restores their values, and the restoring flag blocks
 * SyncPorts while it runs. The nested Resource looks up its member values by name.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Nodes;
using Galvolia.Collections;
using Galvolia.Composition;
using Galvolia.Editor;
using Galvolia.Engine;
using Galvolia.Serialization;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public abstract class ShaderDynamicNode : GraphNode
{
    /// <summary>
    /// Compared by reference, so two ports with equal names stay distinct; every item not in this
    /// set counts as dynamic.
    /// </summary>
    private readonly HashSet<INodeMember> _fixedPorts = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Fixed port after which dynamic inputs are placed; null places them directly after the
    /// dynamic outputs.
    /// </summary>
    private INodeMember? _inputAnchor;
    /// <summary>
    /// Set only inside Deserialize; SyncPorts returns early while it is true.
    /// </summary>
    private bool _restoring;

    protected ShaderDynamicNode()
    {
    }

    public abstract override Resource ToResource(CompositionContext context);

    public new abstract class Resource : GraphNode.Resource
    {
        private Dictionary<string, int>? _indices;

        /// <summary>
        /// Builds the name-to-index map on first use and keeps it afterwards; with duplicate names
        /// TryAdd keeps the first member's index, and unknown names give -1.
        /// </summary>
        private int IndexOf(string name)
        {
            if (_indices == null)
            {
                _indices = new Dictionary<string, int>(Members.Length, StringComparer.Ordinal);
                for (int i = 0; i < Members.Length; i++)
                {
                    _indices.TryAdd(Members[i].Name.Value, i);
                }
            }

            return _indices.GetValueOrDefault(name, -1);
        }

        private protected T? Get<T>(string name)
        {
            int index = IndexOf(name);
            // Returns default both for an unknown name and for a value whose boxed type is not T,
            // so callers cannot tell the two apart.
            if (index >= 0 && ItemValues[index].GetBoxed() is T value)
            {
                return value;
            }

            return default;
        }

        public ShaderDynamicNode GetOriginal()
        {
            return (ShaderDynamicNode)base.GetOriginal();
        }

        public ShaderDynamicNode RequireOriginal()
        {
            return (ShaderDynamicNode)base.RequireOriginal();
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

    /// <summary>
    /// Call after the subclass has added all of its own ports: every item present now becomes
    /// fixed, and items added later are dynamic. A second call adds whatever items are present
    /// then.
    /// </summary>
    protected void SealFixedPorts(INodeMember? inputAnchor = null)
    {
        _fixedPorts.UnionWith(Items);
        _inputAnchor = inputAnchor;
    }

    private protected bool IsRestoring => _restoring;

    /// <summary>
    /// Lazy filter over Items, so callers that change Items while walking it take a ToArray
    /// snapshot first.
    /// </summary>
    private protected IEnumerable<INodeMember> DynamicPorts =>
        Items.Where(item => !_fixedPorts.Contains(item));

    // Reconciles the dynamic ports with the desired specs. Matching goes by (name, type, kind).
    // Nothing runs during restore or history replay.
    private protected void SyncPorts(IReadOnlyList<ShaderPortSpec> desired)
    {
        if (_restoring || HistoryReplay.IsActive)
        {
            return;
        }

        bool changed = false;

        // Removal runs first and over a snapshot, so ports whose spec vanished or changed type or
        // direction are dropped, along with their connections, before any index is computed.
        foreach (INodeMember item in DynamicPorts.ToArray())
        {
            if (!desired.Any(spec => Matches(spec, item)))
            {
                RemovePort(item);
                changed = true;
            }
        }

        int outputSlot = 0;
        int inputSlot = 0;

        foreach (ShaderPortSpec spec in desired)
        {
            // Example: with two fixed ports and the anchor on the second, specs [out color, in
            // source, in mask] give indices 0, 1+2+0=3 and 1+2+1=4.
            int expected = spec.IsOutput
                ? outputSlot++
                : outputSlot + AnchorOffset() + inputSlot++;

            int index = FindDynamicPort(spec);
            if (index < 0)
            {
                INodeMember member = Create(spec);
                // The spec's default is applied only to a newly created input; an existing
                // matching port keeps its current value.
                if (!spec.IsOutput && spec.Default is { } initial)
                {
                    ((IInputPort)member).Property?.SetValue(initial);
                }

                // Specs are handled in order, so each insert or move settles one slot while the
                // earlier slots are already in place.
                Items.Insert(expected, member);
                changed = true;
            }
            else if (index != expected)
            {
                Items.Move(index, expected);
                changed = true;
            }
        }

        if (changed)
        {
            // Raised once for the whole pass, and only if a port was removed, added or moved.
            RaiseTopologyChanged();
        }
    }

    /// <summary>
    /// Returns the Items index of the first non-fixed item matching the spec, or -1.
    /// </summary>
    private int FindDynamicPort(ShaderPortSpec spec)
    {
        for (int i = 0; i < Items.Count; i++)
        {
            if (!_fixedPorts.Contains(Items[i]) && Matches(spec, Items[i]))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Counts fixed items in Items order up to and including the anchor, skipping dynamic ones; if
    /// the anchor is not in Items, the count covers every fixed item.
    /// </summary>
    private int AnchorOffset()
    {
        if (_inputAnchor is null)
        {
            return 0;
        }

        int count = 0;
        foreach (INodeMember item in Items)
        {
            if (!_fixedPorts.Contains(item))
            {
                continue;
            }

            count++;
            if (ReferenceEquals(item, _inputAnchor))
            {
                break;
            }
        }

        return count;
    }

    /// <summary>
    /// A renamed port, a changed type, or a switch between input and output all fail the match, so
    /// SyncPorts removes the old port and creates a new one instead of updating it.
    /// </summary>
    private static bool Matches(ShaderPortSpec spec, INodeMember item)
    {
        return item.Name.Value == spec.Name
               && item.AssociatedType == spec.Type
               && (item is IOutputPort) == spec.IsOutput;
    }

    private INodeMember Create(ShaderPortSpec spec)
    {
        return spec.IsOutput
            ? CreateOutput(spec.Name, spec.Type, spec.Display)
            : CreateInput(spec.Name, spec.Type, spec.Display);
    }

    // Detaches the port from the graph before removing it.
    private void RemovePort(INodeMember item)
    {
        this.FindHierarchicalParent<GraphModel>()?.DisconnectPort(item);
        Items.Remove(item);
    }

    // Display for a serialized port of the given name.
    private protected virtual DisplayAttribute? DisplayOf(string portName)
    {
        return ShaderPortDisplays.Get(portName);
    }

    /// <summary>
    /// Shorthand for an input spec whose display comes from the shared port display table; value
    /// becomes the default set on the new port.
    /// </summary>
    private protected static ShaderPortSpec Spec<T>(string name, object? value = null)
    {
        return new ShaderPortSpec(name, typeof(T), IsOutput: false, ShaderPortDisplays.Get(name), value);
    }

    // Rebuilds the dynamic ports from the serialized items before the base restores them;
    // automatic reconciliation is suppressed while restoring.
    public override void Deserialize(ICoreSerializationContext context)
    {
        _restoring = true;
        try
        {
            // All current dynamic ports are dropped first, so the saved list alone decides which
            // dynamic ports exist.
            foreach (INodeMember member in DynamicPorts.ToArray())
            {
                Items.Remove(member);
            }

            int outputSlot = 0;
            int inputSlot = 0;
            JsonArray? items = context.GetValue<JsonArray>(nameof(Items));
            if (items != null)
            {
                foreach (JsonObject entry in items.OfType<JsonObject>())
                {
                    // A missing or non-string Name yields null, and the entry is skipped.
                    string? name = (entry["Name"] as JsonValue)?.TryGetValue<string>(out var decoded) == true
                        ? decoded
                        : null;
                    // Skipped entries are those with no name, those whose name belongs to a fixed
                    // port (which stays as the subclass built it), and those that do not
                    // deserialize to a member with a type.
                    if (name is null
                        || _fixedPorts.Any(port => port.Name.Value == name)
                        || CoreSerializer.DeserializeFromJsonObject(entry, typeof(INodeMember)) is not INodeMember member
                        || member.AssociatedType is not { } type)
                    {
                        continue;
                    }

                    bool isOutput = member is IOutputPort;
                    // The deserialized member is read only for its type and direction; a fresh
                    // port is built through Create so it matches what SyncPorts would build, with
                    // its display taken from DisplayOf.
                    INodeMember restored = Create(new ShaderPortSpec(name, type, isOutput, DisplayOf(name), null));

                    int index = isOutput ? outputSlot++ : outputSlot + AnchorOffset() + inputSlot++;
                    Items.Insert(index, restored);
                }
            }

            base.Deserialize(context);
        }
        finally
        {
            // Cleared in finally, so a throwing restore does not leave SyncPorts disabled.
            _restoring = false;
        }
    }
}

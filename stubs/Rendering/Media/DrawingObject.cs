// Stand-in for the renderer: what effects, brushes and geometries share: a list of their own
// properties (for the nodes that wrap them) and a resource that snapshots those values. No GPU.
using System.Reflection;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics.Rendering;

namespace Galvolia.Media;

public interface IDrawingObject
{
    // The object's own IProperty members, in declaration order, named after the C# property.
    IReadOnlyList<IProperty> Properties { get; }
}

internal static class DrawingObjectProperties
{
    /// <summary>
    /// Names, validates and owns the IProperty members declared below <paramref name="baseType"/>.
    /// Run from the base constructor: derived property initializers have run by then.
    /// </summary>
    public static IReadOnlyList<IProperty> Attach(EngineObject owner, Type baseType)
    {
        var list = new List<IProperty>();
        foreach (PropertyInfo info in owner.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (info.DeclaringType is not { } declaring || declaring == baseType || !baseType.IsAssignableFrom(declaring)
                || !typeof(IProperty).IsAssignableFrom(info.PropertyType) || info.GetValue(owner) is not IProperty property)
                continue;

            Attribute[] attributes = info.GetCustomAttributes().ToArray();
            property.SetValidator(property.CreateValidator(attributes));
            property.SetAttributes(info.Name, attributes);
            property.SetOwnerObject(owner);
            list.Add(property);
        }

        return list;
    }
}

/// <summary>
/// Reads the original's property values on each reconcile and, when any differs (or the original
/// is another object), captures them again and bumps the version.
/// </summary>
public abstract class PropertySnapshotResource : EngineObject.Resource
{
    private object?[]? _values;

    public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
    {
        // A picture is compared with its version too, since it can change in place.
        object?[] values = ((IDrawingObject)obj).Properties.Select(p => p.GetValue())
            .Select(value => value is RenderNode node ? (node, node.Version) : value).ToArray();
        if (_values is null || !ReferenceEquals(GetOriginal(), obj) || !values.SequenceEqual(_values))
        {
            _values = values;
            Capture(obj);
            versionBumped = true;
        }

        // Last, so the base counts this reconcile's change in Version.
        base.Reconcile(obj, context, ref versionBumped);
    }

    protected abstract void Capture(EngineObject obj);
}

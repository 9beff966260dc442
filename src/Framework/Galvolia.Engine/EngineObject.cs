/*
 * Base of project objects that serialize their Name and render through a separately created
 * Resource. A Resource remembers the object it was last reconciled with and counts versions.
 * ResourceReconciler updates cached fields and child resources from their objects and raises a
 * shared versionBumped flag, which the base Reconcile turns into one Version increment.
 */
using Galvolia.Composition;
using Galvolia.Serialization;

namespace Galvolia.Engine;

/// <summary>
/// An object of the project that renders through a Resource, a snapshot that is reconciled with it
/// before each use.
/// </summary>
public abstract class EngineObject : Hierarchical, ICoreObject
{
    public IProperty<string> Name { get; } = Property.CreateValue(string.Empty);

    public abstract Resource ToResource(CompositionContext context);

    public virtual void Serialize(ICoreSerializationContext context)
    {
        context.SetValue(nameof(Name), Name.Value);
    }

    public virtual void Deserialize(ICoreSerializationContext context)
    {
        if (context.GetValue<string>(nameof(Name)) is { } name)
            Name.Value = name;
    }

    public abstract class Resource : IDisposable
    {
        /// <summary>
        /// Null until the first Reconcile, and RequireOriginal throws in that case.
        /// </summary>
        private EngineObject? _original;

        public bool IsDisposed { get; private set; }

        public int Version { get; private set; }

        public EngineObject? GetOriginal() => _original;

        public EngineObject RequireOriginal()
            => _original ?? throw new InvalidOperationException($"{GetType().Name} has not been reconciled with its object.");

        /// <summary>
        /// Version grows by one only if the flag is already true, so an override that compares its
        /// fields before calling this gets one increment for any number of changes.
        /// </summary>
        public virtual void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            _original = obj;
            if (versionBumped)
                Version++;
        }

        public void Dispose()
        {
            // A second Dispose returns at once.
            if (IsDisposed)
                return;

            Dispose(true);
            IsDisposed = true;
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

/// <summary>
/// Marks a property that serialization leaves out.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class NotAutoSerializedAttribute : Attribute
{
}

public static class ResourceReconciler
{
    public static void ReconcileValue<T>(
        EngineObject.Resource owner, CompositionContext context, IProperty<T> property, ref T field, ref bool versionBumped)
    {
        T value = property.Value;
        // The field is written and the flag raised only when the default comparer finds the values
        // differ.
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            versionBumped = true;
        }
    }

    // Creates the resource of a new object, reconciles that of the same object and disposes that
    // of an object that is gone.
    public static void ReconcileResource<TResource>(
        CompositionContext context, EngineObject? obj, ref TResource? resource, ref bool versionBumped)
        where TResource : EngineObject.Resource
    {
        // If the child object is swapped from A to B, A's resource is disposed here and B's is
        // created below; the flag is raised either way.
        if (resource != null && (obj == null || !ReferenceEquals(resource.GetOriginal(), obj)))
        {
            resource.Dispose();
            resource = null;
            versionBumped = true;
        }

        if (obj == null)
            return;

        if (resource == null)
        {
            // The cast throws InvalidCastException if ToResource returns another resource type.
            resource = (TResource)obj.ToResource(context);
            versionBumped = true;
        }
        else
        {
            resource.Reconcile(obj, context, ref versionBumped);
        }
    }
}

namespace Galvolia;

public interface IHierarchical
{
    IHierarchical? HierarchicalParent { get; }
}

public interface ICoreObject
{
    IProperty<string> Name { get; }
}

public interface INotifyEdited
{
    event EventHandler? Edited;
}

/// <summary>
/// An object that knows its parent and attaches its own properties through ScanProperties.
/// </summary>
public abstract class Hierarchical : IHierarchical
{
    public IHierarchical? HierarchicalParent { get; internal set; }

    public T? FindHierarchicalParent<T>()
        where T : class
    {
        for (IHierarchical? parent = HierarchicalParent; parent != null; parent = parent.HierarchicalParent)
        {
            if (parent is T found) return found;
        }

        return null;
    }

    // The overrides are lazy iterators, so the scan only takes effect once it is enumerated.
    protected void ScanProperties<T>()
    {
        foreach (IProperty _ in ScanPropertiesCore<T>())
        {
        }
    }

    protected virtual IEnumerable<IProperty> ScanPropertiesCore<T>() => [];
}

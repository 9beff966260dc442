namespace Galvolia.Extensibility;

public interface IPropertyAdapter
{
    Type PropertyType { get; }

    object? GetValue();

    void SetValue(object? value);
}

public interface IPropertyAdapter<T> : IPropertyAdapter
{
    new T GetValue();

    void SetValue(T value);
}

/// <summary>
/// Gives a port read and write access to a property, its own or its owner's.
/// </summary>
public sealed class PropertyAdapter<T>(IProperty<T> property) : IPropertyAdapter<T>
{
    public IProperty<T> Property { get; } = property;

    public Type PropertyType => typeof(T);

    public T GetValue() => Property.Value;

    public void SetValue(T value) => Property.Value = value;

    object? IPropertyAdapter.GetValue() => Property.Value;

    void IPropertyAdapter.SetValue(object? value) => Property.Value = (T)value!;
}

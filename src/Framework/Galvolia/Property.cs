/*
 * The property contract: a named, typed value carrying attributes, with an owner and an optional
 * validator. ValueOnlyProperty stores one value and ignores any assignment that equals the current
 * value or that its validator rejects; every other assignment raises ValueChanged. ListProperty is
 * an observable list that reads out as an array copy and is replaced item by item. Validators come
 * from ValidationAttributes through CreateValidator and are installed with SetValidator.
 */
using System.ComponentModel.DataAnnotations;
using Galvolia.Validation;

namespace Galvolia;

public interface IProperty
{
    string Name { get; }

    Type PropertyType { get; }

    IReadOnlyList<Attribute> Attributes { get; }

    object? GetValue();

    void SetValue(object? value);

    IValidator? CreateValidator(Attribute[] attributes);

    void SetValidator(IValidator? validator);

    void SetAttributes(string name, Attribute[] attributes);

    void SetOwnerObject(object? owner);
}

public interface IProperty<T> : IProperty
{
    T Value { get; set; }

    event EventHandler? ValueChanged;
}

public interface IListProperty<T> : IProperty, IList<T>
{
}

public interface IExpressionProperty<T> : IProperty<T>
{
}

public static class Property
{
    public static IProperty<T> CreateValue<T>(T value) => new ValueOnlyProperty<T>(value);
}

/// <summary>
/// A property that holds its value itself. A validator that rejects a value leaves the old one.
/// </summary>
public class ValueOnlyProperty<T>(T value, IValidator<T>? validator = null) : IProperty<T>
{
    private T _value = value;
    private IValidator<T>? _validator = validator;

    public string Name { get; private set; } = string.Empty;

    public Type PropertyType => typeof(T);

    public IReadOnlyList<Attribute> Attributes { get; private set; } = [];

    public object? Owner { get; private set; }

    // Whether the value is disposed with the property; records that share media set it off.
    public bool OwnsValue { get; init; } = true;

    public event EventHandler? ValueChanged;

    public T Value
    {
        get => _value;
        set
        {
            // An equal value raises no event, and a rejected value is dropped silently, keeping
            // the old one.
            if (EqualityComparer<T>.Default.Equals(_value, value) || _validator?.IsValid(value) == false)
                return;

            _value = value;
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public object? GetValue() => _value;

    /// <summary>
    /// A value of another type throws InvalidCastException.
    /// </summary>
    public void SetValue(object? value) => Value = (T)value!;

    public IValidator? CreateValidator(Attribute[] attributes)
    {
        ValidationAttribute[] rules = attributes.OfType<ValidationAttribute>().ToArray();
        // Without validation attributes there is no validator.
        return rules.Length == 0 ? null : new AttributeValidator<T>(rules);
    }

    /// <summary>
    /// A validator for another type becomes null, which removes validation.
    /// </summary>
    public void SetValidator(IValidator? validator) => _validator = validator as IValidator<T>;

    public void SetAttributes(string name, Attribute[] attributes)
    {
        Name = name;
        Attributes = attributes;
    }

    public void SetOwnerObject(object? owner) => Owner = owner;
}

public class ListProperty<T> : Galvolia.Collections.CoreList<T>, IListProperty<T>
{
    public string Name { get; private set; } = string.Empty;

    public Type PropertyType => typeof(IList<T>);

    public IReadOnlyList<Attribute> Attributes { get; private set; } = [];

    /// <summary>
    /// A copy, so later changes to the list do not show in it.
    /// </summary>
    public object? GetValue() => this.ToArray();

    public void SetValue(object? value)
    {
        // Raises a Reset notification, then one Add notification per item.
        Clear();
        foreach (T item in (IEnumerable<T>)value!) Add(item);
    }

    /// <summary>
    /// Lists take no validator, and SetValidator and SetOwnerObject ignore their arguments.
    /// </summary>
    public IValidator? CreateValidator(Attribute[] attributes) => null;

    public void SetValidator(IValidator? validator)
    {
    }

    public void SetAttributes(string name, Attribute[] attributes)
    {
        Name = name;
        Attributes = attributes;
    }

    public void SetOwnerObject(object? owner)
    {
    }
}

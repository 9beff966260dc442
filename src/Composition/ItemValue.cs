/*
 * Holds one member's value during evaluation and fills it from another item value, a property
 * adapter or a key-frame animation. PropagateFrom tries, in order, a typed read, a cast of the
 * boxed value, the registered receivers and then IConvertible conversion. The first two report
 * Success and the last two report Converted. TryCopyFrom and TryLoadFromAnimation use only the
 * cast and the conversion.
 */
using Galvolia.Animation;
using Galvolia.Extensibility;

namespace Galvolia.NodeGraph.Composition;

/// <summary>
/// The value of one member during evaluation.
/// </summary>
public class ItemValue<T> : IReadOnlyItemValue<T>
{
    /// <summary>
    /// Created on first registration; null means no receivers.
    /// </summary>
    private List<ItemValueReceiver<T>>? _receivers;

    public T Value { get; set; } = default!;

    public T GetValue() => Value;

    public object? GetBoxed() => Value;

    /// <summary>
    /// A receiver converts values of other types, e.g. a picture into a shader image; the first
    /// that accepts wins.
    /// </summary>
    public void RegisterReceiver(ItemValueReceiver<T> receiver) => (_receivers ??= []).Add(receiver);

    public PropagateResult PropagateFrom(IItemValue source)
    {
        object? boxed = source.GetBoxed();
        // A typed source is read without boxing.
        if (source is IReadOnlyItemValue<T> typed)
        {
            Value = typed.GetValue();
            return PropagateResult.Success;
        }

        // Null passes only when T is a reference or nullable type; null into a float falls through
        // to the receivers and conversion.
        if (boxed is T value || (boxed is null && default(T) is null))
        {
            Value = (T)boxed!;
            return PropagateResult.Success;
        }

        foreach (ItemValueReceiver<T> receiver in _receivers ?? [])
        {
            if (receiver(source, out T received))
            {
                Value = received;
                return PropagateResult.Converted;
            }
        }

        if (TryConvert(boxed, out T converted))
        {
            Value = converted;
            return PropagateResult.Converted;
        }

        return PropagateResult.Failed;
    }

    public bool TryCopyFrom(IPropertyAdapter source)
    {
        if (source is IPropertyAdapter<T> typed)
        {
            Value = typed.GetValue();
            return true;
        }

        return TryAssign(source.GetValue());
    }

    public bool TryLoadFromAnimation(IKeyFrameAnimation animation, MediaTime time) => TryAssign(animation.Interpolate(time));

    private bool TryAssign(object? boxed)
    {
        if (boxed is T value)
        {
            Value = value;
            return true;
        }

        if (TryConvert(boxed, out T converted))
        {
            Value = converted;
            return true;
        }

        return false;
    }

    // Numbers, booleans, enums and strings convert among themselves; other values don't.
    private static bool TryConvert(object? boxed, out T converted)
    {
        converted = default!;
        Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            // Strings are excluded; a numeric value such as 2.0 becomes Convert.ToInt64 = 2 and
            // then the enum member with value 2.
            if (boxed is IConvertible && target.IsEnum && boxed is not string)
            {
                converted = (T)Enum.ToObject(target, Convert.ToInt64(boxed));
                return true;
            }

            if (boxed is IConvertible && typeof(IConvertible).IsAssignableFrom(target) && !target.IsEnum)
            {
                // Invariant culture, so "1.5" parses with a dot; float 2.7 to int gives 3, because
                // Convert rounds.
                converted = (T)Convert.ChangeType(boxed, target, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
        }

        // A conversion that throws one of the caught exceptions also ends here with default.
        return false;
    }

    public virtual void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}

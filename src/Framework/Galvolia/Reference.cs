namespace Galvolia;

/// <summary>
/// A nullable link to another object, kept in properties so that it can be observed.
/// </summary>
public readonly record struct Reference<T>(T? Value)
    where T : class
{
    public bool IsNull => Value is null;

    public static implicit operator Reference<T>(T? value) => new(value);
}

/// <summary>
/// A position on the timeline.
/// </summary>
public readonly record struct MediaTime(TimeSpan Time)
{
    public static MediaTime FromSeconds(double seconds) => new(TimeSpan.FromSeconds(seconds));

    public double ToSeconds() => Time.TotalSeconds;

    public static MediaTime operator +(MediaTime a, MediaTime b) => new(a.Time + b.Time);

    public static MediaTime operator -(MediaTime a, MediaTime b) => new(a.Time - b.Time);
}

using System.ComponentModel.DataAnnotations;

namespace Galvolia.Validation;

public interface IValidator
{
}

public interface IValidator<T> : IValidator
{
    bool IsValid(T value);
}

// Built from a property's validation attributes (Range and the like).
internal sealed class AttributeValidator<T>(ValidationAttribute[] rules) : IValidator<T>
{
    public bool IsValid(T value) => rules.All(rule => rule.IsValid(value));
}

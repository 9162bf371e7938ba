// Stand-in for the platform's base types in FendaVia.Em2s (argument checks, localizable text, entity
// sets); the platform's own assembly is not available.
using System.Collections.ObjectModel;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s;

public static class ValidationHelper
{
    public static void IsNotNull(object? value, string name)
    {
        if (value is null)
            throw new ArgumentNullException(name);
    }

    public static void IsNotEmpty(string? value, string name)
    {
        if (string.IsNullOrEmpty(value))
            throw new ArgumentException("The value must not be empty.", name);
    }

    public static void IsTrue<TException>(bool condition, string? name = null) where TException : Exception
    {
        if (!condition)
            throw (TException)Activator.CreateInstance(typeof(TException), $"The condition {name} is not met.")!;
    }
}

public sealed record LocalizableString(string Value)
{
    public static LocalizableString FromString(string value) => new(value);

    public override string ToString() => Value;
}

public class ReadOnlyEntitySet(IList<IEntityBase> entities) : ReadOnlyCollection<IEntityBase>(entities);

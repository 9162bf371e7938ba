/*
 * Sealed exception type whose only constructor takes a message.
 */
namespace FendaVia.Em2s.Runtime;

public sealed class NotSupportedInMinimalModeException : Exception
{
    public NotSupportedInMinimalModeException(string message) : base(message)
    {
    }
}

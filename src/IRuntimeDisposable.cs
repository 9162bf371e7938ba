/*
 * Contract with one parameterless Dispose method, not inheriting IDisposable.
 */
namespace FendaVia.Em2s.Runtime;

public interface IRuntimeDisposable
{
    void Dispose();
}

/*
 * Runtime contract that reports its current RuntimeStatus and starts or stops asynchronously with
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FendaVia.Em2s.Runtime;

public interface IEm2sRuntime
{
    RuntimeStatus Status { get; }
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}

using System.Threading.Tasks;
using System.Threading;

namespace FendaVia.Em2s.Runtime
{
    /// <summary>
    /// Represents a task that is executed during application startup.
    /// </summary>
    public interface IStartupTask
    {
        /// <summary>
        /// Gets the display name of the startup task.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets a value indicating whether the original exception is rethrown when the task fails.
        /// </summary>
        bool RethrowException { get; }

        /// <summary>
        /// Executes the startup task.
        /// </summary>
        /// <param name="cancellationToken">Token used to cancel the task.</param>
        /// <returns>A task that completes when the startup task has finished.</returns>
        Task ExecuteAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the execution order for startup tasks.
        /// </summary>
        int Order => 0;
    }
}

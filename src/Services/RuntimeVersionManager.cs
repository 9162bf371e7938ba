/*
 * ApplyAsync validates first, then holds a one-slot semaphore while it closes the running version
 * and brings up the new one. CloseAsync, which the runtime calls on stop, takes the same
 * semaphore, so a switch and a close never interleave. Closing waits on the scheduler's
 * NoMoreTaskScheduledOnVersion event for the old version's runs to end. Only then does the
 * execution manager close and that version's services get disposed.
 */
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime.VersionScope;

namespace FendaVia.Em2s.Runtime.Services;

/// <summary>
/// Switches the running configuration version: the old one's task triggers stop and its running
/// tasks end, it closes (its Closing hooks, then its versioned services disposed), and the new one
/// loads, becomes current, starts and has its tasks scheduled.
/// </summary>
internal sealed class RuntimeVersionManager(
    IConfigurationApplication configurationApplication,
    IExecutionManager executionManager,
    IRuntimeCurrentVersionManager currentVersionManager,
    IRuntimeVersionedServiceManager versionedServiceManager,
    IRuntimeScheduler scheduler,
    System.IServiceProvider serviceProvider,
    ILogger<RuntimeVersionManager> logger) : IRuntimeVersionManager
{
    /// <summary>
    /// A SemaphoreSlim rather than a lock, since the guarded work awaits.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public Task<ConfigurationVersionValidationResults> ApplyLatestClosedVersionAsync(IProgress progress = null, ConfigurationUser user = null) =>
        ApplyAsync(configurationApplication.ClosedVersions.Max(version => (int?)version), progress, user);

    public async Task<ConfigurationVersionValidationResults> ApplyAsync(int? versionId = null, IProgress progress = null, ConfigurationUser user = null)
    {
        // Validation runs before the wait, so an invalid request leaves the running version
        // untouched.
        var result = configurationApplication.Validate(versionId);
        if (!result.IsValid)
        {
            logger.LogWarning("Configuration version {Version} not applied: {Errors}", versionId, string.Join(" ", result.Errors));
            return result;
        }

        await gate.WaitAsync();
        try
        {
            await CloseRunningVersionAsync();
            executionManager.Load(versionId!.Value);
            // Set before LoadServices, so the versioned services created there belong to the new
            // version. Tasks are scheduled after Start because modules register them while
            // starting.
            currentVersionManager.SetCurrentVersion(versionId.Value);
            versionedServiceManager.LoadServices(serviceProvider);
            executionManager.Start();
            scheduler.ScheduleTasks(executionManager.ExecutionContext!, executionManager.ScheduledTasks);
            logger.LogInformation("Configuration version {Version} started", versionId);
        }
        finally
        {
            gate.Release();
        }
        return result;
    }

    /// <summary>
    /// Closes the running version, if one runs.
    /// </summary>
    public async Task CloseAsync()
    {
        await gate.WaitAsync();
        try
        {
            await CloseRunningVersionAsync();
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task CloseRunningVersionAsync()
    {
        // No context or a null VersionId means nothing runs, so there is nothing to close.
        if (executionManager.ExecutionContext?.EntityStore.VersionId is not int version)
            return;
        // Stopping the triggers first means no new run can be counted on this version while
        // waiting.
        scheduler.StopTriggersOfTasks();
        // Continuations run asynchronously, so a TrySetResult inside the scheduler's finally block
        // does not carry the rest of the close onto that thread.
        var noTaskRuns = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<int> lastTaskEnded = (_, endedVersion) =>
        {
            if (endedVersion == version)
                noTaskRuns.TrySetResult();
        };
        // Subscribing before the check means a last run that ends in between still completes the
        // wait. TrySetResult tolerates being called twice.
        scheduler.NoMoreTaskScheduledOnVersion += lastTaskEnded;
        if (!scheduler.HasRunningTaskOnVersion(version))
            noTaskRuns.TrySetResult();
        await noTaskRuns.Task;
        scheduler.NoMoreTaskScheduledOnVersion -= lastTaskEnded;
        executionManager.Close();
        versionedServiceManager.DisposeServices(version);
        logger.LogInformation("Configuration version {Version} closed", version);
    }
}

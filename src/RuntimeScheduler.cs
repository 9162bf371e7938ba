/*
 * Every run, manual or triggered, goes through Start. Start records the run with its version in
 * the runs list under one lock and removes it when its workflow ends. IsIdle, CurrentActivity and
 * the per-version counts all read that list, and each change is reported to the progress
 * subscribers. When the last run of a version ends, NoMoreTaskScheduledOnVersion is raised with
 * that version; the version manager waits for this after StopTriggersOfTasks before closing the
 * version. Triggered tasks loop on timers until the trigger token they were scheduled with is
 * cancelled.
 */
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime.VersionScope;

namespace FendaVia.Em2s.Runtime;

/// <summary>
/// Runs workflows, and the tasks that a version schedules by their triggers. Each run is counted on
/// the version that is current when it starts, so that a version switch can wait for its end.
/// </summary>
internal sealed class RuntimeScheduler(IRuntimeCurrentVersionManager currentVersionManager, ILogger<RuntimeScheduler> logger) : IRuntimeScheduler
{
    /// <summary>
    /// Guards runs, subscribers, the event field and the swap of the trigger source.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// A list rather than a set, because the same version and name can run twice. Remove takes out
    /// one equal entry.
    /// </summary>
    private readonly List<(int Version, LocalizableString Name)> runs = new();
    private readonly List<ISchedulerReportingExecutionProgress> subscribers = new();
    /// <summary>
    /// Replaced after each cancel, so tasks scheduled after a stop get a live token.
    /// </summary>
    private CancellationTokenSource triggers = new();
    private EventHandler<int>? noMoreTaskScheduledOnVersion;

    event EventHandler<int> IRuntimeScheduler.NoMoreTaskScheduledOnVersion
    {
        add { lock (gate) noMoreTaskScheduledOnVersion += value; }
        remove { lock (gate) noMoreTaskScheduledOnVersion -= value; }
    }

    bool IRuntimeScheduler.IsIdle
    {
        get { lock (gate) return runs.Count == 0; }
    }

    string IRuntimeScheduler.CurrentActivity
    {
        get { lock (gate) return CurrentActivity; }
    }

    /// <summary>
    /// Callers must hold the gate. With two runs it gives "Running " followed by both names joined
    /// by ", ".
    /// </summary>
    private string CurrentActivity => runs.Count == 0 ? "Idle" : "Running " + string.Join(", ", runs.Select(run => run.Name));

    /// <summary>
    /// CancellationToken.None is never cancelled, so Start never returns null here.
    /// </summary>
    public ITaskInstance Run(IExecutionContext executionContext, LocalizableString name, ITaskWorkflowFactory workFlowFactory, RunnableTaskOptions options) =>
        Start(executionContext, name, workFlowFactory, CancellationToken.None)!;

    void IRuntimeScheduler.ScheduleTasks(IExecutionContext executionContext, ScheduledTasksConfiguration configuration)
    {
        // One token is read for the whole batch, so a later StopTriggersOfTasks cancels all of
        // these tasks. The trigger loops are not awaited.
        var token = triggers.Token;
        foreach (var task in configuration)
            _ = TriggerAsync(executionContext, task, token);
    }

    void IRuntimeScheduler.StopTriggersOfTasks()
    {
        lock (gate)
        {
            // Cancelling under the gate pairs with the cancellation check in Start.
            triggers.Cancel();
            triggers = new CancellationTokenSource();
        }
    }

    /// <summary>
    /// Starts a run unless its trigger is stopped; both happen under the lock, so once the triggers
    /// are stopped every run they started is counted.
    /// </summary>
    private ITaskInstance? Start(IExecutionContext executionContext, LocalizableString name, ITaskWorkflowFactory workFlowFactory, CancellationToken trigger)
    {
        // When there is no current version, the run is counted as version 0.
        var run = (Version: currentVersionManager.GetCurrentVersion() ?? 0, Name: name);
        lock (gate)
        {
            // This check shares the lock with the cancel, so a run is either refused or counted
            // before StopTriggersOfTasks returns. The version manager's count taken afterwards
            // therefore cannot miss it.
            if (trigger.IsCancellationRequested)
                return null;
            runs.Add(run);
        }
        // Called outside the lock, so subscribers run without holding the gate.
        Report();
        // The workflow is created and awaited on the thread pool. Its exception faults the
        // returned Completion instead of reaching the caller.
        var completion = Task.Run(async () =>
        {
            try
            {
                await workFlowFactory.Create(new TaskWorkflowCreationContext(executionContext)).ExecuteAsync();
            }
            finally
            {
                // The handler is chosen under the lock but invoked outside it. With runs (3,A),
                // (3,B) and (4,C): when A ends, B is still on 3, so nothing fires; when B ends,
                // none remain on 3, so the event fires with 3.
                EventHandler<int>? lastOfVersion;
                lock (gate)
                {
                    runs.Remove(run);
                    lastOfVersion = runs.Any(other => other.Version == run.Version) ? null : noMoreTaskScheduledOnVersion;
                }
                Report();
                lastOfVersion?.Invoke(this, run.Version);
            }
        });
        return new TaskInstance(name, completion);
    }

    bool IRuntimeScheduler.HasRunningTaskOnVersion(int versionId) => ((IRuntimeScheduler)this).NumberOfRunningTaskOnVersion(versionId) > 0;

    int IRuntimeScheduler.NumberOfRunningTaskOnVersion(int versionId)
    {
        lock (gate)
            return runs.Count(run => run.Version == versionId);
    }

    void IRuntimeScheduler.SubscribeExecutionProgress(ISchedulerReportingExecutionProgress progress)
    {
        lock (gate)
            subscribers.Add(progress);
    }

    void IRuntimeScheduler.UnsubscribeExecutionProgress(ISchedulerReportingExecutionProgress progress)
    {
        lock (gate)
            subscribers.Remove(progress);
    }

    /// <summary>
    /// Runs the task at every tick of its trigger until the triggers are stopped.
    /// </summary>
    private async Task TriggerAsync(IExecutionContext executionContext, ScheduledTaskConfiguration task, CancellationToken token)
    {
        // The first tick comes one Interval after scheduling, not at once.
        using var timer = new PeriodicTimer(task.Options.Interval);
        try
        {
            // Awaiting each Completion keeps one run per task at a time, and a tick missed during
            // a long run is delivered right after it. The loop ends when the wait throws on
            // cancellation or when Start refuses the run.
            while (await timer.WaitForNextTickAsync(token) && Start(executionContext, task.Name, task.WorkflowFactory, token) is { } instance)
            {
                try
                {
                    await instance.Completion;
                }
                catch (Exception exception)
                {
                    // A failed run is logged and the loop goes on to the next tick.
                    logger.LogError(exception, "Scheduled task {Task} failed", task.Name);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Hands the current activity to every progress subscriber.
    /// </summary>
    private void Report()
    {
        string activity;
        ISchedulerReportingExecutionProgress[] reporting;
        lock (gate)
        {
            // Taking a snapshot under the lock lets subscribers subscribe or unsubscribe while
            // reports go out.
            activity = CurrentActivity;
            reporting = subscribers.ToArray();
        }
        foreach (var progress in reporting)
            progress.Report(activity);
    }

    private sealed record TaskInstance(LocalizableString Name, Task Completion) : ITaskInstance;

    private sealed record TaskWorkflowCreationContext(IExecutionContext ExecutionContext) : ITaskWorkflowCreationContext;
}

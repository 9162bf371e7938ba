using System;
using FendaVia.Em2s.Execution;

namespace FendaVia.Em2s.Runtime;

/// <summary>
/// Members marked internal are reachable only through this assembly's runtime.
/// </summary>
public interface IRuntimeScheduler : IScheduler
{
    /// <summary>
    /// Raised with a version id once no task remains scheduled on that version, so the version can
    /// then be closed.
    /// </summary>
    internal event EventHandler<int> NoMoreTaskScheduledOnVersion;

    internal bool IsIdle { get; }
    internal string CurrentActivity { get; }

    /// <summary>
    /// Runs the specified workflow.
    /// </summary>
    /// <param name="executionContext">The execution context.</param>
    /// <param name="name">The name of the workflow.</param>
    /// <param name="workFlowFactory">The work flow factory.</param>
    /// <param name="options">The options.</param>
    /// <returns></returns>
    ITaskInstance Run(IExecutionContext executionContext, LocalizableString name, ITaskWorkflowFactory workFlowFactory, RunnableTaskOptions options);
    /// <summary>
    /// Schedules tasks from a configuration bound to the given execution context.
    /// </summary>
    internal void ScheduleTasks(IExecutionContext executionContext, ScheduledTasksConfiguration configuration);
    internal void SubscribeExecutionProgress(ISchedulerReportingExecutionProgress progress);
    /// <summary>
    /// Lets a version switch wait until tasks still running on the old version have finished.
    /// </summary>
    internal bool HasRunningTaskOnVersion(int versionId);
    internal int NumberOfRunningTaskOnVersion(int versionId);
    /// <summary>
    /// Stops triggers from firing, so no new runs start.
    /// </summary>
    internal void StopTriggersOfTasks();
    internal void UnsubscribeExecutionProgress(ISchedulerReportingExecutionProgress progress);
}

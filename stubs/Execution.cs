// Stand-in for the platform's FendaVia.Em2s.Execution assembly: module contracts and their contexts,
// task workflow contracts and options, with only the members the runtime calls.
using System.Collections.ObjectModel;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s.Execution;

/// <summary>
/// The entities of one configuration version; VersionId is null when no version runs.
/// </summary>
public interface IEntityStore
{
    int? VersionId { get; }
}

public sealed record EntityStore(int? VersionId) : IEntityStore;

public interface IExecutionContext : IServiceProvider
{
    IEntityStore EntityStore { get; }
}

public interface IExecutionApplicationModuleLoadingContext : IExecutionContext
{
    ReadOnlyEntitySet Entities { get; }
}

public interface IExecutionApplicationModuleLoadedContext : IExecutionContext
{
}

public interface IExecutionApplicationModuleStartingContext : IExecutionContext
{
    void RegisterTask(LocalizableString name, ITaskWorkflowFactory workflowFactory, ScheduledTaskOptions options);
}

public interface IExecutionApplicationModuleStartedContext : IExecutionContext
{
}

public interface IExecutionApplicationModuleClosingContext : IExecutionContext
{
}

public sealed class SiteApplication
{
    public static SiteApplication Default { get; } = new();
}

public class ExecutionApplicationConfiguration(SiteApplication site) : ApplicationConfiguration
{
    public SiteApplication Site { get; } = site;
}

public record ExecutionApplicationModuleSetup(ExecutionApplicationConfiguration Configuration);

public interface IExecutionApplicationModule
{
    void Setup(ExecutionApplicationModuleSetup setup);
    void Loading(IExecutionApplicationModuleLoadingContext context);
    void Loaded(IExecutionApplicationModuleLoadedContext context);
    void Starting(IExecutionApplicationModuleStartingContext context);
    void Started(IExecutionApplicationModuleStartedContext context);
    void Closing(IExecutionApplicationModuleClosingContext context);
}

public interface ITaskWorkflow
{
    Task ExecuteAsync();
}

public interface ITaskWorkflowCreationContext
{
    IExecutionContext ExecutionContext { get; }
}

public interface ITaskWorkflowFactory
{
    ITaskWorkflow Create(ITaskWorkflowCreationContext context);
}

/// <summary>
/// A scheduled task's trigger: it runs every Interval.
/// </summary>
public record ScheduledTaskOptions(TimeSpan Interval);

public class RunnableTaskOptions
{
}

/// <summary>
/// One run of a workflow; Completion ends when the workflow ends.
/// </summary>
public interface ITaskInstance
{
    LocalizableString Name { get; }
    Task Completion { get; }
}

public interface IScheduler
{
}

public interface ISchedulerReportingExecutionProgress
{
    void Report(string activity);
}

public record ScheduledTaskConfiguration(LocalizableString Name, ITaskWorkflowFactory WorkflowFactory, ScheduledTaskOptions Options);

public class ScheduledTasksConfiguration : Collection<ScheduledTaskConfiguration>
{
}

/*
 * Collects scheduled task registrations. The constructor validates and stores the service provider
 * and entity store and starts an empty list. Each RegisterTask call then checks its three
 * arguments and appends one entry holding the name, a workflow factory and the options.
 */
using FendaVia.Em2s.Execution;

namespace FendaVia.Em2s.Runtime;

public class TaskRegistrationContext
{
    /// <summary>
    /// Entries stay in registration order and are not checked for duplicates, so the same name can
    /// be registered twice; the field is internal, so public callers cannot read it.
    /// </summary>
    internal readonly List<(LocalizableString Name, ITaskWorkflowFactory WorkflowFactory, ScheduledTaskOptions Options)> scheduledTasks;
    internal TaskRegistrationContext(IServiceProvider serviceProvider, IEntityStore entityStore)
    {
        ValidationHelper.IsNotNull(serviceProvider, nameof(serviceProvider));
        ValidationHelper.IsNotNull(entityStore, nameof(entityStore));

        ServiceProvider = serviceProvider;
        EntityStore = entityStore;

        scheduledTasks = [];
    }

    public IEntityStore EntityStore { get; }
    public IServiceProvider ServiceProvider { get; }

    public void RegisterTask(LocalizableString name, ITaskWorkflowFactory workflowFactory, ScheduledTaskOptions options)
    {
        ValidationHelper.IsNotNull(name, nameof(name));
        ValidationHelper.IsNotNull(workflowFactory, nameof(workflowFactory));
        ValidationHelper.IsNotNull(options, nameof(options));

        scheduledTasks.Add((name, workflowFactory, options));
    }

    public void RegisterTask(LocalizableString name, Func<ITaskWorkflowCreationContext, ITaskWorkflow> workflowFactory, ScheduledTaskOptions options)
    {
        ValidationHelper.IsNotNull(name, nameof(name));
        ValidationHelper.IsNotNull(workflowFactory, nameof(workflowFactory));
        ValidationHelper.IsNotNull(options, nameof(options));

        // Wraps the delegate in a FunctionTaskWorkFlowFactory so that every stored entry holds an
        // ITaskWorkflowFactory, whichever overload added it.
        scheduledTasks.Add((name, new FunctionTaskWorkFlowFactory(workflowFactory), options));
    }
}

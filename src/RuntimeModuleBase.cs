/*
 * Maps the runtime's module interfaces onto overridable hooks that do nothing by default, so a
 * derived module overrides only the stages it needs. The interface members are implemented
 * explicitly and forward to the matching On hook, wrapping execution contexts in runtime context
 * types; several interface members are left empty. Task registration spans two stages. Initialize
 * copies the callbacks held by the initialization context, and each later Starting call replays
 * them against that version's entity store and registers the resulting scheduled tasks. Starting
 * registers nothing unless Initialize ran earlier on this instance.
 */
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime.Modularity;

namespace FendaVia.Em2s.Runtime;

public abstract class RuntimeModuleBase : IRuntimeModule, IExecutionApplicationModule, IApplicationModule, IConfigurationApplicationModule
{
    /// <summary>
    /// Filled in Initialize and read on every Starting call, for as long as this instance lives.
    /// </summary>
    private readonly List<Action<TaskRegistrationContext>> registerTasksActions = new();

    public void InitializeInfrastructure(InfrastructureInitializationContext context)
    {
        OnInitializeInfrastructure(context);
    }

    void IRuntimeModule.ApplicationShutdown(ApplicationShutdownContext context)
    {
        OnApplicationShutdown(context);
    }

    void IRuntimeModule.ConfigurationApplicationReady(ConfigurationApplicationStartedContext context)
    {
        OnConfigurationApplicationReady(context);
    }

    void IRuntimeModule.ConfigurePipeline(ApplicationPipelineConfigurationContext context)
    {
        OnConfigurePipeline(context);
    }

    void IApplicationModule.Initialize(EntityApplicationModuleInitializationContext context)
    {
    }

    void IRuntimeModule.Initialize(RuntimeInitializationContext context)
    {
        OnInitialize(context);
        LegacyModuleHandler.Handle(this).Initialize(context);
        // The copy is taken after OnInitialize and the legacy handler have run, so task actions
        // added by either are included. It takes every action the context holds at this point, not
        // only those this module added.
        registerTasksActions.AddRange(context.RegisterTasksActions);
    }

    void IExecutionApplicationModule.Loaded(IExecutionApplicationModuleLoadedContext context)
    {
    }

    void IExecutionApplicationModule.Loading(IExecutionApplicationModuleLoadingContext context)
    {
        // The loading context refuses versioned services while the version is loading.
        OnVersionLoading(new RuntimeVersionLoadingContext(context.GetService<IServiceProvider>(), context.Entities));
    }

    async Task IRuntimeModule.RuntimeStartedAsync(RuntimeStartedContext context)
    {
        // The obsolete synchronous hook runs first and the asynchronous one is then awaited, so an
        // override of either one is honoured.
        OnRuntimeStarted(context);
        await OnRuntimeStartedAsync(context);
    }

    void IConfigurationApplicationModule.Setup(ConfigurationApplicationModuleSetup setup)
    {
    }

    void IExecutionApplicationModule.Setup(ExecutionApplicationModuleSetup setup)
    {
    }

    void IConfigurationApplicationModule.Started(IConfigurationApplicationModuleStartedContext context)
    {
    }

    void IExecutionApplicationModule.Started(IExecutionApplicationModuleStartedContext context)
    {
        OnVersionStarted(new RuntimeVersionStartedContext(context.EntityStore, context.GetService<IServiceProvider>()));
    }

    void IExecutionApplicationModule.Starting(IExecutionApplicationModuleStartingContext context)
    {
        // OnVersionStarting runs before any stored task action.
        OnVersionStarting(new RuntimeVersionStartingContext(context.EntityStore, context.GetService<IServiceProvider>()));
        foreach (Action<TaskRegistrationContext> registerTasksAction in registerTasksActions)
        {
            // Each action gets a fresh registration context, so its scheduledTasks holds only that
            // action's tasks and nothing is registered twice by later actions.
            var taskRegistrationContext = new TaskRegistrationContext(context, context.EntityStore);
            registerTasksAction(taskRegistrationContext);
            foreach (var item in taskRegistrationContext.scheduledTasks)
            {
                // With two stored actions that schedule one task each, RegisterTask is called
                // twice for every version start.
                context.RegisterTask(item.Name, item.WorkflowFactory, item.Options);
            }
        }
    }

    void IExecutionApplicationModule.Closing(IExecutionApplicationModuleClosingContext context)
    {
        OnVersionClosing(new RuntimeVersionClosingContext(context.EntityStore, context.GetService<IServiceProvider>()));
    }

    protected virtual void OnApplicationShutdown(ApplicationShutdownContext context)
    {
    }

    protected virtual void OnConfigurationApplicationReady(ConfigurationApplicationStartedContext context)
    {
    }

    protected virtual void OnConfigurePipeline(ApplicationPipelineConfigurationContext context)
    {
    }

    protected virtual void OnInitialize(RuntimeInitializationContext context)
    {
    }

    protected virtual void OnInitializeInfrastructure(InfrastructureInitializationContext context)
    {
    }

    [Obsolete("Use OnRuntimeStartedAsync instead")]
    protected virtual void OnRuntimeStarted(RuntimeStartedContext context)
    {
    }

    protected virtual Task OnRuntimeStartedAsync(RuntimeStartedContext context)
    {
        // The default completes synchronously.
        return Task.CompletedTask;
    }

    protected virtual void OnVersionStarting(RuntimeVersionStartingContext context)
    {
    }

    protected virtual void OnVersionStarted(RuntimeVersionStartedContext context)
    {
    }

    protected virtual void OnVersionLoading(RuntimeVersionLoadingContext context)
    {
    }

    protected virtual void OnVersionClosing(RuntimeVersionClosingContext context)
    {
    }
}

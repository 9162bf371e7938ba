// Stand-in for the platform's execution engine: it loads, starts and closes one configuration version
// at a time by calling every module's execution hooks, and keeps the tasks registered while starting.
namespace FendaVia.Em2s.Execution;

public enum ExecutionState
{
    Stopped,
    Starting,
    Loaded,
    Started,
}

public sealed class ExecutionStateInfo
{
    public ExecutionState State { get; internal set; }
}

public interface IExecutionManager
{
    ExecutionStateInfo ExecutionState { get; }
    /// <summary>
    /// The running version's context, or null when no version runs.
    /// </summary>
    IExecutionContext? ExecutionContext { get; }
    IEntityStore EntityStore { get; }
    ScheduledTasksConfiguration ScheduledTasks { get; }
    void Load(int versionId);
    void Start();
    void Close();
}

public sealed class ExecutionManager(IEnumerable<IExecutionApplicationModule> modules, IServiceProvider services) : IExecutionManager
{
    private VersionContext? version;

    public ExecutionStateInfo ExecutionState { get; } = new();

    public IExecutionContext? ExecutionContext => version;

    public IEntityStore EntityStore => version?.EntityStore ?? new EntityStore(null);

    public ScheduledTasksConfiguration ScheduledTasks => version?.Tasks ?? new();

    /// <summary>
    /// The state is Starting while the Loading and Loaded hooks run.
    /// </summary>
    public void Load(int versionId)
    {
        ExecutionState.State = Execution.ExecutionState.Starting;
        version = new VersionContext(new EntityStore(versionId), services);
        foreach (var module in modules)
            module.Loading(version);
        foreach (var module in modules)
            module.Loaded(version);
        ExecutionState.State = Execution.ExecutionState.Loaded;
    }

    public void Start()
    {
        foreach (var module in modules)
            module.Starting(version!);
        ExecutionState.State = Execution.ExecutionState.Started;
        foreach (var module in modules)
            module.Started(version!);
    }

    public void Close()
    {
        foreach (var module in modules)
            module.Closing(version!);
        ExecutionState.State = Execution.ExecutionState.Stopped;
        version = null;
    }

    private sealed class VersionContext(IEntityStore entityStore, IServiceProvider services) :
        IExecutionApplicationModuleLoadingContext, IExecutionApplicationModuleLoadedContext, IExecutionApplicationModuleStartingContext,
        IExecutionApplicationModuleStartedContext, IExecutionApplicationModuleClosingContext
    {
        public IEntityStore EntityStore => entityStore;

        public ReadOnlyEntitySet Entities { get; } = new([]);

        public ScheduledTasksConfiguration Tasks { get; } = new();

        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public void RegisterTask(LocalizableString name, ITaskWorkflowFactory workflowFactory, ScheduledTaskOptions options) =>
            Tasks.Add(new(name, workflowFactory, options));
    }
}

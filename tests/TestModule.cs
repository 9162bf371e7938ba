/*
 * Implements each runtime hook the tests observe, adding a short line to Hooks from each so that
 * tests can assert their order. OnInitialize registers what the tests probe: an alarm listener, a
 * metrics exporter into Metrics, two startup tasks, a health check, versioned services, and a
 * scheduled task that counts its runs per version in Ticks. The runtime creates the module from
 * its name in configuration, and the module registers itself as a singleton so the startup tasks
 * can receive it through their constructors.
 */
using System.Collections.Concurrent;
using FendaVia.Em2s.Alarms;
using FendaVia.Em2s.Execution;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using OpenTelemetry.Metrics;

namespace FendaVia.Em2s.Runtime.Tests;

/// <summary>
/// The module the runtime tests load by name, as a user's module would be. It records its hooks.
/// </summary>
public sealed class TestModule : RuntimeModuleBase
{
    public List<string> Hooks { get; } = new();
    /// <summary>
    /// Captured so a test can read the database settings without starting the host.
    /// </summary>
    public InfrastructureInitializationContext? Infrastructure { get; private set; }
    public IAlarmListener Listener { get; } = new AlarmListener();
    /// <summary>
    /// Filled by the in-memory exporter when the meter provider flushes.
    /// </summary>
    public List<Metric> Metrics { get; } = new();
    /// <summary>
    /// Runs of the scheduled task "tick", by configuration version.
    /// </summary>
    public ConcurrentDictionary<int, int> Ticks { get; } = new();

    protected override void OnInitializeInfrastructure(InfrastructureInitializationContext context)
    {
        Hooks.Add("InitializeInfrastructure");
        Infrastructure = context;
    }

    protected override void OnInitialize(RuntimeInitializationContext context)
    {
        Hooks.Add("Initialize");
        // Registering this instance lets EarlyTask and FailingTask receive the module through
        // their constructors.
        context.Services.AddSingleton(this);
        context.RegisterAlarm(options => options.RegisterAlarmListener(Listener));
        context.RegisterMetrics(metrics => metrics.AddMeter("Test").AddInMemoryExporter(Metrics));
        // FailingTask is registered before EarlyTask, yet EarlyTask's Order of -1 makes it run
        // first.
        context.RegisterStartupTask<FailingTask>();
        context.RegisterStartupTask<EarlyTask>();
        context.AddHealthCheck<HealthCheck>("test");
        // IVersioned gets one Versioned per configuration version, and FallbackVersioned in
        // Minimal mode; NoFallback has no fallback, so it throws in that mode.
        context.Services.AddVersioned<IVersioned, Versioned, FallbackVersioned>();
        context.RegisterVersionedService<NoFallback>();
        // Each run adds one to the count for the version id of the store it runs in, and
        // AddOrUpdate starts a new version at 1; the 20 ms value passed to ScheduledTaskOptions
        // lets the scheduler tests see the counts pass two quickly.
        context.RegisterTasks(tasks => tasks.RegisterTask(LocalizableString.FromString("tick"), creation => new Workflow(() =>
        {
            Ticks.AddOrUpdate(creation.ExecutionContext.EntityStore.VersionId!.Value, 1, (_, count) => count + 1);
            return Task.CompletedTask;
        }), new ScheduledTaskOptions(TimeSpan.FromMilliseconds(20))));
    }

    /// <summary>
    /// Record.Exception gives null when the call succeeds, so only an InvalidOperationException
    /// counts as refused; the tests expect refused while a version loads.
    /// </summary>
    protected override void OnVersionLoading(RuntimeVersionLoadingContext context) =>
        Hooks.Add("VersionLoading " + (Record.Exception(() => context.GetService(typeof(IVersioned))) is InvalidOperationException ? "refused" : "resolved"));

    protected override void OnVersionStarting(RuntimeVersionStartingContext context) => Hooks.Add("VersionStarting " + context.EntityStore.VersionId);

    protected override void OnVersionStarted(RuntimeVersionStartedContext context) => Hooks.Add("VersionStarted " + context.EntityStore.VersionId);

    protected override void OnVersionClosing(Modularity.RuntimeVersionClosingContext context) => Hooks.Add("VersionClosing " + context.EntityStore.VersionId);

    protected override void OnConfigurePipeline(ApplicationPipelineConfigurationContext context) => Hooks.Add("ConfigurePipeline");

    /// <summary>
    /// Application is cast to IServiceProvider to resolve the runtime; the tests expect the status
    /// Starting at this point.
    /// </summary>
    protected override void OnConfigurationApplicationReady(ConfigurationApplicationStartedContext context) =>
        Hooks.Add("ConfigurationApplicationReady " + ((System.IServiceProvider)context.Application).GetRequiredService<IEm2sRuntime>().Status);

    protected override Task OnRuntimeStartedAsync(RuntimeStartedContext context)
    {
        Hooks.Add("RuntimeStarted");
        return Task.CompletedTask;
    }

    protected override void OnApplicationShutdown(ApplicationShutdownContext context) =>
        Hooks.Add("ApplicationShutdown " + context.ServiceProvider.GetRequiredService<IEm2sRuntime>().Status);

    public interface IVersioned;

    /// <summary>
    /// Implements IDisposable beside IRuntimeDisposable, which versioned services may do.
    /// </summary>
    public sealed class Versioned : IVersioned, IRuntimeDisposable, IDisposable
    {
        /// <summary>
        /// Set by Dispose, so a test can see that a version switch disposed the old instance.
        /// </summary>
        public bool Disposed { get; private set; }

        public void Dispose() => Disposed = true;
    }

    public sealed class FallbackVersioned : IVersioned;

    public sealed class NoFallback;

    /// <summary>
    /// The run lasts until the task returned by the delegate completes, which lets a test hold a
    /// run open.
    /// </summary>
    public sealed class Workflow(Func<Task> run) : ITaskWorkflow
    {
        public Task ExecuteAsync() => run();
    }

    private sealed class AlarmListener : IAlarmListener;

    private sealed class HealthCheck : IHealthCheck
    {
        /// <summary>
        /// Degraded rather than Healthy, with a description the test can match.
        /// </summary>
        public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default) =>
            Task.FromResult(HealthCheckResult.Degraded("checked"));
    }

    private sealed class EarlyTask(TestModule module) : IStartupTask
    {
        public string Name => "early";
        public bool RethrowException => false;
        /// <summary>
        /// Runs before FailingTask, and its RethrowException of false plays no part since it never
        /// throws.
        /// </summary>
        public int Order => -1;

        public Task ExecuteAsync(CancellationToken cancellationToken = default)
        {
            module.Hooks.Add("StartupTask early");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Fails; the setting Test:Rethrow says whether the failure stops the start.
    /// </summary>
    private sealed class FailingTask(TestModule module, IConfiguration configuration) : IStartupTask
    {
        public string Name => "failing";
        /// <summary>
        /// Read on each access; when the setting is missing it is false, so by default the failure
        /// does not stop the start.
        /// </summary>
        public bool RethrowException => configuration.GetValue<bool>("Test:Rethrow");

        public Task ExecuteAsync(CancellationToken cancellationToken = default)
        {
            // The hook line is added before the throw, so the order test still sees this task.
            module.Hooks.Add("StartupTask failing");
            throw new InvalidOperationException("The startup task failed.");
        }
    }
}

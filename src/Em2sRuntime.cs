/*
 * Builds and drives a modular host in three stages that share one module list. Create reads the
 * module types from configuration and instantiates them. It then runs their infrastructure and
 * initialization hooks against the builder's services, merges the alarm, metrics and tracing
 * actions they collected, and registers itself with the execution and version services.
 * ConfigurePipeline must run after Build and before the host starts, because it sets the service
 * provider and host logger that StartAsync and StopAsync use. StartAsync applies the latest closed
 * configuration version unless the mode is Minimal, and StopAsync closes it before the shutdown
 * hooks run.
 */
using System.Runtime.Loader;
using FendaVia.Em2s.Common;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime.Services;
using FendaVia.Em2s.Runtime.VersionScope;
using Microsoft.EntityFrameworkCore;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;

namespace FendaVia.Em2s.Runtime;

/// <summary>
/// Loads the modules named under Em2s:Modules and runs their hooks: the initialization hooks on the
/// builder's services, the pipeline hook once the app is built, then the runtime hooks as the host
/// starts and stops it.
/// </summary>
public sealed class Em2sRuntime : IEm2sRuntime, IModuleService, IHostedService
{
    /// <summary>
    /// Modules are kept in the order of their configuration entries. Every hook walks this list in
    /// that order, and the execution manager receives the same instances.
    /// </summary>
    private readonly List<ModuleDescriptor> modules = new();
    /// <summary>
    /// Starts as a console logger from Create's short-lived factory, which is disposed when Create
    /// returns. ConfigurePipeline swaps in the host's logger before anything logs again.
    /// </summary>
    private ILogger logger;
    /// <summary>
    /// Stays null until ConfigurePipeline runs. StartAsync and StopAsync dereference it, so they
    /// need that call first.
    /// </summary>
    private System.IServiceProvider serviceProvider = null!;

    /// <summary>
    /// Runs once per process, before the first instance is made, so the resolver is in place before
    /// Initialize calls Type.GetType on module names.
    /// </summary>
    static Em2sRuntime()
    {
        // Module assemblies dropped into the program's folder are not in its dependency list.
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            // The resolver is asked only after normal probing fails. An assembly named
            // Sample.Module maps to Sample.Module.dll in the base directory, and returning null
            // lets the load fail as it otherwise would.
            var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
        };
    }

    /// <summary>
    /// Instances come only from Create, which also runs Initialize.
    /// </summary>
    private Em2sRuntime(ILogger logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Moves from None to Starting, then to Running or Faulted. On stop it moves to Stopping, then
    /// Stopped.
    /// </summary>
    public RuntimeStatus Status { get; private set; } = RuntimeStatus.None;

    /// <summary>
    /// Hands out the list itself rather than a copy.
    /// </summary>
    public IEnumerable<ModuleDescriptor> GetModules() => modules;

    /// <summary>
    /// Loads the modules, runs InitializeInfrastructure then Initialize for each of them, and
    /// registers the runtime and what the modules configured.
    /// </summary>
    public static Em2sRuntime Create(WebApplicationBuilder builder)
    {
        // The Logging section filters the console output. The factory is disposed when Create
        // returns.
        using var loggerFactory = LoggerFactory.Create(logging => logging.AddConfiguration(builder.Configuration.GetSection("Logging")).AddConsole());
        var runtime = new Em2sRuntime(loggerFactory.CreateLogger<Em2sRuntime>());
        // Must run before builder.Build, since everything it registers goes into the builder's
        // service collection.
        runtime.Initialize(builder.Services, builder.Configuration);
        return runtime;
    }

    /// <summary>
    /// Runs ConfigurePipeline for each module once the app is built.
    /// </summary>
    public void ConfigurePipeline(WebApplication app)
    {
        serviceProvider = app.Services;
        // The host's logger replaces the one whose factory was disposed at the end of Create.
        logger = serviceProvider.GetRequiredService<ILogger<Em2sRuntime>>();
        ForEachModule(nameof(IRuntimeModule.ConfigurePipeline), module => module.ConfigurePipeline(new ApplicationPipelineConfigurationContext(app, app.Environment)));
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        SetStatus(RuntimeStatus.Starting);
        try
        {
            var configurationApplication = serviceProvider.GetRequiredService<IConfigurationApplication>();
            ForEachModule(nameof(IRuntimeModule.ConfigurationApplicationReady), module => module.ConfigurationApplicationReady(new ConfigurationApplicationStartedContext(configurationApplication)));
            await RunStartupTasksAsync(cancellationToken);
            // The version is applied before the RuntimeStarted hooks, so the started context built
            // below carries its entity store.
            if (serviceProvider.GetRuntimeMode() != RuntimeMode.Minimal)
                await serviceProvider.GetRequiredService<IRuntimeVersionManager>().ApplyLatestClosedVersionAsync();
            var startedContext = new RuntimeStartedContext(serviceProvider.GetRequiredService<IExecutionManager>().EntityStore, serviceProvider);
            foreach (var module in modules)
            {
                // Hooks are awaited one module at a time in list order. An exception skips the
                // remaining modules and lands in the catch below.
                await ((IRuntimeModule)module.Instance).RuntimeStartedAsync(startedContext);
                logger.LogInformation("Module {Module}: RuntimeStarted done", module.Name);
            }
            SetStatus(RuntimeStatus.Running);
        }
        catch (Exception exception)
        {
            logger.LogCritical(exception, "The runtime failed to start");
            SetStatus(RuntimeStatus.Faulted);
            // Rethrowing makes the host's start fail after Status is set to Faulted.
            throw;
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        SetStatus(RuntimeStatus.Stopping);
        // The cast ties this line to the concrete RuntimeVersionManager registration; any other
        // implementation throws InvalidCastException here. Closing first means the version's
        // Closing hooks and service disposal finish before any ApplicationShutdown hook runs.
        await ((RuntimeVersionManager)serviceProvider.GetRequiredService<IRuntimeVersionManager>()).CloseAsync();
        var shutdownContext = new ApplicationShutdownContext(serviceProvider.GetRequiredService<IExecutionManager>().EntityStore, serviceProvider);
        // Nothing catches here, so a throwing hook leaves Status at Stopping.
        ForEachModule(nameof(IRuntimeModule.ApplicationShutdown), module => module.ApplicationShutdown(shutdownContext));
        SetStatus(RuntimeStatus.Stopped);
    }

    private void Initialize(IServiceCollection services, IConfiguration configuration)
    {
        // Each child's key is the module name and its value an assembly-qualified type name. For
        // example, Em2s:Modules:Alarms = "Sample.Alarms, Sample.Alarms" gives a module named
        // Alarms. An unknown type throws. The type must derive from RuntimeModuleBase and have a
        // public parameterless constructor, or the cast or Activator throws.
        foreach (var section in configuration.GetSection("Em2s:Modules").GetChildren())
        {
            var type = Type.GetType(section.Value!, throwOnError: true)!;
            modules.Add(new ModuleDescriptor(section.Key, (RuntimeModuleBase)Activator.CreateInstance(type)!));
            logger.LogInformation("Module {Module} loaded from {Type}", section.Key, type.AssemblyQualifiedName);
        }

        // Declared before it is assigned so the lambda can capture the variable. UseDatabase reads
        // its Type and ConnectionString only when a DbContext is configured later, and by then the
        // variable holds the object.
        InfrastructureInitializationContext infrastructure = null!;
        infrastructure = new InfrastructureInitializationContext(new Em2sRuntimeOptions(services, configuration), builder => UseDatabase(builder, infrastructure));
        // Every module's infrastructure step finishes before any module's Initialize runs.
        ForEachModule(nameof(IRuntimeModule.InitializeInfrastructure), module => module.InitializeInfrastructure(infrastructure));
        // One context per module: each RuntimeModuleBase copies all of its context's task actions.
        var contexts = new List<RuntimeInitializationContext>();
        ForEachModule(nameof(IRuntimeModule.Initialize), module =>
        {
            var context = new RuntimeInitializationContext(services, configuration);
            module.Initialize(context);
            contexts.Add(context);
        });

        // The actions run in module order on one options object, so a later module overwrites an
        // earlier one's value for the same option. That single object is what gets registered.
        var alarmOptions = new RuntimeAlarmManagerOptions();
        foreach (var action in contexts.SelectMany(context => context.ConfigureAlarmActions))
            action(alarmOptions);
        services.AddSingleton(alarmOptions);
        // The WithMetrics and WithTracing lambdas read the contexts list when OpenTelemetry builds
        // its providers. By then every module's actions have been collected.
        services.AddOpenTelemetry()
            .WithMetrics(metrics => contexts.SelectMany(context => context.ConfigureMetricsActions).ToList().ForEach(action => action(metrics)))
            .WithTracing(tracing => contexts.SelectMany(context => context.ConfigureTracesActions).ToList().ForEach(action => action(tracing)));

        // One object sits under three registrations. The hosted-service factory returns this
        // instance, so the host starts and stops the same runtime that Create returned.
        services.AddSingleton<IEm2sRuntime>(this).AddSingleton<IModuleService>(this).AddHostedService(_ => this);
        services.AddSingleton<IConfigurationApplication, ConfigurationApplication>();
        // Built on first resolution from the module instances, in list order.
        services.AddSingleton<IExecutionManager>(provider => new ExecutionManager(modules.Select(module => module.Instance), provider));
        services.AddSingleton<IRootServiceProvider>(provider => new RootServiceProvider(provider));
        services.AddSingleton<IRuntimeCurrentVersionManager, RuntimeCurrentVersionManager>();
        services.AddSingleton<IRuntimeVersionedServiceManager, RuntimeVersionedServiceManager>();
        services.AddSingleton<IRuntimeVersionManager, RuntimeVersionManager>();
        services.AddSingleton<IRuntimeScheduler, RuntimeScheduler>();
    }

    private static void UseDatabase(DbContextOptionsBuilder builder, InfrastructureInitializationContext context)
    {
        // Any database type other than Postgres selects SQL Server.
        if (context.Type == DatabaseType.Postgres)
            builder.UseNpgsql(context.ConnectionString);
        else
            builder.UseSqlServer(context.ConnectionString);
    }

    /// <summary>
    /// Runs the registered startup tasks by Order; a failure is logged and the start goes on, unless
    /// the task asks for its exception to be rethrown.
    /// </summary>
    private async Task RunStartupTasksAsync(CancellationToken cancellationToken)
    {
        // OrderBy is stable, so tasks with equal Order run in their registration order.
        foreach (var task in serviceProvider.GetServices<IStartupTask>().OrderBy(task => task.Order))
        {
            // The filter catches only when RethrowException is false; otherwise the exception
            // passes out to StartAsync, which marks the runtime Faulted. A cancellation from the
            // token is caught and logged like any other failure.
            try
            {
                await task.ExecuteAsync(cancellationToken);
                logger.LogInformation("Startup task {Task} done", task.Name);
            }
            catch (Exception exception) when (!task.RethrowException)
            {
                logger.LogError(exception, "Startup task {Task} failed", task.Name);
            }
        }
    }

    /// <summary>
    /// The step name is used only in the log line. A throwing module stops the loop before its log
    /// entry and before any later module runs.
    /// </summary>
    private void ForEachModule(string step, Action<IRuntimeModule> action)
    {
        foreach (var module in modules)
        {
            action(module.Instance);
            logger.LogInformation("Module {Module}: {Step} done", module.Name, step);
        }
    }

    private void SetStatus(RuntimeStatus status)
    {
        Status = status;
        logger.LogInformation("Runtime status: {Status}", status);
    }

    /// <summary>
    /// TryGetService returns null for an unregistered type, via GetService&lt;T&gt;.
    /// </summary>
    private sealed class RootServiceProvider(System.IServiceProvider provider) : IRootServiceProvider
    {
        public object? GetService(Type serviceType) => provider.GetService(serviceType);

        public T? TryGetService<T>() where T : class => provider.GetService<T>();
    }
}

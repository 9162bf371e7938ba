/*
 * Runs the full host built by TestHost and checks the runtime end to end: the order of module
 * hooks across start and stop, a startup task that aborts the start, and alarm, metric and
 * health-check registrations reaching the host. It also covers database provider selection, one
 * service instance per configuration version, and minimal mode. Each test builds its own host and
 * disposes it with await using, so module state such as Hooks starts empty.
 */
using System.Diagnostics.Metrics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime.Services;
using OpenTelemetry.Metrics;
using static FendaVia.Em2s.Runtime.Tests.TestModule;

namespace FendaVia.Em2s.Runtime.Tests;

public class RuntimeTests
{
    [Fact]
    public async Task HooksRunInOrderAsTheRuntimeStartsAndStops()
    {
        var (app, runtime, module) = TestHost.Build();
        await using var _ = app;
        // Before StartAsync runs, the status is None.
        Assert.Equal(RuntimeStatus.None, runtime.Status);

        await app.StartAsync();
        Assert.Equal(RuntimeStatus.Running, runtime.Status);
        await app.StopAsync();

        Assert.Equal(RuntimeStatus.Stopped, runtime.Status);
        // Trace of one start and stop: setup hooks run while the host is built, and
        // ConfigurePipeline runs from TestHost. The ready hook sees Starting. Early, with Order
        // -1, runs before failing, though failing is registered first, and the failure is
        // swallowed because RethrowException is false. Version 2 loads with IVersioned refused,
        // then starts, before RuntimeStarted. On stop, version 2 closes before
        // ApplicationShutdown, which sees Stopping. Version 1 never starts.
        Assert.Equal(
        [
            "InitializeInfrastructure", "Initialize", "ConfigurePipeline", "ConfigurationApplicationReady Starting",
            "StartupTask early", "StartupTask failing", "VersionLoading refused", "VersionStarting 2", "VersionStarted 2",
            "RuntimeStarted", "VersionClosing 2", "ApplicationShutdown Stopping",
        ], module.Hooks);
    }

    [Fact]
    public async Task AStartupTaskThatAsksStopsTheStart()
    {
        // Test:Rethrow makes FailingTask's RethrowException true, so its exception escapes
        // StartAsync and the runtime ends Faulted.
        var (app, runtime, _) = TestHost.Build(("Test:Rethrow", "true"));
        await using var _ = app;

        await Assert.ThrowsAsync<InvalidOperationException>(() => app.StartAsync());
        Assert.Equal(RuntimeStatus.Faulted, runtime.Status);
    }

    [Fact]
    public async Task AlarmsMetricsAndHealthChecksReachTheHost()
    {
        var (app, _, module) = TestHost.Build();
        await using var _ = app;
        await app.StartAsync();

        Assert.Contains(module.Listener, app.Services.GetRequiredService<RuntimeAlarmManagerOptions>().Listeners);
        // The module subscribed to the meter named Test; ForceFlush pushes the reading into the
        // in-memory exporter list, so the assertion needs no waiting.
        new Meter("Test").CreateCounter<int>("ticks").Add(1);
        app.Services.GetRequiredService<MeterProvider>().ForceFlush();
        Assert.Contains(module.Metrics, metric => metric.Name == "ticks");
        var report = await app.Services.GetRequiredService<HealthCheckService>().CheckHealthAsync();
        // The entry is keyed by the name given to AddHealthCheck and carries the description of
        // the Degraded result.
        Assert.Equal("checked", report.Entries["test"].Description);
        await app.StopAsync();
    }

    [Fact]
    public void DatabaseTypePicksItsConnectionStringAndProvider()
    {
        // Builds a host without starting it and applies the captured ContextBuilderAction to a
        // bare DbContext, so the provider name shows which EF Core provider was chosen.
        static (string? ConnectionString, string? Provider) Database(params (string, string)[] settings)
        {
            var infrastructure = TestHost.Build(settings).Module.Infrastructure!;
            var builder = new DbContextOptionsBuilder();
            infrastructure.ContextBuilderAction(builder);
            using var context = new DbContext(builder.Options);
            return (infrastructure.ConnectionString, context.Database.ProviderName);
        }

        // With Em2s:DatabaseType set to Postgres, the Em2sPostgres string and the Npgsql provider
        // are picked even though Em2s is also set; without that setting, Em2s and SQL Server are
        // used.
        Assert.Equal(("Host=pg", "Npgsql.EntityFrameworkCore.PostgreSQL"),
            Database(("Em2s:DatabaseType", "Postgres"), ("ConnectionStrings:Em2sPostgres", "Host=pg"), ("ConnectionStrings:Em2s", "Server=sql")));
        Assert.Equal(("Server=sql", "Microsoft.EntityFrameworkCore.SqlServer"),
            Database(("ConnectionStrings:Em2sPostgres", "Host=pg"), ("ConnectionStrings:Em2s", "Server=sql")));
    }

    [Fact]
    public async Task AVersionedServiceIsOneInstanceAVersion()
    {
        var (app, _, module) = TestHost.Build();
        await using var _ = app;
        await app.StartAsync();
        var versions = app.Services.GetRequiredService<IRuntimeVersionManager>();
        var tasks = () => app.Services.GetRequiredService<IExecutionManager>().ScheduledTasks.Select(task => task.Name.Value);
        var first = app.Services.GetRequiredService<IVersioned>();
        // Within one version, IVersioned resolves to the same instance, and the only scheduled
        // task is tick.
        Assert.Same(first, app.Services.GetRequiredService<IVersioned>());
        Assert.Equal(["tick"], tasks());

        // Switching to version 1 gives a new instance and disposes the old one through
        // IDisposable, while the task list still holds tick once.
        Assert.True((await versions.ApplyAsync(1)).IsValid);
        var second = app.Services.GetRequiredService<IVersioned>();
        Assert.NotSame(first, second);
        Assert.True(((Versioned)first).Disposed);
        Assert.Equal(["tick"], tasks());
        // The last four hooks show the switch: version 2 closes before version 1 loads and starts.
        Assert.Equal(["VersionClosing 2", "VersionLoading refused", "VersionStarting 1", "VersionStarted 1"], module.Hooks[^4..]);

        // 99 is not one of the configured closed versions; the result is invalid, and the same
        // instance and hook list show that the running version stayed.
        Assert.False((await versions.ApplyAsync(99)).IsValid);
        Assert.Same(second, app.Services.GetRequiredService<IVersioned>());
        Assert.Equal("VersionStarted 1", module.Hooks[^1]);
        await app.StopAsync();
    }

    [Fact]
    public async Task MinimalModeStartsNoVersionAndResolvesOnlyFallbacks()
    {
        var (app, _, module) = TestHost.Build(("Em2s:Mode", "Minimal"));
        await using var _ = app;
        await app.StartAsync();

        // In Minimal mode no version is loaded: IVersioned resolves to its fallback, while
        // NoFallback, registered as versioned without a fallback, throws
        // NotSupportedInMinimalModeException even through GetService, rather than giving null.
        Assert.IsType<FallbackVersioned>(app.Services.GetRequiredService<IVersioned>());
        Assert.Throws<NotSupportedInMinimalModeException>(() => app.Services.GetService<NoFallback>());
        Assert.DoesNotContain(module.Hooks, hook => hook.StartsWith("Version"));
        await app.StopAsync();
    }
}

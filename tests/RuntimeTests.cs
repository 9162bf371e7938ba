using System.Diagnostics.Metrics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using OpenTelemetry.Metrics;

namespace FendaVia.Em2s.Runtime.Tests;

public class RuntimeTests
{
    [Fact]
    public async Task HooksRunInOrderAsTheRuntimeStartsAndStops()
    {
        var (app, runtime, module) = TestHost.Build();
        await using var _ = app;
        Assert.Equal(RuntimeStatus.None, runtime.Status);

        await app.StartAsync();
        Assert.Equal(RuntimeStatus.Running, runtime.Status);
        await app.StopAsync();

        Assert.Equal(RuntimeStatus.Stopped, runtime.Status);
        Assert.Equal(
        [
            "InitializeInfrastructure", "Initialize", "ConfigurePipeline", "ConfigurationApplicationReady Starting",
            "StartupTask early", "StartupTask failing", "RuntimeStarted", "ApplicationShutdown Stopping",
        ], module.Hooks);
    }

    [Fact]
    public async Task AStartupTaskThatAsksStopsTheStart()
    {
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
        new Meter("Test").CreateCounter<int>("ticks").Add(1);
        app.Services.GetRequiredService<MeterProvider>().ForceFlush();
        Assert.Contains(module.Metrics, metric => metric.Name == "ticks");
        var report = await app.Services.GetRequiredService<HealthCheckService>().CheckHealthAsync();
        Assert.Equal("checked", report.Entries["test"].Description);
        await app.StopAsync();
    }

    [Fact]
    public void DatabaseTypePicksItsConnectionStringAndProvider()
    {
        static (string? ConnectionString, string? Provider) Database(params (string, string)[] settings)
        {
            var infrastructure = TestHost.Build(settings).Module.Infrastructure!;
            var builder = new DbContextOptionsBuilder();
            infrastructure.ContextBuilderAction(builder);
            using var context = new DbContext(builder.Options);
            return (infrastructure.ConnectionString, context.Database.ProviderName);
        }

        Assert.Equal(("Host=pg", "Npgsql.EntityFrameworkCore.PostgreSQL"),
            Database(("Em2s:DatabaseType", "Postgres"), ("ConnectionStrings:Em2sPostgres", "Host=pg"), ("ConnectionStrings:Em2s", "Server=sql")));
        Assert.Equal(("Server=sql", "Microsoft.EntityFrameworkCore.SqlServer"),
            Database(("ConnectionStrings:Em2sPostgres", "Host=pg"), ("ConnectionStrings:Em2s", "Server=sql")));
    }
}

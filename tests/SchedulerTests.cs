/*
 * Checks how the runtime scheduler ties task runs to configuration versions. A one-off workflow
 * run holds back a version switch until it finishes, and the module's scheduled tick task stops
 * counting for a version once another version runs.
 */
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime.Services;
using Microsoft.Extensions.DependencyInjection;
using static FendaVia.Em2s.Runtime.Tests.TestModule;

namespace FendaVia.Em2s.Runtime.Tests;

public class SchedulerTests
{
    [Fact]
    public async Task RunRunsAWorkflowAndAVersionSwitchWaitsForIt()
    {
        var (app, _, _) = TestHost.Build();
        await using var _ = app;
        await app.StartAsync();
        var scheduler = app.Services.GetRequiredService<IRuntimeScheduler>();
        var release = new TaskCompletionSource();
        IExecutionContext? ranIn = null;

        // The workflow records the execution context it was created with, then waits on release,
        // so the run is still in progress when ApplyAsync(1) is requested.
        var instance = scheduler.Run(app.Services.GetRequiredService<IExecutionManager>().ExecutionContext!, LocalizableString.FromString("once"),
            creation => new Workflow(() =>
            {
                ranIn = creation.ExecutionContext;
                return release.Task;
            }), new RunnableTaskOptions());
        var apply = app.Services.GetRequiredService<IRuntimeVersionManager>().ApplyAsync(1);
        // The delay gives the switch time to finish if it did not wait; it must still be pending
        // while version 2 has a running task.
        await Task.Delay(200);
        Assert.True(scheduler.HasRunningTaskOnVersion(2));
        Assert.False(apply.IsCompleted);

        release.SetResult();
        await instance.Completion;
        Assert.True((await apply).IsValid);
        // The run belongs to version 2, where it started, even though the switch to version 1
        // completes afterwards.
        Assert.Equal(2, ranIn!.EntityStore.VersionId);
        Assert.False(scheduler.HasRunningTaskOnVersion(2));
        await app.StopAsync();
    }

    [Fact]
    public async Task AScheduledTaskRunsOnlyWhileItsVersionRuns()
    {
        var (app, _, module) = TestHost.Build();
        await using var _ = app;
        await app.StartAsync();
        // Ticks are counted per version id; a count above two shows the scheduled task running on
        // version 2.
        await WaitUntil(() => module.Ticks.GetValueOrDefault(2) > 2);

        await app.Services.GetRequiredService<IRuntimeVersionManager>().ApplyAsync(1);
        var ticksOfVersion2 = module.Ticks[2];
        await WaitUntil(() => module.Ticks.GetValueOrDefault(1) > 2);

        // Version 2's count stays the same once version 1 is running.
        Assert.Equal(ticksOfVersion2, module.Ticks[2]);
        await app.StopAsync();
    }

    /// <summary>
    /// Polls every 20 ms for at most 250 tries, about five seconds, then asserts once more so that
    /// a timeout fails the test.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 250 && !condition(); i++)
            await Task.Delay(20);
        Assert.True(condition());
    }
}

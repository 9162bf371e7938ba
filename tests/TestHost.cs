/*
 * Gives each test its own web host, with test settings layered over the defaults, and returns the
 * app, the runtime and the loaded TestModule instance.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace FendaVia.Em2s.Runtime.Tests;

/// <summary>
/// Builds the back end as Program.cs does, with TestModule named in its settings and two closed
/// configuration versions.
/// </summary>
internal static class TestHost
{
    public static (WebApplication App, Em2sRuntime Runtime, TestModule Module) Build(params (string Key, string Value)[] settings)
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 on the loopback address lets the OS choose a free port, so hosts built side by
        // side do not clash.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // Test settings come after the defaults in the same source, so a test key that repeats a
        // default replaces it.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Em2s:Modules:Test"] = typeof(TestModule).AssemblyQualifiedName,
            ["Em2s:ClosedVersions:0"] = "1",
            ["Em2s:ClosedVersions:1"] = "2",
        }.Concat(settings.Select(setting => new KeyValuePair<string, string?>(setting.Key, setting.Value))));
        // Create needs the builder, so it runs before Build, and ConfigurePipeline needs the built
        // app; Single() fails unless exactly one module was loaded.
        var runtime = Em2sRuntime.Create(builder);
        var app = builder.Build();
        runtime.ConfigurePipeline(app);
        return (app, runtime, (TestModule)runtime.GetModules().Single().Instance);
    }
}

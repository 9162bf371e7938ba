/*
 * Reads the runtime mode from configuration, either directly or through either kind of service
 * provider; both provider overloads null-conditionally fetch IConfiguration and pass it on to the
 * configuration overload.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using IServiceProvider = FendaVia.Em2s.Core.Common.IServiceProvider;

namespace FendaVia.Em2s.Runtime;

public static class RuntimeModeExtensions
{
    public static RuntimeMode GetRuntimeMode(this System.IServiceProvider serviceProvider) =>
        (serviceProvider?.GetService<IConfiguration>()).GetRuntimeMode();

    public static RuntimeMode GetRuntimeMode(this IServiceProvider serviceProvider) =>
        (serviceProvider?.TryGetService<IConfiguration>()).GetRuntimeMode();

    public static RuntimeMode GetRuntimeMode(this IConfiguration configuration)
    {
        try
        {
            // A missing key yields default(RuntimeMode), which is Nominal; a null configuration or
            // an unparsable value throws, and the catch maps that to Nominal as well.
            return configuration.GetValue<RuntimeMode>(RuntimeModeConst.ConfigurationKey);
        }
        catch
        {
            return RuntimeMode.Nominal;
        }
    }
}

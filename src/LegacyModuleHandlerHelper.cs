/*
 * Copies the services declared by an ApplicationConfiguration into a runtime initialization
 * context's service collection, either as plain singletons or as versioned services. Both paths
 * test each entry in the same order: instance with contract type, instance alone, then contract
 * with implementation type. An entry matching none of these cases is skipped without error.
 */
using FendaVia.Em2s.Configuration;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s.Runtime;

namespace FendaVia.Em2s.Runtime;

internal static class LegacyModuleHandlerHelper
{
    /// <summary>
    /// Registers every service the configuration declares: as a singleton when asSingleton is true,
    /// else as a versioned service.
    /// </summary>
    public static void Initialize(ApplicationConfiguration configuration, RuntimeInitializationContext context, bool asSingleton)
    {
        foreach (var service in configuration.Services)
        {
            if (asSingleton)
                context.RegisterService(service);
            else
                context.RegisterVersionedService(service);
        }
    }

    private static void RegisterService(this RuntimeInitializationContext context, ApplicationServiceConfiguration applicationServiceConfiguration)
    {
        // An Instance takes precedence over ImplementationType when both are set.
        if (applicationServiceConfiguration.Instance != null && applicationServiceConfiguration.ContractType != null)
        {
            context.Services.AddSingleton(applicationServiceConfiguration.ContractType, applicationServiceConfiguration.Instance);
        }
        else if (applicationServiceConfiguration.Instance != null)
        {
            context.Services.AddSingleton(applicationServiceConfiguration.Instance);
        }
        else if (applicationServiceConfiguration.ContractType != null && applicationServiceConfiguration.ImplementationType != null)
        {
            context.Services.AddSingleton(applicationServiceConfiguration.ContractType, applicationServiceConfiguration.ImplementationType);
        }
    }

    private static void RegisterVersionedService(this RuntimeInitializationContext context, ApplicationServiceConfiguration applicationServiceConfiguration)
    {
        if (applicationServiceConfiguration.Instance != null && applicationServiceConfiguration.ContractType != null)
        {
            // The factory ignores its provider and always returns the same configured object, so
            // each runtime version caches that one instance instead of getting a fresh one.
            context.Services.AddVersioned(applicationServiceConfiguration.ContractType, _ => applicationServiceConfiguration.Instance);
        }
        else if (applicationServiceConfiguration.Instance != null)
        {
            // Without a contract type, the instance's runtime class becomes the service type, so
            // consumers must request that concrete class.
            context.Services.AddVersioned(applicationServiceConfiguration.Instance.GetType(), _ => applicationServiceConfiguration.Instance);
        }
        else if (applicationServiceConfiguration.ContractType != null && applicationServiceConfiguration.ImplementationType != null)
        {
            context.Services.AddVersioned(applicationServiceConfiguration.ContractType, applicationServiceConfiguration.ImplementationType);
        }
    }
}

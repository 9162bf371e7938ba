/*
 * Wraps a service provider for version-loading hooks. It refuses any service type registered as
 * versioned and passes every other request to the inner provider unchanged.
 */
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Em2s.Runtime;

public class RuntimeVersionLoadingContext : IServiceProvider
{
    /// <summary>
    /// The versioned type set, built once from this context's provider.
    /// </summary>
    private HashSet<Type>? versionedServiceTypes;

    private readonly IServiceProvider serviceProvider;

    internal RuntimeVersionLoadingContext(IServiceProvider serviceProvider, ReadOnlyEntitySet entities)
    {
        this.serviceProvider = serviceProvider;
        Entities = entities;
    }

    public ReadOnlyEntitySet Entities { get; }

    /// <summary>
    /// The set is built on the first GetService call rather than in the constructor, then reused
    /// for later calls.
    /// </summary>
    private HashSet<Type> VersionedServiceTypes => versionedServiceTypes ?? (versionedServiceTypes = new HashSet<Type>(serviceProvider.GetServices<VersionedServiceRegistration>().Select((VersionedServiceRegistration sr) => sr.ServiceType)));

    public object? GetService(Type serviceType)
    {
        // A versioned type throws even though the inner provider could supply it.
        if (VersionedServiceTypes.Contains(serviceType))
        {
            throw new InvalidOperationException("You cannot resolve a versioned service when a version is loading");
        }

        return serviceProvider.GetService(serviceType);
    }
}

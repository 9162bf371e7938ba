/*
 * Describes one versioned service, either by implementation type with an optional fallback type,
 * or by a factory that takes a System.IServiceProvider.
 */
namespace FendaVia.Em2s.Runtime;

internal class VersionedServiceRegistration
{
    public VersionedServiceRegistration(Type serviceType,  Type implementationType, Type fallbackImplementationType = null)
    {
        ServiceType = serviceType;
        ImplementationType = implementationType;
        FallbackImplementationType = fallbackImplementationType;
    }

    /// <summary>
    /// ImplementationType and FallbackImplementationType stay null with this constructor, just as
    /// ImplementationFactory stays null with the other; neither constructor rejects null arguments.
    /// </summary>
    public VersionedServiceRegistration(Type serviceType, Func<System.IServiceProvider, object> implementationFactory)
    {
        ServiceType = serviceType;
        ImplementationFactory = implementationFactory;
    }

    public Type ServiceType { get; }
    public Type ImplementationType { get; }
    public Type FallbackImplementationType { get; }
    public Func<System.IServiceProvider, object> ImplementationFactory { get; }
}

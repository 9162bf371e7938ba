/*
 * Registers services that get one instance per running runtime version, and resolves them through
 * a single shared factory. Each AddVersioned overload adds a VersionedServiceRegistration
 * singleton describing the service, plus a transient registration for the service type whose
 * factory calls VersionedServiceFactory. When such a service is resolved, the factory picks the
 * last registration for that type and waits while the execution manager is still Starting. It then
 * returns the instance cached for the current version, or creates and caches one. When there is no
 * version, or in minimal mode, it serves the registration's fallback type if one exists. The
 * RegisterVersionedService wrappers forward to AddVersioned and return the context so calls can be
 * chained.
 */
using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s.Common;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime.VersionScope;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Em2s.Runtime
{
    [ExcludeFromCodeCoverage]
    public static class Em2sRuntimeSetupExtensions
    {
        /// <summary>
        /// The factory's result type is unknown here, so the IDisposable rule is only checked in
        /// VersionedServiceFactory, after an instance is created for a version.
        /// </summary>
        public static IServiceCollection AddVersioned(this IServiceCollection services, Type serviceType, Func<IServiceProvider, object> implementationFactory)
        {
            if (services == null)
                throw new ArgumentNullException(nameof (services));
            if (serviceType == null)
                throw new ArgumentNullException(nameof (serviceType));
            if (implementationFactory == null)
                throw new ArgumentNullException(nameof (implementationFactory));
            // Registrations are stored as singleton objects so the factory can enumerate them
            // later. If the same service type is registered twice, both entries are kept and the
            // last one wins.
            services.AddSingleton(new VersionedServiceRegistration(serviceType, implementationFactory));
            // Because the registration is transient, every resolution re-enters
            // VersionedServiceFactory, which does the per-version caching. Resolution goes through
            // IRootServiceProvider, not the requesting scope.
            services.AddTransient(serviceType, serviceProvider =>
            VersionedServiceFactory(serviceType, serviceProvider.GetRequiredService<IRootServiceProvider>()));
            return services;
        }

        public static IServiceCollection AddVersioned(this IServiceCollection services, Type serviceType, Type implementationType, Type? maintenanceImplementationType = null)
        {
            if (services == null)
                throw new ArgumentNullException(nameof (services));
            if (serviceType == null)
                throw new ArgumentNullException(nameof (serviceType));
            if (implementationType == null)
                throw new ArgumentNullException(nameof (implementationType));
            // A class implementing only IDisposable is rejected at registration; a class
            // implementing both IDisposable and IRuntimeDisposable passes. The maintenance type
            // gets the same check.
            if (typeof (IDisposable).IsAssignableFrom(implementationType) && !typeof (IRuntimeDisposable).IsAssignableFrom(implementationType))
                throw new ArgumentException("To be used as versioned service, the class " + implementationType.FullName + " must implement IRuntimeDisposable instead of IDisposable", nameof (serviceType));
            if (maintenanceImplementationType != null && typeof (IDisposable).IsAssignableFrom(maintenanceImplementationType) && !typeof (IRuntimeDisposable).IsAssignableFrom(maintenanceImplementationType))
                throw new ArgumentException("To be used as versioned service, the class " + maintenanceImplementationType.FullName + " must implement IRuntimeDisposable instead of IDisposable", nameof (serviceType));
            services.AddSingleton(new VersionedServiceRegistration(serviceType, implementationType, maintenanceImplementationType));
            if (maintenanceImplementationType != null)
                services.AddTransient(maintenanceImplementationType);
            // These transient type registrations let GetService build the implementation and
            // fallback classes by type. Reuse across calls comes from the versioned service
            // manager, not from the container.
            services.AddTransient(implementationType);
            services.AddTransient(serviceType, serviceProvider =>
            VersionedServiceFactory(serviceType, serviceProvider.GetService<IRootServiceProvider>()));
            return services;
        }

        public static IServiceCollection AddVersioned<TService, TImplementation>(this IServiceCollection services) => services.AddVersioned(typeof (TService), typeof (TImplementation));

        public static IServiceCollection AddVersioned<TService, TImplementation, TMaintenanceImplementation>(this IServiceCollection services) => services.AddVersioned(typeof (TService), typeof (TImplementation), typeof (TMaintenanceImplementation));

        public static IServiceCollection AddVersioned<TService>(this IServiceCollection services, Func<IServiceProvider, object> implementationFactory) => services.AddVersioned(typeof (TService), implementationFactory);

        /// <summary>
        /// With no implementation type, TService itself is built by ActivatorUtilities, which fills
        /// constructor arguments from the provider, so TService must be a concrete class.
        /// </summary>
        public static IServiceCollection AddVersioned<TService>(this IServiceCollection services) => services.AddVersioned(typeof (TService), provider => ActivatorUtilities.CreateInstance(provider, typeof (TService)));

        public static RuntimeInitializationContext RegisterVersionedService(this RuntimeInitializationContext context, Type serviceType, Type implementationType)
        {
            context.Services.AddVersioned(serviceType, implementationType);
            return context;
        }

        public static RuntimeInitializationContext RegisterVersionedService<TService, TImplementation>(this RuntimeInitializationContext context) => context.RegisterVersionedService(typeof(TService), typeof(TImplementation));

        public static RuntimeInitializationContext RegisterVersionedService<TService>(this RuntimeInitializationContext context, Func<IServiceProvider, object> implementationFactory)
        {
            context.Services.AddVersioned(typeof (TService), implementationFactory);
            return context;
        }

        public static RuntimeInitializationContext RegisterVersionedService<TService>(this RuntimeInitializationContext context)
        {
            context.Services.AddVersioned<TService>();
            return context;
        }

        /// <summary>
        /// Runs on every resolution of a versioned service type. It throws
        /// NotSupportedInMinimalModeException in minimal mode when there is no fallback. It throws
        /// InvalidOperationException when the execution manager is still Starting after the wait,
        /// when no instance is obtained for the version, or when there is neither a version nor a
        /// fallback.
        /// </summary>
        private static object VersionedServiceFactory(Type serviceType, IRootServiceProvider serviceProvider)
        {
            var configuration = serviceProvider.GetService<IConfiguration>();
            // Last throws if nothing matches; with duplicate registrations for a type, the most
            // recent one is used.
            var versionedServiceInformation = serviceProvider.GetServices<VersionedServiceRegistration>().Last(r => r.ServiceType == serviceType);

            if (serviceProvider.GetRuntimeMode() == RuntimeMode.Minimal)
            {

                if (versionedServiceInformation.FallbackImplementationType != null)
                {
                    return serviceProvider.GetService(versionedServiceInformation.FallbackImplementationType);
                }
                throw new NotSupportedInMinimalModeException("You cannot resolved versioned service without fallback implementation type when application is running in minimal mode");

            }

 
            // we wait the entity store to be loaded with a maximum delay
            // we do it because fot the first startup, a connection may take time to be established with the database
            // we will wait the default connection delay (1 minutes by default) to the runtime version loading
            double maxIterations = (configuration?.GetValue<TimeSpan?>("Em2s:MaxEntityStoreLoadingDelay") ?? TimeSpan.FromMinutes(1)).TotalMilliseconds / 100;
            // The wait is Em2s:MaxEntityStoreLoadingDelay, one minute by default, split into 100
            // ms polls. For example, 30 seconds gives 30000 / 100 = 300 iterations. The polling
            // blocks the resolving thread, and it is skipped entirely if no execution manager is
            // registered.
            var executionManager = serviceProvider.GetService<IExecutionManager>();
            if (executionManager != null)
            {
                for (int i = 0; i < maxIterations; i++)
                {
                    if (executionManager.ExecutionState.State != Execution.ExecutionState.Starting)
                    {
                        break;
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
                // Still Starting after the last poll means the delay ran out before a version
                // could load.
                if (executionManager.ExecutionState.State == Execution.ExecutionState.Starting)
                {
                    throw new InvalidOperationException("Versioned service cannot be resolved because no version is loaded");
                }
            }

            // The current version may be empty, in which case the fallback path at the end is
            // taken.
            var currentVersion = serviceProvider.GetRequiredService<IRuntimeCurrentVersionManager>().GetCurrentVersion();

            if (currentVersion.HasValue)
            {
                var versionedServiceManager = serviceProvider.GetRequiredService<IRuntimeVersionedServiceManager>();
                // A cached instance for this type and version is returned directly, skipping the
                // disposable check below.
                var versionedService = versionedServiceManager.GetService(serviceType, currentVersion.Value);
                if (versionedService != null)
                {
                    return versionedService;
                }

                // If the registration has no factory, the implementation type is resolved from the
                // container, where AddVersioned registered it as transient. Otherwise the factory
                // is called with the root provider.
                object newInstance = versionedServiceInformation.ImplementationFactory == null ? serviceProvider.GetService(versionedServiceInformation.ImplementationType)
                    : versionedServiceInformation.ImplementationFactory(serviceProvider);

                // The value returned by GetOrAddService is what gets checked and returned, not
                // newInstance. A null result ends in an InvalidOperationException.
                versionedService = versionedServiceManager.GetOrAddService(serviceType, currentVersion.Value, newInstance);
                if (versionedService != null)
                {
                    var instanceType = versionedService.GetType();
                    // Repeats the registration-time check for factory-built services, whose
                    // concrete type was not known when they were registered: IDisposable is
                    // refused unless the class also implements IRuntimeDisposable.
                    if (typeof(IDisposable).IsAssignableFrom(instanceType) && !typeof(IRuntimeDisposable).IsAssignableFrom(instanceType))
                    {
                        throw new ArgumentException("To be used as versioned service, the class " + instanceType.FullName + " must implement IRuntimeDisposable instead of IDisposable", nameof(serviceType));
                    }
                }
                else
                {
                    throw new InvalidOperationException($"No instance found for the versioned service '{serviceType.FullName}' at version {currentVersion.Value}");
                }
                return versionedService;
            }

            // No running version: serve the fallback type if one was registered; otherwise
            // resolution fails.
            if (versionedServiceInformation.FallbackImplementationType != null)
            {
                return serviceProvider.GetService(versionedServiceInformation.FallbackImplementationType);
            }
            throw new InvalidOperationException($"The service {serviceType} cannot be resolved as they're no running version");
        }
    }
}

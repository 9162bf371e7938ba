/*
 * Holds the current version id, which the scheduler stamps on each run. Also holds a cache of
 * versioned service instances keyed by type and version: LoadServices resolves them after the
 * version is set, and DisposeServices empties a version's entries when it closes.
 */
using System.Collections.Concurrent;

namespace FendaVia.Em2s.Runtime.VersionScope;

internal sealed class RuntimeCurrentVersionManager : IRuntimeCurrentVersionManager
{
    /// <summary>
    /// Null until the first SetCurrentVersion.
    /// </summary>
    private int? currentVersion;

    public void SetCurrentVersion(int versionId) => currentVersion = versionId;

    public int? GetCurrentVersion() => currentVersion;
}

/// <summary>
/// Holds one instance per versioned service type and version.
/// </summary>
internal sealed class RuntimeVersionedServiceManager : IRuntimeVersionedServiceManager
{
    private readonly ConcurrentDictionary<(Type Type, int Version), object> services = new();

    /// <summary>
    /// The first instance stored for a key wins. A later call gets that one back, and its own
    /// instance is not kept.
    /// </summary>
    public object GetOrAddService(Type type, int version, object instance) => services.GetOrAdd((type, version), instance);

    /// <summary>
    /// A missing entry gives null.
    /// </summary>
    public object GetService(Type type, int version) => services.GetValueOrDefault((type, version))!;

    /// <summary>
    /// Resolves every registered versioned service, so each is created for the current version.
    /// </summary>
    public void LoadServices(IServiceProvider serviceProvider)
    {
        // Distinct resolves a type registered twice only once. The resolved object is discarded.
        foreach (var serviceType in serviceProvider.GetServices<VersionedServiceRegistration>().Select(registration => registration.ServiceType).Distinct())
            serviceProvider.GetService(serviceType);
    }

    public void DisposeServices(int version)
    {
        // Only instances implementing IRuntimeDisposable are disposed. TryRemove skips a key
        // already removed in the meantime.
        foreach (var key in services.Keys.Where(key => key.Version == version))
        {
            if (services.TryRemove(key, out var service))
                (service as IRuntimeDisposable)?.Dispose();
        }
    }
}

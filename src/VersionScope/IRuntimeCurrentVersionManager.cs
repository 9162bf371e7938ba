/*
 * Two internal contracts: one sets the current version id and reads it back as a nullable int, the
 * other stores service instances by type and version, loads them from a provider and disposes them
 * per version.
 */
using System;
namespace FendaVia.Em2s.Runtime.VersionScope;

internal interface IRuntimeCurrentVersionManager
{
    void SetCurrentVersion(int versionId);
    int? GetCurrentVersion();
}

internal interface IRuntimeVersionedServiceManager
{
    object GetOrAddService(Type type, int version, object instance);
    object GetService(Type type, int version);

    void LoadServices(IServiceProvider serviceProvider);
    void DisposeServices(int version);
}

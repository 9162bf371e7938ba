// Stand-in for the platform's configuration application: it holds the closed configuration versions,
// read from the settings under Em2s:ClosedVersions, and resolves services from the host's container.
using Microsoft.Extensions.Configuration;

namespace FendaVia.Em2s.Configuration;

public sealed class ConfigurationApplication(IConfiguration configuration, IServiceProvider services) : IConfigurationApplication, IServiceProvider
{
    public IReadOnlyList<int> ClosedVersions { get; } = configuration.GetSection("Em2s:ClosedVersions").Get<int[]>() ?? [];

    public ConfigurationVersionValidationResults Validate(int? versionId) => new(versionId,
        versionId is null ? ["No configuration version is named."]
        : ClosedVersions.Contains(versionId.Value) ? []
        : [$"The configuration version {versionId} is not a closed version."]);

    public object? GetService(Type serviceType) => services.GetService(serviceType);
}

// Stand-in for the platform's FendaVia.Em2s.Configuration assembly: entity model base types, module
// contracts and the legacy application configurations, with only the members the runtime calls.
using System.Collections.ObjectModel;

namespace FendaVia.Em2s.Configuration;

public interface IEntityBase
{
}

public abstract class EntityBase : IEntityBase
{
}

public abstract class AttachedProperty
{
}

public sealed record AttachedEntityTag(string Name)
{
    public override string ToString() => Name;
}

public class AttachedEntityConfigurationContext<TAttachedEntity>
{
}

public interface IConfigurationVersionAutoConfigurator
{
}

public interface IConfigurationVersionValidator
{
}

/// <summary>
/// A service that a legacy module declares: an instance, or a contract with an implementation type.
/// </summary>
public record ApplicationServiceConfiguration(Type? ContractType, Type? ImplementationType = null, object? Instance = null);

public abstract class ApplicationConfiguration
{
    public Collection<ApplicationServiceConfiguration> Services { get; } = new();
}

public class ConfigurationApplicationConfiguration : ApplicationConfiguration
{
}

public record EntityApplicationModuleInitializationContext(ApplicationConfiguration Configuration);

public record ConfigurationApplicationModuleSetup(ConfigurationApplicationConfiguration Configuration);

public interface IApplicationModule
{
    void Initialize(EntityApplicationModuleInitializationContext context);
}

public interface IConfigurationApplicationModuleStartedContext
{
}

public interface IConfigurationApplicationModule
{
    void Setup(ConfigurationApplicationModuleSetup setup);
    void Started(IConfigurationApplicationModuleStartedContext context);
}

public interface IProgress
{
}

public class ConfigurationUser
{
}

public record ConfigurationVersionValidationResults(int? VersionId, IReadOnlyList<string> Errors)
{
    public bool IsValid => Errors.Count == 0;
}

public interface IConfigurationApplication
{
    IReadOnlyList<int> ClosedVersions { get; }
    ConfigurationVersionValidationResults Validate(int? versionId);
}

using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s.Runtime;

/// <summary>
/// Attached entities registered by modules, by the entity type they attach to.
/// </summary>
internal sealed class AttachedEntityRegistrations : Dictionary<Type, List<BaseAttachedEntityRegistrationConfiguration>>
{
}

/// <summary>
/// Attached property types registered by modules, by the entity type they attach to.
/// </summary>
internal sealed class AttachedPropertyRegistrations : Dictionary<Type, List<Type>>
{
}

/// <summary>
/// Attached scalar time series registered by modules, by the entity type they attach to.
/// </summary>
internal sealed class AttachedScalarTimeSeriesRegistrations : Dictionary<Type, List<AttachedScalarTimeSeriesRegistrationConfiguration>>
{
}

internal abstract record BaseAttachedEntityRegistrationConfiguration(AttachedEntityTag Tag);

internal sealed record AttachedEntityRegistrationConfiguration<TAttachedEntity>(AttachedEntityTag Tag, Action<AttachedEntityConfigurationContext<TAttachedEntity>>? ConfigurationAction)
    : BaseAttachedEntityRegistrationConfiguration(Tag);

internal sealed record AttachedScalarTimeSeriesRegistrationConfiguration(AttachedEntityTag Tag, Enum? DefaultQuantity, Action<AttachedEntityConfigurationContext<ScalarTimeSeries>>? ConfigurationAction);

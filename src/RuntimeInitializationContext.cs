/*
 * Collects what runtime modules declare during setup: object and entity types, attached entities,
 * properties and scalar time series keyed by entity type, task, alarm, metric and trace callbacks,
 * and event handler types. Each private list has a read-only wrapper beside it, so the register
 * methods write to the lists while readers see the same live contents. The register methods that
 * take a Type check it at runtime. Each one that keeps distinct entries either ignores a repeat or
 * throws, depending on the collection. Callbacks are only stored, and this class never invokes
 * them.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using FendaVia.Em2s.Configuration;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using Lordetro.Em2s.Bus;

namespace FendaVia.Em2s.Runtime;

public class RuntimeInitializationContext
{
    /// <summary>
    /// These messages are passed to Obsolete attributes, which need compile-time constants. The
    /// public ones can also be referenced from outside the class.
    /// </summary>
    public const string UseMessageBusFeatureOptionsInsteadObsoleteMessage = "This method is now accessible through the RuntimeInitializationContext.Features.MessageBus() options.";

    public const string UseSchedulerFeatureOptionsInsteadObsoleteMessage = "This method is now accessible through the RuntimeInitializationContext.Features.Scheduler() options.";

    public const string UseTimeSeriesFeatureOptionsInsteadObsoleteMessage = "This method is now accessible through the RuntimeInitializationContext.Features.TimeSeries() options.";

    public const string UseHealthCheckFeatureOptionsInsteadObsoleteMessage = "This method is now accessible through the RuntimeInitializationContext.Features.Infrastructure(options => options.ConfigureHealthCheck()) options.";

    private const string UseConfigurationFeatureOptionsInsteadObsoleteMessage = "This method is now accessible through the RuntimeInitializationContext.Features.Configuration() options.";

    /// <summary>
    /// Backing list for ObjectsType. RegisterObject, RegisterSingletonEntity (through
    /// RegisterObject) and RegisterAttachedProperty add to it.
    /// </summary>
    private readonly List<Type> objectsType;

    /// <summary>
    /// Task registration callbacks, kept in the order they were registered. RuntimeModuleBase
    /// copies them through RegisterTasksActions.
    /// </summary>
    private readonly List<Action<TaskRegistrationContext>> registerTasksActions;

    /// <summary>
    /// Kept distinct by RegisterSingletonEntity. Every entry here has already passed
    /// RegisterObject, so it also appears in objectsType.
    /// </summary>
    private readonly List<Type> singletonEntityTypes;

    private readonly List<Action<RuntimeAlarmManagerOptions>> configureAlarmActions;

    private readonly List<Type> internalEventHandlersTypes;

    private readonly List<Type> externalEventHandlersTypes;

    private readonly List<Action<MeterProviderBuilder>> configureMetricsActions;

    private readonly List<Action<TracerProviderBuilder>> configureTracesActions;

    internal RuntimeInitializationContext(IServiceCollection services, IConfiguration configuration)
    {
        ValidationHelper.IsNotNull(services, "services");
        ValidationHelper.IsNotNull(configuration, "configuration");
        Services = services;
        Configuration = configuration;
        objectsType = new List<Type>();
        // ReadOnlyCollection wraps the list without copying it, so anything added to objectsType
        // later shows through ObjectsType. The same pairing is repeated for each list below.
        ObjectsType = new ReadOnlyCollection<Type>(objectsType);
        AttachedProperties = new AttachedPropertyRegistrations();
        AttachedEntities = new AttachedEntityRegistrations();
        AttachedScalarTimeSeries = new AttachedScalarTimeSeriesRegistrations();
        registerTasksActions = new List<Action<TaskRegistrationContext>>();
        RegisterTasksActions = new ReadOnlyCollection<Action<TaskRegistrationContext>>(registerTasksActions);
        singletonEntityTypes = new List<Type>();
        SingletonEntityTypes = new ReadOnlyCollection<Type>(singletonEntityTypes);
        configureAlarmActions = new List<Action<RuntimeAlarmManagerOptions>>();
        ConfigureAlarmActions = new ReadOnlyCollection<Action<RuntimeAlarmManagerOptions>>(configureAlarmActions);
        internalEventHandlersTypes = new List<Type>();
        InternalEventHandlersTypes = new ReadOnlyCollection<Type>(internalEventHandlersTypes);
        externalEventHandlersTypes = new List<Type>();
        ExternalEventHandlersTypes = new ReadOnlyCollection<Type>(externalEventHandlersTypes);
        configureMetricsActions = new List<Action<MeterProviderBuilder>>();
        ConfigureMetricsActions = new ReadOnlyCollection<Action<MeterProviderBuilder>>(configureMetricsActions);
        configureTracesActions = new List<Action<TracerProviderBuilder>>();
        ConfigureTracesActions = new ReadOnlyCollection<Action<TracerProviderBuilder>>(configureTracesActions);
        // Mode has no setter and is assigned only here, so the value read from configuration at
        // construction stays fixed for this context.
        Mode = configuration.GetRuntimeMode();
    }

    internal AttachedEntityRegistrations AttachedEntities { get; }

    internal AttachedPropertyRegistrations AttachedProperties { get; }

    internal AttachedScalarTimeSeriesRegistrations AttachedScalarTimeSeries { get; }

    public IConfiguration Configuration { get; }

    public ReadOnlyCollection<Type> ObjectsType { get; }

    /// <summary>
    /// Each access builds a new Em2sFeatures around this same context.
    /// </summary>
    public Em2sFeatures Features => new(this);

    internal ReadOnlyCollection<Action<TaskRegistrationContext>> RegisterTasksActions { get; }

    internal ReadOnlyCollection<Action<RuntimeAlarmManagerOptions>> ConfigureAlarmActions { get; }

    internal ReadOnlyCollection<Action<MeterProviderBuilder>> ConfigureMetricsActions { get; }

    internal ReadOnlyCollection<Action<TracerProviderBuilder>> ConfigureTracesActions { get; }

    public IServiceCollection Services { get; }

    public ReadOnlyCollection<Type> InternalEventHandlersTypes { get; }

    public ReadOnlyCollection<Type> ExternalEventHandlersTypes { get; }

    public RuntimeMode Mode { get; }

    internal ReadOnlyCollection<Type> SingletonEntityTypes { get; }

    public void RegisterAttachedEntity<TAttachedEntity>(Type entityType, AttachedEntityTag tag, Action<AttachedEntityConfigurationContext<TAttachedEntity>>? configurationAction = null) where TAttachedEntity : EntityBase
    {
        ValidationHelper.IsNotNull(entityType, "entityType");
        ValidationHelper.IsNotNull(tag, "tag");
        // entityType must be an interface or a class strictly derived from EntityBase. EntityBase
        // itself fails because IsSubclassOf excludes the type itself, and so does a struct.
        ValidationHelper.IsTrue<ArgumentException>(entityType.IsClass ? entityType.IsSubclassOf(typeof(EntityBase)) : entityType.IsInterface);
        // The per-entity list is created on first use, so later calls for the same entity type
        // append to it.
        if (!AttachedEntities.TryGetValue(entityType, out var value))
        {
            AttachedEntities[entityType] = value = new List<BaseAttachedEntityRegistrationConfiguration>();
        }

        // Tags are unique per entity type. Attaching tag X twice to one entity type throws, while
        // tag X on a different entity type is accepted because each type has its own list.
        if (value.Any((BaseAttachedEntityRegistrationConfiguration r) => r.Tag == tag))
        {
            throw new InvalidOperationException($"An entity was already attached with the tag {tag} for the type {entityType.FullName}");
        }

        // Entries for different TAttachedEntity types share this list through the common base
        // configuration type.
        value.Add(new AttachedEntityRegistrationConfiguration<TAttachedEntity>(tag, configurationAction));
    }

    public void RegisterAttachedProperty(Type entityType, Type attachedPropertyType)
    {
        ValidationHelper.IsNotNull(entityType, "entityType");
        ValidationHelper.IsNotNull(attachedPropertyType, "attachedPropertyType");
        // attachedPropertyType must be a class strictly derived from AttachedProperty. entityType
        // follows the same interface-or-EntityBase-subclass rule as RegisterAttachedEntity.
        ValidationHelper.IsTrue<ArgumentException>(attachedPropertyType.IsClass, "IsClass");
        ValidationHelper.IsTrue<ArgumentException>(attachedPropertyType.IsSubclassOf(typeof(AttachedProperty)));
        ValidationHelper.IsTrue<ArgumentException>(entityType.IsClass ? entityType.IsSubclassOf(typeof(EntityBase)) : entityType.IsInterface);
        if (!AttachedProperties.TryGetValue(entityType, out var value))
        {
            AttachedProperties[entityType] = value = new List<Type>();
        }

        // A repeat for the same entity type is ignored without error. The property type is added
        // to objectsType only when it is newly attached to this entity.
        if (!value.Any((Type t) => t == attachedPropertyType))
        {
            value.Add(attachedPropertyType);
            objectsType.Add(attachedPropertyType);
        }
    }

    [Obsolete(UseConfigurationFeatureOptionsInsteadObsoleteMessage)]
    public void RegisterAttachedScalarTimeSeries(Type entityType, AttachedEntityTag tag, Enum? defaultQuantity = null, Action<AttachedEntityConfigurationContext<FendaVia.Em2s.TimeSeries.ScalarTimeSeries>>? configurationAction = null)
    {
        ValidationHelper.IsNotNull(entityType, "entityType");
        ValidationHelper.IsNotNull(tag, "tag");
        ValidationHelper.IsTrue<ArgumentException>(entityType.IsClass ? entityType.IsSubclassOf(typeof(EntityBase)) : entityType.IsInterface);
        if (!AttachedScalarTimeSeries.TryGetValue(entityType, out var value))
        {
            AttachedScalarTimeSeries[entityType] = value = new List<AttachedScalarTimeSeriesRegistrationConfiguration>();
        }

        // This uses the same per-entity tag rule as attached entities but a separate dictionary,
        // so an attached entity and a time series may carry the same tag on one entity type.
        if (value.Any((AttachedScalarTimeSeriesRegistrationConfiguration r) => r.Tag == tag))
        {
            throw new InvalidOperationException($"A time series was already attached with the tag {tag} for the type {entityType.FullName}");
        }

        // defaultQuantity and configurationAction are stored as given, including null.
        value.Add(new AttachedScalarTimeSeriesRegistrationConfiguration(tag, defaultQuantity, configurationAction));
    }

    [Obsolete(UseConfigurationFeatureOptionsInsteadObsoleteMessage)]
    public void RegisterObject(Type objectType)
    {
        ValidationHelper.IsNotNull(objectType, "objectType");
        ValidationHelper.IsTrue<ArgumentException>(objectType.IsClass, "IsClass");
        // Only classes pass the check above, and a repeat through this method is ignored.
        if (!objectsType.Contains(objectType))
        {
            objectsType.Add(objectType);
        }
    }

    [Obsolete(UseConfigurationFeatureOptionsInsteadObsoleteMessage)]
    public void RegisterSingletonEntity(Type type)
    {
        ValidationHelper.IsNotNull(type, "type");
        // IsAssignableFrom accepts EntityBase itself as well as any derived type. An interface
        // fails here, since EntityBase does not implement it.
        ValidationHelper.IsTrue<ArgumentException>(typeof(EntityBase).IsAssignableFrom(type), "type");
        // The type is registered as an object first, and RegisterObject also requires a class. If
        // it throws, nothing is added to singletonEntityTypes.
        RegisterObject(type);
        if (!singletonEntityTypes.Contains(type))
        {
            singletonEntityTypes.Add(type);
        }
    }

    public void RegisterTasks(Action<TaskRegistrationContext> registerAction)
    {
        ValidationHelper.IsNotNull(registerAction, "registerAction");
        // RuntimeModuleBase copies these actions in its Initialize and replays them each time a
        // version starts.
        registerTasksActions.Add(registerAction);
    }

    public void RegisterAlarm(Action<RuntimeAlarmManagerOptions> action)
    {
        // Appended in call order; the callback is not run here.
        configureAlarmActions.Add(action);
    }

    public void RegisterMetrics(Action<MeterProviderBuilder> meterProvider)
    {
        configureMetricsActions.Add(meterProvider);
    }

    public void RegisterTraces(Action<TracerProviderBuilder> tracerProvider)
    {
        configureTracesActions.Add(tracerProvider);
    }

    [Obsolete(UseMessageBusFeatureOptionsInsteadObsoleteMessage)]
    public void RegisterInternalEventHandler<TEventHandler, TEvent>() where TEventHandler : class, IInternalEventHandler<TEvent> where TEvent : class, IInternalEvent
    {
        // Only the handler type is kept. TEvent serves just to constrain TEventHandler at compile
        // time.
        internalEventHandlersTypes.Add(typeof(TEventHandler));
    }

    [Obsolete(UseHealthCheckFeatureOptionsInsteadObsoleteMessage)]
    public void AddHealthCheck<T>(string name, HealthStatus? failureStatus = null, IEnumerable<string>? tags = null) where T : class, IHealthCheck
    {
        // The check goes straight into the service collection through the standard health-check
        // builder rather than into a list on this context. AddHealthChecks may be called
        // repeatedly, and each call here adds one named check.
        Services.AddHealthChecks().AddCheck<T>(name, failureStatus, tags);
    }

    [Obsolete(UseMessageBusFeatureOptionsInsteadObsoleteMessage)]
    public void RegisterExternalEventHandler<TEventHandler, TEvent>() where TEventHandler : class, IEventHandler<TEvent> where TEvent : class, IEvent
    {
        // As with internal handlers, only the handler type is recorded.
        externalEventHandlersTypes.Add(typeof(TEventHandler));
    }
}

/*
 * Exercises the registration methods of RuntimeInitializationContext and
 * RuntimeAlarmManagerOptions against a bare service collection and an empty configuration, with no
 * host running. The tests pin down the uniqueness rules (tags per entity type, attached
 * properties, configurators, validators and listeners) and which types may carry attachments or be
 * singletons. They also check how the services that a legacy IApplicationModule declares end up in
 * the container. The nested entity, property and service types exist only to be passed as type
 * arguments.
 */
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Em2s.Runtime.Tests;

public class RegistrationTests
{
    /// <summary>
    /// Each test gets a fresh context, so registrations from one test cannot trip the duplicate
    /// checks of another.
    /// </summary>
    private static RuntimeInitializationContext NewContext() => new(new ServiceCollection(), new ConfigurationBuilder().Build());

    [Fact]
    public void AttachedTagsAreUniquePerEntityType()
    {
        var context = NewContext();
        context.RegisterAttachedEntity<Pump, Note>(new AttachedEntityTag("note"));
        context.RegisterAttachedScalarTimeSeries<Pump>(new AttachedEntityTag("flow"));

        // A tag already used on an entity type is refused with InvalidOperationException, for
        // entity attachments and time-series attachments alike; the same tag on another type,
        // Valve below, is accepted.
        Assert.Throws<InvalidOperationException>(() => context.RegisterAttachedEntity<Pump, Note>(new AttachedEntityTag("note")));
        Assert.Throws<InvalidOperationException>(() => context.RegisterAttachedScalarTimeSeries<Pump>(new AttachedEntityTag("flow")));
        context.RegisterAttachedEntity<Valve, Note>(new AttachedEntityTag("note"));
        // Pump carries both note and flow, yet its AttachedEntities list has one entry, so the
        // time-series attachment is kept outside that dictionary and the refused duplicates added
        // nothing.
        Assert.Single(context.AttachedEntities[typeof(Pump)]);
        Assert.Single(context.AttachedEntities[typeof(Valve)]);
    }

    [Fact]
    public void OnlyEntityTypesTakeAttachmentsAndSingletons()
    {
        var context = NewContext();

        // The owner must be an entity type: string and int fail with ArgumentException, while the
        // IEntityBase interface itself passes below.
        Assert.Throws<ArgumentException>(() => context.RegisterAttachedEntity<Note>(typeof(string), new AttachedEntityTag("note")));
        Assert.Throws<ArgumentException>(() => context.RegisterAttachedEntity<Note>(typeof(int), new AttachedEntityTag("note")));
        // Pump is a valid owner here, so the refusal comes from Note, which is an entity and not
        // an AttachedProperty.
        Assert.Throws<ArgumentException>(() => context.RegisterAttachedProperty(typeof(Pump), typeof(Note)));
        Assert.Throws<ArgumentException>(() => context.RegisterSingletonEntity(typeof(string)));
        context.RegisterAttachedEntity<Note>(typeof(IEntityBase), new AttachedEntityTag("note"));
        context.RegisterSingletonEntity<Pump>();
        // Only the singleton appears in ObjectsType; the attachment registered against IEntityBase
        // adds nothing to it.
        Assert.Equal([typeof(Pump)], context.SingletonEntityTypes);
        Assert.Equal([typeof(Pump)], context.ObjectsType);
    }

    [Fact]
    public void AttachedPropertyIsKeptOncePerEntityType()
    {
        var context = NewContext();
        context.RegisterAttachedProperty<Pump, Colour>();
        context.RegisterAttachedProperty<Pump, Colour>();

        // The second registration leaves one entry, and ObjectsType lists the property type once
        // as well.
        Assert.Equal([typeof(Colour)], context.AttachedProperties[typeof(Pump)]);
        Assert.Equal([typeof(Colour)], context.ObjectsType);
    }

    [Fact]
    public void AutoConfiguratorAndValidatorAreRegisteredOnce()
    {
        var context = NewContext();
        context.RegisterAutoConfigurator<AutoConfigurator>();
        // The generic overload and the Type overload count as the same registration, so this call
        // adds no second descriptor.
        context.RegisterAutoConfigurator(typeof(AutoConfigurator));
        context.RegisterConfigurationVersionValidator<Validator>();
        context.RegisterConfigurationVersionValidator<Validator>();

        // The check runs on the service collection itself, by service type, since nothing is built
        // into a provider here.
        Assert.Single(context.Services, d => d.ServiceType == typeof(IConfigurationVersionAutoConfigurator));
        Assert.Single(context.Services, d => d.ServiceType == typeof(IConfigurationVersionValidator));
    }

    [Fact]
    public void AlarmListenerIsKeptOnceAndNullIsRefused()
    {
        var options = new RuntimeAlarmManagerOptions();
        var listener = new Listener();
        options.RegisterAlarmListener(listener);
        // The same instance registered twice is kept once.
        options.RegisterAlarmListener(listener);

        Assert.Single(options.Listeners);
        Assert.Throws<ArgumentNullException>(() => options.RegisterAlarmListener(null!));
    }

    [Fact]
    public void LegacyExecutionServicesAreSingletonsUnlessTheModuleUsesBothSetupInterfaces()
    {
        var legacy = NewContext();
        // Handle returns an object whose Initialize takes the runtime context, which lets the
        // legacy module run against the new context.
        LegacyModuleHandler.Handle(new LegacyModule()).Initialize(legacy);
        var current = NewContext();
        ((IRuntimeModule)new LegacyRuntimeModule()).Initialize(current);

        // A module with only the legacy interface gets its execution service as an ordinary
        // singleton, with no VersionedServiceRegistration. A RuntimeModuleBase that also
        // implements IApplicationModule keeps its configuration service as a singleton, while its
        // execution service is wrapped in a VersionedServiceRegistration instance.
        Assert.Contains(legacy.Services, d => d.ServiceType == typeof(IExecutionService) && d.Lifetime == ServiceLifetime.Singleton);
        Assert.DoesNotContain(legacy.Services, d => d.ServiceType == typeof(VersionedServiceRegistration));
        Assert.Contains(current.Services, d => d.ServiceType == typeof(IConfigurationService) && d.Lifetime == ServiceLifetime.Singleton);
        Assert.Contains(current.Services, d => d.ImplementationInstance is VersionedServiceRegistration r && r.ServiceType == typeof(IExecutionService));
    }

    public class Pump : EntityBase;
    public class Valve : EntityBase;
    public class Note : EntityBase;
    public class Colour : AttachedProperty;
    public class AutoConfigurator : IConfigurationVersionAutoConfigurator;
    public class Validator : IConfigurationVersionValidator;
    public class Listener : Alarms.IAlarmListener;
    public interface IConfigurationService;
    public interface IExecutionService;
    public class ConfigurationService : IConfigurationService;
    public class ExecutionService : IExecutionService;

    /// <summary>
    /// Declares one service in each legacy configuration.
    /// </summary>
    private static void Declare(EntityApplicationModuleInitializationContext context) =>
        context.Configuration.Services.Add(context.Configuration is ExecutionApplicationConfiguration
            ? new(typeof(IExecutionService), typeof(ExecutionService))
            : new(typeof(IConfigurationService), typeof(ConfigurationService)));

    /// <summary>
    /// Implements only the legacy interface, so the test reaches it through LegacyModuleHandler.
    /// </summary>
    private sealed class LegacyModule : IApplicationModule
    {
        public void Initialize(EntityApplicationModuleInitializationContext context) => Declare(context);
    }

    /// <summary>
    /// Implements IApplicationModule explicitly beside RuntimeModuleBase; initializing it through
    /// IRuntimeModule is the path that turns its execution service into a versioned registration.
    /// </summary>
    private sealed class LegacyRuntimeModule : RuntimeModuleBase, IApplicationModule
    {
        void IApplicationModule.Initialize(EntityApplicationModuleInitializationContext context) => Declare(context);
    }
}

/*
 * Shortcuts over RuntimeInitializationContext. The generic forms turn type arguments into Type
 * values and forward to the instance methods or to the Type overloads here. The validator,
 * auto-configurator and startup-task helpers write straight into the context's service collection
 * instead of its lists. The validator and auto-configurator overloads scan existing descriptors,
 * so repeating a registration for the same type adds no second singleton.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s.Runtime;

/// <summary>
/// Coverage tools skip this class; each method only forwards to the context or to its service
/// collection.
/// </summary>
[ExcludeFromCodeCoverage]
public static class RuntimeInitializationContextExtension
{
    private const string UseConfigurationFeatureOptionsInsteadObsoleteMessage = "This method is now accessible through the RuntimeInitializationContext.Features.Configuration() options.";

    [Obsolete(UseConfigurationFeatureOptionsInsteadObsoleteMessage)]
    public static void RegisterAttachedEntity<TEntity, TAttachedEntity>(this RuntimeInitializationContext context, AttachedEntityTag tag, Action<AttachedEntityConfigurationContext<TAttachedEntity>>? configurationAction = null) where TEntity : EntityBase where TAttachedEntity : EntityBase
    {
        // Both arguments are checked here before forwarding. The instance method then applies its
        // entity-type and duplicate-tag rules.
        ValidationHelper.IsNotNull(context, "context");
        ValidationHelper.IsNotNull(tag, "tag");
        context.RegisterAttachedEntity(typeof(TEntity), tag, configurationAction);
    }

    [Obsolete(UseConfigurationFeatureOptionsInsteadObsoleteMessage)]
    public static void RegisterAttachedProperty<TEntity, TAttachedProperty>(this RuntimeInitializationContext context) where TEntity : IEntityBase where TAttachedProperty : AttachedProperty
    {
        ValidationHelper.IsNotNull(context, "context");
        // TEntity is constrained only to IEntityBase here. A class TEntity must still derive from
        // EntityBase, and the instance method checks that at runtime.
        context.RegisterAttachedProperty(typeof(TEntity), typeof(TAttachedProperty));
    }

    [Obsolete(UseConfigurationFeatureOptionsInsteadObsoleteMessage)]
    public static void RegisterAttachedScalarTimeSeries<TEntity>(this RuntimeInitializationContext context, AttachedEntityTag tag, Enum? defaultQuantity = null, Action<AttachedEntityConfigurationContext<ScalarTimeSeries>>? configurationAction = null)
    {
        ValidationHelper.IsNotNull(context, "context");
        ValidationHelper.IsNotNull(tag, "tag");
        // TEntity has no constraint, so the entity-type rule is enforced only by the instance
        // method at runtime.
        context.RegisterAttachedScalarTimeSeries(typeof(TEntity), tag, defaultQuantity, configurationAction);
    }

    [Obsolete(UseConfigurationFeatureOptionsInsteadObsoleteMessage)]
    public static void RegisterAutoConfigurator<TConfigurationVersionAutoConfigurator>(this RuntimeInitializationContext context) where TConfigurationVersionAutoConfigurator : class, IConfigurationVersionAutoConfigurator
    {
        context.RegisterAutoConfigurator(typeof(TConfigurationVersionAutoConfigurator));
    }

    [Obsolete(UseConfigurationFeatureOptionsInsteadObsoleteMessage)]
    public static void RegisterAutoConfigurator(this RuntimeInitializationContext context, Type autoConfiguratorType)
    {
        // A descriptor counts as a match only if it maps IConfigurationVersionAutoConfigurator to
        // this exact implementation type. A second call with the same type adds nothing.
        // Registrations made with a factory or instance have no ImplementationType and never
        // match.
        if (!context.Services.Any((ServiceDescriptor p) => p.ServiceType == typeof(IConfigurationVersionAutoConfigurator) && p.ImplementationType == autoConfiguratorType))
        {
            context.Services.AddSingleton(typeof(IConfigurationVersionAutoConfigurator), autoConfiguratorType);
        }
    }

    /// <summary>
    ///     Register a configuration version validator.
    /// </summary>
    /// <typeparam name="TConfigurationVersionValidator">Configuration version validator type.</typeparam>
    [Obsolete(UseConfigurationFeatureOptionsInsteadObsoleteMessage)]
    public static void RegisterConfigurationVersionValidator<TConfigurationVersionValidator>(this RuntimeInitializationContext context) where TConfigurationVersionValidator : class, IConfigurationVersionValidator
    {
        context.RegisterConfigurationVersionValidator(typeof(TConfigurationVersionValidator));
    }

    [Obsolete(UseConfigurationFeatureOptionsInsteadObsoleteMessage)]
    public static void RegisterConfigurationVersionValidator(this RuntimeInitializationContext context, Type configurationVersionValidator)
    {
        // This uses the same duplicate test as for auto-configurators: one validator type is added
        // once, while different types each get their own singleton side by side.
        if (!context.Services.Any((ServiceDescriptor p) => p.ServiceType == typeof(IConfigurationVersionValidator) && p.ImplementationType == configurationVersionValidator))
        {
            context.Services.AddSingleton(typeof(IConfigurationVersionValidator), configurationVersionValidator);
        }
    }

    [Obsolete(UseConfigurationFeatureOptionsInsteadObsoleteMessage)]
    public static void RegisterObject<TObject>(this RuntimeInitializationContext context) where TObject : class
    {
        context.RegisterObject(typeof(TObject));
    }

    [Obsolete(UseConfigurationFeatureOptionsInsteadObsoleteMessage)]
    public static void RegisterSingletonEntity<TEntity>(this RuntimeInitializationContext context) where TEntity : EntityBase
    {
        // The EntityBase constraint mirrors the runtime check. The instance method also records
        // the type in ObjectsType.
        context.RegisterSingletonEntity(typeof(TEntity));
    }

    [Obsolete("This method is now accessible through the RuntimeInitializationContext.Features.Infrastructure() options.")]
    public static void RegisterStartupTask<TTask>(this RuntimeInitializationContext context) where TTask : class, IStartupTask
    {
        // Adds a transient IStartupTask registration on every call, outside the context's own
        // lists.
        context.Services.AddTransient<IStartupTask, TTask>();
    }
}

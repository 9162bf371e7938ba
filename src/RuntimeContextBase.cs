using FendaVia.Em2s.Common;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;

namespace FendaVia.Em2s.Runtime;

/// <summary>
/// The shared base for startup and shutdown contexts. It requires a non-null store and provider and
/// captures the runtime mode once, at construction.
/// </summary>
public abstract class RuntimeContextBase
{
    protected RuntimeContextBase(IEntityStore entityStore,  IServiceProvider serviceProvider)
    {
        ValidationHelper.IsNotNull(entityStore, nameof(entityStore));
        ValidationHelper.IsNotNull(serviceProvider, nameof(serviceProvider));
        EntityStore = entityStore;
        ServiceProvider = serviceProvider;
        // Mode is a snapshot taken here and is not re-evaluated later.
        Mode = serviceProvider.GetRuntimeMode();
    }

    /// <summary>
    /// Gets the entity store.
    /// </summary>
    /// <value>The entity store.</value>
    public IEntityStore EntityStore { get; }

    /// <summary>
    /// Gets the dependency injection manager.
    /// </summary>
    /// <value>The dependency injection manager.</value>
    public IServiceProvider ServiceProvider { get; }

    /// <summary>
    /// Gets the mode the service is being confgured in.
    /// </summary>
    /// <value>The mode.</value>
    public RuntimeMode Mode {get;}
}

/*
 * Passes an entity store and service provider to RuntimeContextBase for runtime-started hooks.
 */
using FendaVia.Em2s.Execution;

namespace FendaVia.Em2s.Runtime;

public class RuntimeStartedContext : RuntimeContextBase
{
    internal RuntimeStartedContext(IEntityStore entityStore, IServiceProvider serviceProvider)
        : base(entityStore, serviceProvider)
    {
    }
}

/*
 * Passes an entity store and service provider to RuntimeContextBase for version-started hooks.
 */
using FendaVia.Em2s.Execution;

namespace FendaVia.Em2s.Runtime;

public class RuntimeVersionStartedContext : RuntimeContextBase
{
    internal RuntimeVersionStartedContext(IEntityStore entityStore, IServiceProvider serviceProvider)
        : base(entityStore, serviceProvider)
    {
    }
}

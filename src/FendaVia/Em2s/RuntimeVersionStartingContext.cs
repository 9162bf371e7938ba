/*
 * Holds an entity store and service provider for version-start code; RuntimeContextBase rejects
 * null arguments and captures the runtime mode.
 */
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;

namespace FendaVia.Em2s
{
    public class RuntimeVersionStartingContext : RuntimeContextBase
    {
        internal RuntimeVersionStartingContext(IEntityStore entityStore, IServiceProvider serviceProvider) : base(entityStore, serviceProvider)
        {
        }
    }
}

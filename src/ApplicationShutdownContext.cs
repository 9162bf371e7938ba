/*
 * Holds the entity store and service provider given to shutdown code; RuntimeContextBase rejects
 * nulls and captures the runtime mode.
 */
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Common;

namespace FendaVia.Em2s.Runtime
{
    public class ApplicationShutdownContext : RuntimeContextBase
    {
        internal ApplicationShutdownContext(IEntityStore entityStore, IServiceProvider serviceProvider) 
            : base( entityStore, serviceProvider)
        {
        }
    }
}

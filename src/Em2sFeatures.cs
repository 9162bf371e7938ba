/*
 * Exposes the runtime initialization context it was built with; only this assembly can construct
 * it.
 */
using FendaVia.Em2s.Runtime;

namespace FendaVia.Em2s.Runtime
{
    public class Em2sFeatures
    {
        internal Em2sFeatures(RuntimeInitializationContext context)
        {
            Context = context;
        }

        public RuntimeInitializationContext Context { get; }
    }
}

/*
 * Wraps a started configuration application with its runtime mode. The mode is read once at
 * construction by casting the application itself to IServiceProvider, so the application object
 * must implement that interface.
 */
using FendaVia.Em2s.Common;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Runtime;

namespace FendaVia.Em2s.Runtime
{
    public class ConfigurationApplicationStartedContext
    {
        internal ConfigurationApplicationStartedContext(IConfigurationApplication application)
        {
            ValidationHelper.IsNotNull(application, nameof(application));
            Application = application;
            Mode = ((IServiceProvider)application).GetRuntimeMode();
        }

        public IConfigurationApplication Application { get; }
        public RuntimeMode Mode { get; }
    }
}

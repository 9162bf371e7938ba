using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;

namespace FendaVia.Em2s.Runtime
{
    /// <summary>
    /// Handles a module that has been initialized using a legacy style.
    /// 
    /// More specifically, it creates fake initialization contexts so that configured services 
    /// can be registered and then the old module can be asked to add its services.
    /// </summary>
    internal class LegacyModuleHandler
    {
        private readonly IApplicationModule module;

        private LegacyModuleHandler(IApplicationModule module)
        {
            this.module = module;
        }

        public static LegacyModuleHandler Handle(IApplicationModule module)
        {
            return new LegacyModuleHandler(module);
        }

        /// <summary>
        /// Runs the legacy module against two fresh configurations. Whatever services it declares
        /// in them are then copied into the context's service collection.
        /// </summary>
        public void Initialize(RuntimeInitializationContext context)
        {
            var configurationApplicationConfiguration = new ConfigurationApplicationConfiguration();
            var executionApplicationConfiguration = new ExecutionApplicationConfiguration(SiteApplication.Default);

            // The module is initialized once per configuration, so its Initialize can run twice
            // within a single call.
            module.Initialize(new EntityApplicationModuleInitializationContext(configurationApplicationConfiguration));
            module.Initialize(new EntityApplicationModuleInitializationContext(executionApplicationConfiguration));
            
            (module as IConfigurationApplicationModule)?.Setup(new ConfigurationApplicationModuleSetup(configurationApplicationConfiguration));
            (module as IExecutionApplicationModule)?.Setup(new ExecutionApplicationModuleSetup(executionApplicationConfiguration));
            
            // The isUsingNewInterfaces flag is true only when the module implements both setup
            // interfaces.
            var isUsingNewInterfaces = (module is IConfigurationApplicationModule) && (module is IExecutionApplicationModule);
            
            LegacyModuleHandlerHelper.Initialize(configurationApplicationConfiguration, context, true);
            // This third argument for the execution configuration is true only when the module
            // does not implement both setup interfaces.
            LegacyModuleHandlerHelper.Initialize(executionApplicationConfiguration, context, !isUsingNewInterfaces);
        }
    }
}

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using FendaVia.Em2s.Runtime;

namespace FendaVia.Em2s.Runtime
{
    public class ApplicationPipelineConfigurationContext
    {
        /// <summary>
        /// The runtime mode is read once from the application services, so a later mode change does
        /// not show in Mode.
        /// </summary>
        internal ApplicationPipelineConfigurationContext(IApplicationBuilder applicationBuilder, IHostEnvironment environment)
        {
            ValidationHelper.IsNotNull(applicationBuilder, nameof(applicationBuilder));
            ValidationHelper.IsNotNull(environment, nameof(environment));
            ApplicationBuilder = applicationBuilder;
            Environment = environment;
            Mode = applicationBuilder.ApplicationServices.GetRuntimeMode();
        }

        /// <summary>
        /// Gets the application builder.
        /// </summary>
        /// <value>The application builder.</value>
        public IApplicationBuilder ApplicationBuilder { get; }

        /// <summary>
        /// Gets the environment.
        /// </summary>
        /// <value>The environment.</value>
        public IHostEnvironment Environment { get; }

        /// <summary>
        /// Gets the Runtime mode.
        /// </summary>
        /// <value>The mode.</value>
        public RuntimeMode Mode { get; }
    }
}

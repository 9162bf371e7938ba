/*
 * Internal module contract that joins the execution, application and configuration module
 * interfaces and adds runtime lifecycle hooks: initialization, infrastructure setup, pipeline
 * configuration, an async runtime-started callback, configuration-application readiness and
 * shutdown, each taking its own context object.
 */
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime.Modularity;
using System.Threading.Tasks;

namespace FendaVia.Em2s.Runtime;

internal interface IRuntimeModule : IExecutionApplicationModule, IApplicationModule, IConfigurationApplicationModule
{
    void Initialize(RuntimeInitializationContext context);
    void InitializeInfrastructure(InfrastructureInitializationContext context);
    void ApplicationShutdown(ApplicationShutdownContext context);
    Task RuntimeStartedAsync(RuntimeStartedContext context);
    void ConfigurationApplicationReady(ConfigurationApplicationStartedContext context);
    void ConfigurePipeline(ApplicationPipelineConfigurationContext context);
}

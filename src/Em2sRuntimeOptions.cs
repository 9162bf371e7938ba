namespace FendaVia.Em2s.Runtime;

/// <summary>
/// The options the runtime hands to InfrastructureInitializationContext. The connection-string
/// names are the entries under ConnectionStrings in appsettings.json.
/// </summary>
internal sealed record Em2sRuntimeOptions(IServiceCollection Services, IConfiguration Configuration) : IEm2sRuntimeOptions
{
    public string ConnectionStringName => "Em2s";

    public string PostGreConnectionStringName => "Em2sPostgres";
}

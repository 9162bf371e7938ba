using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Em2s.Runtime
{
    public interface IEm2sRuntimeOptions
    {
        /// <summary>
        /// Gets the service collection.
        /// </summary>
        /// <value>
        /// The service collection.
        /// </value>
        IServiceCollection Services { get; }

        /// <summary>
        /// Gets the configuration.
        /// </summary>
        /// <value>
        /// The configuration.
        /// </value>
        IConfiguration Configuration { get; }



        /// <summary>
        /// Configuration name of the SQL Server connection string.
        /// </summary>
        string ConnectionStringName { get; }
        /// <summary>
        /// Configuration name of the Postgres connection string; which of the two applies follows
        /// from DatabaseType.
        /// </summary>
        string PostGreConnectionStringName { get; }
    }
}

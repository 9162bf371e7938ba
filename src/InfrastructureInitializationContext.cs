/*
 * Bundles what infrastructure setup needs: the service collection, configuration, connection
 * string, database type and a DbContext options callback. One constructor derives these from
 * runtime options, while the other takes them explicitly. Init setters allow copies through
 * with-expressions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace FendaVia.Em2s.Runtime
{
    public record InfrastructureInitializationContext
    {
        public InfrastructureInitializationContext(IEm2sRuntimeOptions options, Action<DbContextOptionsBuilder> contextBuilderAction)
        {
            var databaseType = options.Configuration.GetDatabaseType();
            Services = options.Services;
            // Postgres reads the connection string named by PostGreConnectionStringName, and every
            // other database type uses ConnectionStringName. A missing entry leaves
            // ConnectionString null.
            ConnectionString = options.Configuration.GetConnectionString(databaseType == DatabaseType.Postgres ? options.PostGreConnectionStringName : options.ConnectionStringName);
            Type = databaseType;
            ContextBuilderAction = contextBuilderAction;
            Configuration = options.Configuration;
        }
        public InfrastructureInitializationContext(IServiceCollection services, IConfiguration configuration, string connectionString, DatabaseType type, Action<DbContextOptionsBuilder> contextBuilderAction)
        {
            Services = services;
            ConnectionString = connectionString;
            Type = type;
            ContextBuilderAction = contextBuilderAction;
            Configuration = configuration;
        }

        /// <summary>
        /// Leaves every property null or default until it is set through an init setter; only this
        /// assembly can call it.
        /// </summary>
        internal InfrastructureInitializationContext() { }

        public IServiceCollection Services { get; init; }
        public IConfiguration Configuration { get; init; }

        public string ConnectionString { get; init; }

        public DatabaseType Type { get; init; }

        public Action<DbContextOptionsBuilder> ContextBuilderAction { get; init; }
    }
}

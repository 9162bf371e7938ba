/*
 * Reads the database type from the configuration key Em2s:DatabaseType; a missing key yields the
 * enum's default value.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;

namespace FendaVia.Em2s.Runtime
{
    [ExcludeFromCodeCoverage]
    public static class IConfigurationDatabaseTypeExtensions
    {
        public static DatabaseType GetDatabaseType(this IConfiguration configuration) => configuration.GetValue<DatabaseType>("Em2s:DatabaseType");
    }
}

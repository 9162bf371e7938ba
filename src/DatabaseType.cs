/*
 * Database backends the runtime distinguishes: SQL Server and PostgreSQL.
 */
namespace FendaVia.Em2s.Runtime
{
    public enum DatabaseType
    {
        SqlServer,
        Postgres
    }
}

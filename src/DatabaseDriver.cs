/*
 * Lists the database back ends a caller can choose for storage.
 */
namespace Galvaza.Shared.Database;

public enum DatabaseDriver
{
    PostgreSql,
    Sqlite,
    SqlServer,
    InMemory,
    MariaDb
}

/*
 * Turns a driver, given as an enum or as loose text, into EF Core provider configuration and
 * service registrations. Every registration and Use* helper ends in the enum UseDatabase. That
 * method first normalizes the connection text through NormalizeConnection, then picks the
 * provider, then applies the detailed-error and sensitive-data switches. Text overloads run
 * ParseDriver first, so a bad name throws at call time, while connection problems surface only
 * when EF Core builds the options. IsConfiguredFor works the other way round, reading back which
 * provider a builder already carries.
 */
using Galvaza.Shared.Files;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Galvaza.Shared.Database;

/// <summary>
/// Registers EF Core database contexts with PostgreSQL, SQLite, SQL Server,
/// or in-memory providers.
/// </summary>
public static class DatabaseMiddleware
{
    /// <summary>
    /// Used by NormalizeConnection when a SQLite connection is blank; the file is located through
    /// FileHelpers.GetFile and passed on as filename=&lt;full path&gt;.
    /// </summary>
    private const string DefaultSqliteDatabaseFileName = "database.db";
    /// <summary>
    /// Store name used when an in-memory connection is blank, so every blank in-memory connection
    /// resolves to this same store name.
    /// </summary>
    private const string DefaultInMemoryDatabaseName = "Galvaza.Shared.Database";

    /// <summary>
    /// Passes only the driver and connection, so the defaults of the enum overload turn on both
    /// detailed errors and sensitive data logging.
    /// </summary>
    public static IServiceCollection AddDatabase<T>(this IServiceCollection services, string driver, string connection)
        where T : DbContext
    {
        return services.AddDatabase<T>(ParseDriver(driver), connection);
    }

    public static IServiceCollection AddDatabase<T>(
        this IServiceCollection services,
        string driver,
        string connection,
        bool detailedErrors,
        bool sensitiveDataLogging)
        where T : DbContext
    {
        return services.AddDatabase<T>(ParseDriver(driver), connection, detailedErrors, sensitiveDataLogging);
    }

    /// <summary>
    /// Both the context and its options are scoped, so each scope gets a new context built from
    /// options created in that scope. The lambda runs when EF Core builds the options, so a missing
    /// connection string throws then, not during registration.
    /// </summary>
    public static IServiceCollection AddDatabase<T>(
        this IServiceCollection services,
        DatabaseDriver driver,
        string connection,
        bool detailedErrors = true,
        bool sensitiveDataLogging = true)
        where T : DbContext
    {
        services.AddDbContext<T>(
            options => options.UseDatabase(driver, connection, detailedErrors, sensitiveDataLogging),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);

        return services;
    }

    public static IServiceCollection AddDatabaseFactory<T>(
        this IServiceCollection services,
        string driver,
        string connection,
        bool detailedErrors = true,
        bool sensitiveDataLogging = true)
        where T : DbContext
    {
        return services.AddDatabaseFactory<T>(ParseDriver(driver), connection, detailedErrors, sensitiveDataLogging);
    }

    /// <summary>
    /// Registers a singleton factory; each context it creates is a new instance that the caller
    /// owns and must dispose.
    /// </summary>
    public static IServiceCollection AddDatabaseFactory<T>(
        this IServiceCollection services,
        DatabaseDriver driver,
        string connection,
        bool detailedErrors = true,
        bool sensitiveDataLogging = true)
        where T : DbContext
    {
        services.AddDbContextFactory<T>(
            options => options.UseDatabase(driver, connection, detailedErrors, sensitiveDataLogging),
            lifetime: ServiceLifetime.Singleton);

        return services;
    }

    public static IServiceCollection AddPooledDatabaseFactory<T>(
        this IServiceCollection services,
        string driver,
        string connection,
        bool detailedErrors = true,
        bool sensitiveDataLogging = true,
        int poolSize = 128)
        where T : DbContext
    {
        return services.AddPooledDatabaseFactory<T>(
            ParseDriver(driver),
            connection,
            detailedErrors,
            sensitiveDataLogging,
            poolSize);
    }

    /// <summary>
    /// Contexts come from a pool that keeps up to poolSize instances (128 by default). They are
    /// reset and reused rather than built anew for each request.
    /// </summary>
    public static IServiceCollection AddPooledDatabaseFactory<T>(
        this IServiceCollection services,
        DatabaseDriver driver,
        string connection,
        bool detailedErrors = true,
        bool sensitiveDataLogging = true,
        int poolSize = 128)
        where T : DbContext
    {
        services.AddPooledDbContextFactory<T>(
            options => options.UseDatabase(driver, connection, detailedErrors, sensitiveDataLogging),
            poolSize);

        return services;
    }

    /// <summary>
    /// Like the two-argument text AddDatabase, this overload leaves both logging switches at their
    /// default of true.
    /// </summary>
    public static DbContextOptionsBuilder UseDatabase(this DbContextOptionsBuilder options, string driver, string connection)
    {
        return options.UseDatabase(ParseDriver(driver), connection);
    }

    public static DbContextOptionsBuilder UseDatabase(
        this DbContextOptionsBuilder options,
        string driver,
        string connection,
        bool detailedErrors,
        bool sensitiveDataLogging)
    {
        return options.UseDatabase(ParseDriver(driver), connection, detailedErrors, sensitiveDataLogging);
    }

    public static DbContextOptionsBuilder UseDatabase(
        this DbContextOptionsBuilder options,
        DatabaseDriver driver,
        string connection,
        bool detailedErrors = true,
        bool sensitiveDataLogging = true)
    {
        // Normalization comes before the provider choice, so blank SQLite and in-memory
        // connections get defaults and blank connections for the other drivers throw before any
        // provider is added.
        var connectionString = NormalizeConnection(driver, connection);

        // Each provider call returns the same builder, so the switches below apply to whichever
        // provider was picked. MariaDb parses as a valid driver but always throws here. With a
        // blank connection it throws ArgumentException from normalization first. The last arm
        // catches values outside the declared members, such as (DatabaseDriver)99.
        var configured = driver switch
        {
            DatabaseDriver.PostgreSql => options.UseNpgsql(connectionString),
            DatabaseDriver.Sqlite => options.UseSqlite(connectionString),
            DatabaseDriver.SqlServer => options.UseSqlServer(connectionString),
            DatabaseDriver.InMemory => options.UseInMemoryDatabase(connectionString),
            DatabaseDriver.MariaDb => throw new NotSupportedException(
                "MariaDB requires a compatible EF Core provider package, which is not currently wired into Galvaza.Shared.Database."),
            _ => throw new InvalidOperationException($"Unsupported database driver '{driver}'.")
        };

        // Each flag is applied only when true; passing false leaves EF Core's own default in
        // place.
        if (detailedErrors)
        {
            configured.EnableDetailedErrors();
        }

        if (sensitiveDataLogging)
        {
            configured.EnableSensitiveDataLogging();
        }

        return configured;
    }

    public static DbContextOptionsBuilder UsePostgreSql(
        this DbContextOptionsBuilder options,
        string connection,
        bool detailedErrors = true,
        bool sensitiveDataLogging = true)
    {
        return options.UseDatabase(DatabaseDriver.PostgreSql, connection, detailedErrors, sensitiveDataLogging);
    }

    public static DbContextOptionsBuilder UseSqliteDatabase(
        this DbContextOptionsBuilder options,
        string connection,
        bool detailedErrors = true,
        bool sensitiveDataLogging = true)
    {
        return options.UseDatabase(DatabaseDriver.Sqlite, connection, detailedErrors, sensitiveDataLogging);
    }

    public static DbContextOptionsBuilder UseSqlServerDatabase(
        this DbContextOptionsBuilder options,
        string connection,
        bool detailedErrors = true,
        bool sensitiveDataLogging = true)
    {
        return options.UseDatabase(DatabaseDriver.SqlServer, connection, detailedErrors, sensitiveDataLogging);
    }

    public static DbContextOptionsBuilder UseMemoryDatabase(
        this DbContextOptionsBuilder options,
        string databaseName,
        bool detailedErrors = true,
        bool sensitiveDataLogging = true)
    {
        return options.UseDatabase(DatabaseDriver.InMemory, databaseName, detailedErrors, sensitiveDataLogging);
    }

    /// <summary>
    /// Always ends in NotSupportedException from UseDatabase, or in ArgumentException when the
    /// connection is blank.
    /// </summary>
    public static DbContextOptionsBuilder UseMariaDb(
        this DbContextOptionsBuilder options,
        string connection,
        bool detailedErrors = true,
        bool sensitiveDataLogging = true)
    {
        return options.UseDatabase(DatabaseDriver.MariaDb, connection, detailedErrors, sensitiveDataLogging);
    }

    public static bool IsPostgreSql(this DbContextOptionsBuilder options)
    {
        return options.IsConfiguredFor(DatabaseDriver.PostgreSql);
    }

    public static bool IsSqliteDatabase(this DbContextOptionsBuilder options)
    {
        return options.IsConfiguredFor(DatabaseDriver.Sqlite);
    }

    public static bool IsSqlServerDatabase(this DbContextOptionsBuilder options)
    {
        return options.IsConfiguredFor(DatabaseDriver.SqlServer);
    }

    public static bool IsMemoryDatabase(this DbContextOptionsBuilder options)
    {
        return options.IsConfiguredFor(DatabaseDriver.InMemory);
    }

    public static bool IsMariaDb(this DbContextOptionsBuilder options)
    {
        return options.IsConfiguredFor(DatabaseDriver.MariaDb);
    }

    public static bool IsConfiguredFor(this DbContextOptionsBuilder options, string driver)
    {
        return options.IsConfiguredFor(ParseDriver(driver));
    }

    /// <summary>
    /// Detection works by case-insensitive substring search in the type names of the builder's
    /// option extensions. It reflects only a provider already added to this builder and returns
    /// false on a fresh one. MariaDb is matched by the text MySql, and any undeclared enum value
    /// returns false.
    /// </summary>
    public static bool IsConfiguredFor(this DbContextOptionsBuilder options, DatabaseDriver driver)
    {
        var extensionTypeNames = options.Options.Extensions.Select(extension => extension.GetType().Name).ToList();

        return driver switch
        {
            DatabaseDriver.PostgreSql => extensionTypeNames.Any(name => name.Contains("Npgsql", StringComparison.OrdinalIgnoreCase)),
            DatabaseDriver.Sqlite => extensionTypeNames.Any(name => name.Contains("Sqlite", StringComparison.OrdinalIgnoreCase)),
            DatabaseDriver.SqlServer => extensionTypeNames.Any(name => name.Contains("SqlServer", StringComparison.OrdinalIgnoreCase)),
            DatabaseDriver.InMemory => extensionTypeNames.Any(name => name.Contains("InMemory", StringComparison.OrdinalIgnoreCase)),
            DatabaseDriver.MariaDb => extensionTypeNames.Any(name => name.Contains("MySql", StringComparison.OrdinalIgnoreCase)),
            _ => false
        };
    }

    /// <summary>
    /// Trims and lowercases before matching, so " PostgreSQL " becomes "postgresql" and maps to
    /// PostgreSql. Null or blank input throws ArgumentException, and unknown names throw
    /// InvalidOperationException quoting the normalized text. "sql server" must have exactly one
    /// inner space: "sql  server" with two spaces is rejected.
    /// </summary>
    public static DatabaseDriver ParseDriver(string driver)
    {
        if (string.IsNullOrWhiteSpace(driver))
        {
            throw new ArgumentException("Database driver is required.", nameof(driver));
        }

        var normalized = driver.Trim().ToLowerInvariant();

        return normalized switch
        {
            "postgres" or "postgresql" or "npgsql" => DatabaseDriver.PostgreSql,
            "sqlite" or "sqlite3" => DatabaseDriver.Sqlite,
            "sql server" or "sqlserver" or "mssql" => DatabaseDriver.SqlServer,
            "inmemory" or "memory" or "in-memory" => DatabaseDriver.InMemory,
            "mariadb" or "mysql" => DatabaseDriver.MariaDb,
            _ => throw new InvalidOperationException($"Unsupported database driver '{normalized}'.")
        };
    }

    /// <summary>
    /// Blank input is rejected before ParseDriver is called, so its ArgumentException never arises
    /// here, and only InvalidOperationException is caught. On failure the out value is PostgreSql
    /// and should be ignored because the return is false. "mysql" returns true even though
    /// UseDatabase will not accept MariaDb.
    /// </summary>
    public static bool TryParseDriver(string driver, out DatabaseDriver parsedDriver)
    {
        if (string.IsNullOrWhiteSpace(driver))
        {
            parsedDriver = DatabaseDriver.PostgreSql;
            return false;
        }

        try
        {
            parsedDriver = ParseDriver(driver);
            return true;
        }
        catch (InvalidOperationException)
        {
            parsedDriver = DatabaseDriver.PostgreSql;
            return false;
        }
    }

    /// <summary>
    /// Gives one name per member, and ParseDriver maps each name back to the same member, e.g.
    /// SqlServer -&gt; "sqlserver" -&gt; SqlServer. NormalizeConnection uses it in its error text.
    /// </summary>
    public static string GetDriverName(this DatabaseDriver driver)
    {
        return driver switch
        {
            DatabaseDriver.PostgreSql => "postgres",
            DatabaseDriver.Sqlite => "sqlite",
            DatabaseDriver.SqlServer => "sqlserver",
            DatabaseDriver.InMemory => "memory",
            DatabaseDriver.MariaDb => "mariadb",
            _ => throw new InvalidOperationException($"Unsupported database driver '{driver}'.")
        };
    }

    /// <summary>
    /// Trims every non-blank connection. Only InMemory and Sqlite get defaults for blank input.
    /// Every other driver throws ArgumentException naming the driver through GetDriverName, e.g. "A
    /// connection string is required for the postgres database driver."
    /// </summary>
    private static string NormalizeConnection(DatabaseDriver driver, string connection)
    {
        if (driver == DatabaseDriver.InMemory)
        {
            return string.IsNullOrWhiteSpace(connection)
                ? DefaultInMemoryDatabaseName
                : connection.Trim();
        }

        if (driver == DatabaseDriver.Sqlite)
        {
            if (!string.IsNullOrWhiteSpace(connection))
            {
                return connection.Trim();
            }

            // GetFile is reached only when no SQLite connection is given. Its full path is wrapped
            // as filename=..., a connection string keyword, rather than passed as a bare path.
            var databaseFile = FileHelpers.GetFile(DefaultSqliteDatabaseFileName);
            return $"filename={databaseFile.FullName}";
        }

        if (string.IsNullOrWhiteSpace(connection))
        {
            throw new ArgumentException($"A connection string is required for the {driver.GetDriverName()} database driver.", nameof(connection));
        }

        return connection.Trim();
    }
}

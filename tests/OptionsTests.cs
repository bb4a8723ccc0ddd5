/*
 * Checks the DbContextOptionsBuilder extensions that pick a provider, either by driver name or by
 * a dedicated Use call. A builder configured either way must report its own driver and no other,
 * through both IsConfiguredFor overloads and through each Is call. The other tests fix the
 * defaults: diagnostics on, one shared in-memory store when no name is given, a SQLite file beside
 * the program when no connection is given, and trimmed connections. They also check that MariaDB
 * and blank server connections are refused.
 */
using Galvaza.Shared.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Tests;

public class OptionsTests
{
    /// <summary>
    /// Maps MariaDb as well as the other drivers to its Is check, so the inner loop over every enum
    /// value finds an entry for each one.
    /// </summary>
    private static readonly Dictionary<DatabaseDriver, Func<DbContextOptionsBuilder, bool>> IsCalls = new()
    {
        [DatabaseDriver.PostgreSql] = options => options.IsPostgreSql(),
        [DatabaseDriver.Sqlite] = options => options.IsSqliteDatabase(),
        [DatabaseDriver.SqlServer] = options => options.IsSqlServerDatabase(),
        [DatabaseDriver.InMemory] = options => options.IsMemoryDatabase(),
        [DatabaseDriver.MariaDb] = options => options.IsMariaDb()
    };

    // Providers keep the connection unparsed until they connect, so one serves every builder.
    private const string Connection = "Data Source=test";

    /// <summary>
    /// MariaDb has no entry here, since UseMariaDb throws NotSupportedException, as
    /// MariaDbIsRefused shows.
    /// </summary>
    private static readonly Dictionary<DatabaseDriver, Func<DbContextOptionsBuilder, DbContextOptionsBuilder>> UseCalls = new()
    {
        [DatabaseDriver.PostgreSql] = options => options.UsePostgreSql(Connection),
        [DatabaseDriver.Sqlite] = options => options.UseSqliteDatabase(Connection),
        [DatabaseDriver.SqlServer] = options => options.UseSqlServerDatabase(Connection),
        [DatabaseDriver.InMemory] = options => options.UseMemoryDatabase(Connection)
    };

    /// <summary>
    /// Reads the connection string back from the relational extension. Only relational providers
    /// carry one, so these tests never pass an in-memory builder here.
    /// </summary>
    private static string ConnectionOf(DbContextOptionsBuilder options)
    {
        return RelationalOptionsExtension.Extract(options.Options).ConnectionString!;
    }

    [Theory]
    [InlineData(DatabaseDriver.PostgreSql)]
    [InlineData(DatabaseDriver.Sqlite)]
    [InlineData(DatabaseDriver.SqlServer)]
    [InlineData(DatabaseDriver.InMemory)]
    public void EachBuilderIsConfiguredForItsOwnDriverAlone(DatabaseDriver driver)
    {
        var byName = new DbContextOptionsBuilder().UseDatabase(driver.GetDriverName(), Connection);
        var byCall = UseCalls[driver](new DbContextOptionsBuilder());

        foreach (var options in new[] { byName, byCall })
        {
            foreach (var other in Enum.GetValues<DatabaseDriver>())
            {
                // The enum overload, the name overload and the matching Is call must each be true
                // for the driver that was used and false for every other driver.
                Assert.Equal(other == driver, options.IsConfiguredFor(other));
                Assert.Equal(other == driver, options.IsConfiguredFor(other.GetDriverName()));
                Assert.Equal(other == driver, IsCalls[other](options));
            }
        }
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void DiagnosticsAreOnByDefaultAndOffWhenPassedFalse(bool detailedErrors, bool sensitiveDataLogging)
    {
        // With no flags passed, UseDatabase turns on both detailed errors and sensitive data
        // logging.
        var byDefault = new DbContextOptionsBuilder().UseDatabase("memory", "test").Options.FindExtension<CoreOptionsExtension>()!;
        Assert.True(byDefault.DetailedErrorsEnabled);
        Assert.True(byDefault.IsSensitiveDataLoggingEnabled);

        var passed = new DbContextOptionsBuilder()
            .UseDatabase("memory", "test", detailedErrors, sensitiveDataLogging)
            .Options.FindExtension<CoreOptionsExtension>()!;
        Assert.Equal(detailedErrors, passed.DetailedErrorsEnabled);
        Assert.Equal(sensitiveDataLogging, passed.IsSensitiveDataLoggingEnabled);
    }

    [Fact]
    public void MariaDbIsRefused()
    {
        Assert.Throws<NotSupportedException>(() => new DbContextOptionsBuilder().UseMariaDb("Server=127.0.0.1"));
        Assert.Throws<NotSupportedException>(() => new DbContextOptionsBuilder().UseDatabase("mysql", "Server=127.0.0.1"));
    }

    [Theory]
    [InlineData("postgres", "")]
    [InlineData("sqlserver", "   ")]
    public void ServerDriversRequireAConnection(string driver, string connection)
    {
        Assert.Throws<ArgumentException>(() => new DbContextOptionsBuilder().UseDatabase(driver, connection));
    }

    [Fact]
    public void MemoryWithoutANameSharesOneStore()
    {
        var saved = new Item();
        // UseMemoryDatabase with an empty name and UseDatabase with a whitespace name must reach
        // the same store, so the second context sees the item that the first one saved.
        using (var context = new TestContext((DbContextOptions<TestContext>)new DbContextOptionsBuilder<TestContext>().UseMemoryDatabase("").Options))
        {
            context.Items.Add(saved);
            context.SaveChanges();
        }

        using (var context = new TestContext((DbContextOptions<TestContext>)new DbContextOptionsBuilder<TestContext>().UseDatabase("memory", "  ").Options))
        {
            Assert.Contains(context.Items, item => item.Id == saved.Id);
        }
    }

    [Fact]
    public void SqliteWithoutAConnectionUsesDatabaseFileBesideTheProgram()
    {
        var options = new DbContextOptionsBuilder().UseDatabase("sqlite", " ");

        // A blank SQLite connection becomes a file named database.db in AppContext.BaseDirectory,
        // so the location does not depend on the working directory.
        Assert.Equal($"filename={Path.Combine(AppContext.BaseDirectory, "database.db")}", ConnectionOf(options));
    }

    [Theory]
    [InlineData("sqlite")]
    [InlineData("postgres")]
    public void AGivenConnectionIsTrimmed(string driver)
    {
        // The spaces on both ends are removed before the connection reaches the provider.
        var options = new DbContextOptionsBuilder().UseDatabase(driver, "  Data Source=test  ");

        Assert.Equal("Data Source=test", ConnectionOf(options));
    }
}

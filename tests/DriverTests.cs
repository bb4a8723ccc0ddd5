/*
 * Checks how DatabaseMiddleware turns a name into a DatabaseDriver, and how EntityBase guards its
 * values. ParseDriver must accept several aliases for each driver regardless of case and outer
 * spaces, throw on blank or unknown names, and read back every name that GetDriverName gives.
 * TryParseDriver reports failure instead of throwing.
 */
using Galvaza.Shared.Database;

namespace Tests;

public class DriverTests
{
    /// <summary>
    /// The aliases vary in spacing as well as case: " PostgreSQL " and " SQLite3 " have spaces at
    /// both ends, and "Sql Server" keeps one inside, which must still resolve.
    /// </summary>
    [Theory]
    [InlineData("postgres", DatabaseDriver.PostgreSql)]
    [InlineData(" PostgreSQL ", DatabaseDriver.PostgreSql)]
    [InlineData("NPGSQL", DatabaseDriver.PostgreSql)]
    [InlineData("sqlite", DatabaseDriver.Sqlite)]
    [InlineData(" SQLite3 ", DatabaseDriver.Sqlite)]
    [InlineData("Sql Server", DatabaseDriver.SqlServer)]
    [InlineData("sqlserver", DatabaseDriver.SqlServer)]
    [InlineData("MSSQL", DatabaseDriver.SqlServer)]
    [InlineData("InMemory", DatabaseDriver.InMemory)]
    [InlineData("memory", DatabaseDriver.InMemory)]
    [InlineData("in-memory", DatabaseDriver.InMemory)]
    [InlineData("MariaDB", DatabaseDriver.MariaDb)]
    [InlineData("mysql", DatabaseDriver.MariaDb)]
    public void ParseDriverTakesEveryAlias(string text, DatabaseDriver expected)
    {
        Assert.Equal(expected, DatabaseMiddleware.ParseDriver(text));
    }

    [Fact]
    public void ParseDriverRejectsEmptyAndUnknownNames()
    {
        // A blank name is an argument error, while a well-formed but unknown name such as "oracle"
        // gives InvalidOperationException.
        Assert.Throws<ArgumentException>(() => DatabaseMiddleware.ParseDriver(" "));
        Assert.Throws<InvalidOperationException>(() => DatabaseMiddleware.ParseDriver("oracle"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("oracle")]
    public void TryParseDriverFailsWithPostgreSql(string text)
    {
        // On failure the out value is PostgreSql, for the empty name and the unknown name alike.
        Assert.False(DatabaseMiddleware.TryParseDriver(text, out var driver));
        Assert.Equal(DatabaseDriver.PostgreSql, driver);
    }

    [Fact]
    public void EveryDriverComesBackThroughItsName()
    {
        foreach (var driver in Enum.GetValues<DatabaseDriver>())
        {
            Assert.Equal(driver, DatabaseMiddleware.ParseDriver(driver.GetDriverName()));
        }
    }

    [Fact]
    public void EntityBaseRejectsAnEmptyId()
    {
        Assert.Throws<ArgumentException>(() => new Item(Guid.Empty));
    }

    [Fact]
    public void EntityBaseStoresCreatedInUtcAtTheSameInstant()
    {
        // Local 03:04:05 at +02:00 must come back as 01:04:05 at offset zero, the same instant.
        var local = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(2));
        var item = new Item { Created = local };

        Assert.Equal(TimeSpan.Zero, item.Created.Offset);
        Assert.Equal(local.UtcDateTime, item.Created.UtcDateTime);
    }
}

/*
 * Checks the service registrations for a context. AddDatabase gives each scope a new context
 * instance over a shared store. AddDatabaseFactory registers one factory instance that every scope
 * shares, and AddPooledDatabaseFactory is exercised end to end over a SQLite file. An unknown
 * driver throws before any service is added.
 */
using Galvaza.Shared.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

public class RegistrationTests
{
    [Fact]
    public void AddDatabaseGivesEachScopeItsOwnContextOverOneStore()
    {
        // A fresh Guid names the in-memory store, so no other test's items appear in it and
        // Assert.Single can hold.
        using var provider = new ServiceCollection()
            .AddDatabase<TestContext>("memory", Guid.NewGuid().ToString())
            .BuildServiceProvider();
        var saved = new Item();
        TestContext first;

        using (var scope = provider.CreateScope())
        {
            first = scope.ServiceProvider.GetRequiredService<TestContext>();
            first.Items.Add(saved);
            first.SaveChanges();
        }

        using (var scope = provider.CreateScope())
        {
            var second = scope.ServiceProvider.GetRequiredService<TestContext>();
            Assert.NotSame(first, second);
            var loaded = Assert.Single(second.Items);
            // The loaded item is a new object read from the store, yet its Id and Created must
            // match, so both values survive the round trip.
            Assert.NotSame(saved, loaded);
            Assert.Equal(saved.Id, loaded.Id);
            Assert.Equal(saved.Created, loaded.Created);
        }
    }

    [Fact]
    public void AddDatabaseRefusesAnUnknownDriverBeforeRegistering()
    {
        var services = new ServiceCollection();

        Assert.Throws<InvalidOperationException>(() => services.AddDatabase<TestContext>("oracle", "Data Source=x"));
        // The failed call must leave nothing registered.
        Assert.Empty(services);
    }

    [Fact]
    public void AddDatabaseFactoryIsOneInstanceOverOneNamedStore()
    {
        using var provider = new ServiceCollection()
            .AddDatabaseFactory<TestContext>("memory", Guid.NewGuid().ToString())
            .BuildServiceProvider();
        var factory = provider.GetRequiredService<IDbContextFactory<TestContext>>();
        using (var scope = provider.CreateScope())
        {
            // The factory resolved inside a scope must be the same object as the one resolved from
            // the root.
            Assert.Same(factory, scope.ServiceProvider.GetRequiredService<IDbContextFactory<TestContext>>());
        }

        var saved = new Item();
        using (var context = factory.CreateDbContext())
        {
            context.Items.Add(saved);
            context.SaveChanges();
        }

        using (var context = factory.CreateDbContext())
        {
            Assert.Equal(saved.Id, Assert.Single(context.Items).Id);
        }
    }

    [Fact]
    public void AddPooledDatabaseFactoryRoundTripsThroughASqliteFile()
    {
        var folder = Directory.CreateTempSubdirectory();
        var file = Path.Combine(folder.FullName, "test.db");
        using var provider = new ServiceCollection()
            .AddPooledDatabaseFactory<TestContext>("sqlite", $"Data Source={file}")
            .BuildServiceProvider();
        var factory = provider.GetRequiredService<IDbContextFactory<TestContext>>();
        var saved = new Item();

        using (var context = factory.CreateDbContext())
        {
            // The file is new, so the schema has to be created before the insert.
            context.Database.EnsureCreated();
            context.Items.Add(saved);
            context.SaveChanges();
        }

        using (var context = factory.CreateDbContext())
        {
            var loaded = Assert.Single(context.Items);
            Assert.Equal(saved.Id, loaded.Id);
            // Created must come back from SQLite unchanged.
            Assert.Equal(saved.Created, loaded.Created);
        }

        // The file named in the connection must exist afterwards. The temporary folder is then
        // removed together with its contents.
        Assert.True(File.Exists(file));
        folder.Delete(true);
    }
}

using Galvaza.Shared.Database;
using Microsoft.EntityFrameworkCore;

namespace Tests;

/// <summary>
/// The caller's part: one entity built on EntityBase.
/// </summary>
public class Item : EntityBase
{
    public Item()
    {
    }

    public Item(Guid id) : base(id)
    {
    }
}

/// <summary>
/// A small context that the tests register through the library.
/// </summary>
public class TestContext(DbContextOptions<TestContext> options) : DbContext(options)
{
    public DbSet<Item> Items => Set<Item>();
}

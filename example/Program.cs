using Galvaza.Shared.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

// Arguments: <driver> [connection] [text]. Errors that the library raises end the run with their
// own message.
var driver = args.ElementAtOrDefault(0) ?? "";
var connection = args.ElementAtOrDefault(1) ?? "";
var text = args.ElementAtOrDefault(2);

using var provider = new ServiceCollection()
    .AddDatabase<NotesContext>(driver, connection)
    .BuildServiceProvider();
using var scope = provider.CreateScope();
var context = scope.ServiceProvider.GetRequiredService<NotesContext>();
context.Database.EnsureCreated();

if (!string.IsNullOrEmpty(text))
{
    context.Notes.Add(new Note { Text = text });
    context.SaveChanges();
}

// Sorted here rather than in SQL, since SQLite cannot order by DateTimeOffset.
foreach (var note in context.Notes.AsEnumerable().OrderBy(note => note.Created))
{
    Console.WriteLine($"{note.Id} {note.Created:O} {note.Text}");
}

/// <summary>
/// One saved line of text.
/// </summary>
public class Note : EntityBase
{
    public string Text { get; set; } = "";
}

/// <summary>
/// The example's context, registered through AddDatabase.
/// </summary>
public class NotesContext(DbContextOptions<NotesContext> options) : DbContext(options)
{
    public DbSet<Note> Notes => Set<Note>();
}

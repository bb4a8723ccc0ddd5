namespace Galvaza.Shared.Files;

/// <summary>
/// Locates files that belong to the running program.
/// </summary>
public static class FileHelpers
{
    /// <summary>
    /// Gives the file of that name in the program's own folder, so a default file does not move
    /// with the working directory.
    /// </summary>
    public static FileInfo GetFile(string fileName)
    {
        return new FileInfo(Path.Combine(AppContext.BaseDirectory, fileName));
    }
}

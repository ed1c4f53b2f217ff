/*
 * Builds every on-disk location from Root: one folder per library, named Local or after an account
 * number, which holds the database file and a Files subfolder. Most helpers create the folders
 * they return as a side effect, while LibraryExists only checks for the database file and creates
 * nothing.
 */
namespace SolveLin.Core.Storage;

public readonly record struct LibraryId(int? AccountId)
{
    public static LibraryId Local              => new(null);
    public static LibraryId Account(int id)    => new(id);
    public bool IsLocal                        => AccountId is null;
    /// <summary>
    /// Account 42 gives Comptes and 42 joined with the platform separator, and the local library
    /// uses Local.
    /// </summary>
    public string FolderName                   => AccountId is { } id ? System.IO.Path.Combine("Comptes", id.ToString()) : "Local";
}

public static class AppPaths
{
    /// <summary>
    /// The default folder is created when the class is first used. A value assigned later is only
    /// created once a library folder under it is requested.
    /// </summary>
    public static string Root { get; set; } = CreateDefault();

    private static string CreateDefault()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolveLin");
        Directory.CreateDirectory(path);
        return path;
    }

    public static string LibraryFolder(LibraryId library)
    {
        var path = Path.Combine(Root, library.FolderName);
        Directory.CreateDirectory(path);
        return path;
    }

    public static string FilesFolder(LibraryId library)
    {
        var path = Path.Combine(LibraryFolder(library), "Files");
        Directory.CreateDirectory(path);
        return path;
    }

    public static string Database(LibraryId library) => Path.Combine(LibraryFolder(library), "Solvelin.db");

    public static bool LibraryExists(LibraryId library) => File.Exists(Path.Combine(Root, library.FolderName, "Solvelin.db"));

    public static string PreferencesFile => Path.Combine(Root, "preferences.json");
}

/*
 * Wraps System.IO.Abstractions behind the program's own IFileSystem, with a shared
 * FileSystem.Instance for real disk access. IFileSystemActions is a small set of file helpers that
 * route every call through an injected IFileSystem, so another implementation, such as an
 * in-memory one, can be swapped in.
 */
namespace SpecSync.IO;

#nullable enable

/// <summary>
/// The file system the program works on; System.IO.Abstractions does the work.
/// </summary>
public interface IFileSystem : System.IO.Abstractions.IFileSystem
{
}

public class FileSystem : System.IO.Abstractions.FileSystem, IFileSystem
{
    public static IFileSystem Instance { get; } = new FileSystem();
}

public interface IFileSystemActions
{
    IFileSystem FileSystem { get; }
    bool FileExists(string? path);
    string ReadAllText(string path);
    void WriteAllText(string path, string content);
    string GetFullPath(string path, string baseFolder);
}

public class SpecSyncFileSystemActions : IFileSystemActions
{
    public SpecSyncFileSystemActions(IFileSystem fileSystem)
    {
        FileSystem = fileSystem;
    }

    public IFileSystem FileSystem { get; }

    /// <summary>
    /// A null path counts as missing instead of reaching File.Exists.
    /// </summary>
    public bool FileExists(string? path) => path != null && FileSystem.File.Exists(path);

    public string ReadAllText(string path) => FileSystem.File.ReadAllText(path);

    /// <summary>Creates the folder of the file when it does not exist.</summary>
    public void WriteAllText(string path, string content)
    {
        // The full path is resolved first so that a bare name such as "out.txt" still yields a
        // folder (the current directory) to create.
        var folder = FileSystem.Path.GetDirectoryName(FileSystem.Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
            FileSystem.Directory.CreateDirectory(folder);
        FileSystem.File.WriteAllText(path, content);
    }

    public string GetFullPath(string path, string baseFolder) => FileSystem.Path.GetFullPath(FileSystem.Path.Combine(baseFolder, path));
}

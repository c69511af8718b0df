namespace PatchVault.Core.Platform;

/// <summary>
/// The file operations Core uses, so the parts that read and write files can be pointed at
/// anything.
/// </summary>
public interface IFileSystem
{
    bool FileExists(string path);

    bool DirectoryExists(string path);

    /// <summary>The full paths of the folders directly inside <paramref name="path"/>.</summary>
    IReadOnlyList<string> GetDirectories(string path);

    string ReadAllText(string path);

    /// <summary>
    /// Replaces the file whole, making its folder when needed, so a crash mid-write leaves the old
    /// file rather than half of the new one.
    /// </summary>
    void WriteAllText(string path, string contents);
}

public sealed class SystemFileSystem : IFileSystem
{
    public static readonly SystemFileSystem Instance = new();

    private SystemFileSystem()
    {
    }

    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public IReadOnlyList<string> GetDirectories(string path) => Directory.GetDirectories(path);

    public string ReadAllText(string path) => File.ReadAllText(path);

    public void WriteAllText(string path, string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, contents);
        File.Move(temporary, path, overwrite: true);
    }
}

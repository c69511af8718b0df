namespace PatchVault.Core.Platform;

/// <summary>
/// Facts about this PC that the install search needs.
/// </summary>
public interface IEnvironmentInfo
{
    /// <summary>The Program Files folders, 64-bit first, without blanks or repeats.</summary>
    IReadOnlyList<string> ProgramFilesDirectories { get; }
}

public sealed class SystemEnvironmentInfo : IEnvironmentInfo
{
    public static readonly SystemEnvironmentInfo Instance = new();

    private SystemEnvironmentInfo()
    {
    }

    public IReadOnlyList<string> ProgramFilesDirectories =>
        new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        }
        .Where(path => path.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
}

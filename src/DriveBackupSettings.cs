/*
 * Plain data for drive backups: settings defaulting to saving on this computer and keeping three,
 * a name paired with a folder flag, and a result holding the archive path, its size and the items
 * skipped.
 */
namespace OrbitLauncher;

/// <summary>
/// What a drive backup includes and where it is saved.
/// </summary>
public sealed class DriveBackupSettings
{
    /// <summary>
    /// Has no initializer, so it stays null until set.
    /// </summary>
    public List<string> Include { get; set; }

    /// <summary>
    /// Whether to save the archive on this computer. Defaults on.
    /// </summary>
    public bool SaveOnPc { get; set; } = true;

    /// <summary>
    /// Which folder on this computer to save the archive in.
    /// </summary>
    public string? Folder { get; set; }

    public bool SendToOneDrive { get; set; }

    /// <summary>
    /// How many backups to keep.
    /// </summary>
    public int Keep { get; set; } = 3;

    /// <summary>
    /// A word or two a person wrote to remember the backup's password by.
    /// </summary>
    public string? PasswordHint { get; set; }
}

public sealed record RootEntry(string Name, bool IsFolder);

public sealed record DriveBackupResult(string ArchivePath, long Bytes, IReadOnlyList<string> Skipped);

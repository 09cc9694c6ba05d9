/*
 * Checks that DriveBackup puts only the chosen folder of a drive into its archive, and that the
 * archive needs its password. The constructor points ORBIT_DRIVE at a fresh temporary folder and
 * makes its OrbitLauncher subfolder the Store folder, so Dispose deletes both together. The test
 * copies 7z.exe from the repository into the drive's 7-Zip folder and makes a Docs and an Extra
 * folder. It then lists the finished archive with the system's 7zz, once with the right password
 * and once with a wrong one.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace OrbitLauncher.Tests;

// Backs up a stand-in drive (a temporary folder named by ORBIT_DRIVE) with the stand-in 7-Zip (stubs/7zip) in
// its 7-Zip folder, and reads the archive back with Debian's 7zz.
[Collection("Store")]
public class DriveBackupTests : IDisposable
{
    readonly string _drive = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "orbit-backup-" + Guid.NewGuid().ToString("N"))).FullName;

    public DriveBackupTests()
    {
        Environment.SetEnvironmentVariable("ORBIT_DRIVE", _drive);
        Store.UseFolderForTests(Directory.CreateDirectory(Path.Combine(_drive, "OrbitLauncher")).FullName);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ORBIT_DRIVE", null);
        // A folder that can't be deleted is left behind rather than failing the test.
        try { Directory.Delete(_drive, true); } catch { }
    }

    /// <summary>
    /// CallerFilePath fills in this source file's path when compiling, and two folders up from that
    /// file is the repository root.
    /// </summary>
    static string RepoRoot([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    static int List(string archive, string password, out string output)
    {
        // 7-Zip takes the password joined directly to -p. The test relies on a list with the wrong
        // password giving a non-zero exit code.
        using var p = Process.Start(new ProcessStartInfo("7zz", $"l -p\"{password}\" \"{archive}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Output is read to its end before WaitForExit, so the child can't stall on a full output
        // pipe.
        output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    [Fact]
    public void APasswordBackupWith7ZipHoldsTheTickedFolderAndOpensOnlyWithThePassword()
    {
        Directory.CreateDirectory(Path.Combine(_drive, "7-Zip"));
        File.Copy(Path.Combine(RepoRoot(), "stubs", "7zip", "7z.exe"), Path.Combine(_drive, "7-Zip", "7z.exe"));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_drive, "Docs")).FullName, "a.txt"), "kept");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_drive, "Extra")).FullName, "c.txt"), "left out");

        string root = DriveBackup.Root()!;
        string dest = Path.Combine(_drive, "backup.7z");
        // Only "Docs" is in the folder list, so a.txt must appear under Docs and nothing from
        // Extra may appear.
        DriveBackup.Make(root, ["Docs"], dest, DriveBackup.Find7Zip(root), "correct horse", null, default);

        Assert.Equal(0, List(dest, "correct horse", out var listing));
        Assert.Contains("Docs/a.txt", listing);
        Assert.DoesNotContain("Extra", listing);
        Assert.NotEqual(0, List(dest, "wrong horse", out _));
    }
}

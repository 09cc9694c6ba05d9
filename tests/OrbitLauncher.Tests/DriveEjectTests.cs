/*
 * Tests DriveEject and EjectRequest against a temporary folder that ORBIT_DRIVE names as the
 * drive. The helpers start sleep for 60 seconds, either from a copy placed on the drive or from
 * /bin, with a chosen working folder. That produces each way a process can hold the drive: running
 * from it, having a folder on it open, or having a file on it open. Every process started goes
 * into _started, and Dispose kills those before it clears the variable and deletes the folder. The
 * tests then compare what FindHolders, BulkCloseTargets, ForceClose and Eject report with those
 * known process ids.
 */
using System.Diagnostics;
using System.IO;

namespace OrbitLauncher.Tests;

// The drive is a temporary folder named by ORBIT_DRIVE; its eject goes through the win32 stand-in.
[Collection("Store")]
public class DriveEjectTests : IDisposable
{
    /// <summary>
    /// The Guid in N format is 32 hex digits, so each test instance gets its own drive folder.
    /// </summary>
    readonly string _drive = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "orbit-drive-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly List<Process> _started = [];

    public DriveEjectTests() => Environment.SetEnvironmentVariable("ORBIT_DRIVE", _drive);

    public void Dispose()
    {
        // Kill can throw for a process that has already ended. That is ignored, and the handle is
        // still disposed.
        foreach (var p in _started) { try { p.Kill(); } catch { } p.Dispose(); }
        Environment.SetEnvironmentVariable("ORBIT_DRIVE", null);
        try { Directory.Delete(_drive, true); } catch { }
    }

    // Starts sleep from the given copy of it, in the given folder.
    Process Sleep(string exe, string folder)
    {
        var p = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false, WorkingDirectory = folder })!;
        _started.Add(p);
        // The 200 ms pause lets the new process get going before a test looks for it.
        Thread.Sleep(200);
        return p;
    }

    string SleepOnDrive()
    {
        string exe = Path.Combine(_drive, "sleep");
        // The copy is made once per drive folder and then reused, so several processes can share
        // one executable path on the drive.
        if (!File.Exists(exe)) File.Copy("/bin/sleep", exe);
        return exe;
    }

    /// <summary>
    /// Every lookup here passes an empty collection and a default cancellation token. openFiles
    /// chooses whether processes holding open files are searched for.
    /// </summary>
    List<DriveHolder> Holders(bool openFiles = false) => DriveEject.FindHolders(_drive, openFiles, [], default);

    [Fact]
    public void FindHoldersListsAProgramStartedFromTheDriveOnly()
    {
        // Both processes get the temporary folder as their working folder, so only where the
        // executable lives tells them apart.
        var onDrive = Sleep(SleepOnDrive(), Path.GetTempPath());
        var elsewhere = Sleep("/bin/sleep", Path.GetTempPath());
        var holders = Holders();
        Assert.Contains(holders, h => h.ProcessIds.Contains(onDrive.Id) && h.Detail == "Running from the drive");
        Assert.DoesNotContain(holders, h => h.ProcessIds.Contains(elsewhere.Id));
    }

    [Fact]
    public void ForceCloseEndsTheProgram()
    {
        // Started by a shell, as from the desktop, so the program isn't this process's child.
        var sh = Process.Start(new ProcessStartInfo("/bin/sh", $"-c '\"{SleepOnDrive()}\" 60 >/dev/null & echo $!; wait'")
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.GetTempPath() })!;
        _started.Add(sh);
        // The script prints the background sleep's id with echo $! and then waits. So the first
        // output line is the id of the sleep on the drive, not of the shell in _started.
        int pid = int.Parse(sh.StandardOutput.ReadLine()!);
        Thread.Sleep(200);
        // Single fails the test unless exactly one holder lists that id.
        var holder = Holders().Single(h => h.ProcessIds.Contains(pid));
        Assert.Null(DriveEject.ForceClose(holder, _drive));
        Assert.False(DriveEject.IsRunning(holder));
    }

    [Fact]
    public void IsAllowedRefusesAnotherDriveOrAMissingParent()
    {
        string orbit = Path.Combine(_drive, "OrbitLauncher.exe");
        // The request is turned into arguments and parsed back, so IsAllowed sees what a real
        // command line would give.
        EjectRequest? Parse(string drive) => EjectRequest.Parse(new EjectRequest(drive, orbit, 42, "Dark").ToArgs());

        Assert.True(DriveEject.IsAllowed(Parse(_drive)!));
        Assert.False(DriveEject.IsAllowed(Parse(Path.GetTempPath())!));  // on "/", not the drive
        // With only the switch and a drive, the parsed request has an empty parent path and 0. It
        // is refused even though the drive is the right one.
        Assert.False(DriveEject.IsAllowed(EjectRequest.Parse([EjectRequest.Switch, _drive])!));
    }

    [Fact]
    public void PrepareHelperCopiesOutsideTheDriveAndCleanUpRemovesIt()
    {
        string helper = DriveEject.PrepareHelper();
        Assert.True(File.Exists(helper));
        Assert.True(File.Exists(helper + ".config"));
        // The helper must not be on the drive it ejects, and its .config must sit beside it.
        Assert.NotEqual(_drive, DriveEject.DriveOf(helper));
        DriveEject.CleanUpOldHelpers();
        Assert.False(Directory.Exists(Path.GetDirectoryName(helper)));
    }

    [Fact]
    public void EjectSucceedsOnTheDrive()
    {
        var r = DriveEject.Eject(_drive, 1);
        // r.Problem is used as the assertion message, so a failed eject shows its reason.
        Assert.True(r.Ejected, r.Problem);
    }

    [Fact]
    public void EjectSaysTheDriveIsInUseWhileAProgramHasAFileOnItOpen()
    {
        File.WriteAllText(Path.Combine(_drive, "notes.txt"), "x");
        // The shell opens notes.txt as descriptor 3 and then execs sleep, which keeps that
        // descriptor. The only hold on the drive is therefore the open file, since the working
        // folder is elsewhere.
        _started.Add(Process.Start(new ProcessStartInfo("/bin/sh", $"-c \"exec 3<'{_drive}/notes.txt'; exec sleep 60\"") { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() })!);
        Thread.Sleep(200);
        var r = DriveEject.Eject(_drive, 1);
        Assert.True(r.InUse && !r.Ejected, r.Veto);
    }

    // Rules the jobs rest on.

    [Fact]
    public void EjectOfAMissingDriveSaysItCouldNotOpenIt()
    {
        var r = DriveEject.Eject(Path.Combine(_drive, "gone"), 1);
        Assert.False(r.Ejected);
        // The veto begins with the step that failed and its error code.
        Assert.StartsWith("open (error 2)", r.Veto);
    }

    [Fact]
    public void AProgramIsListedOnceAndOnlyOneRunFromTheDriveIsBulkClosed()
    {
        string exe = SleepOnDrive();
        var a = Sleep(exe, Path.GetTempPath());
        var b = Sleep(exe, Path.GetTempPath());
        // This sleep comes from /bin but has the drive as its working folder.
        var inFolder = Sleep("/bin/sleep", _drive);
        var holders = Holders();
        var fromDrive = holders.Single(h => h.ExePath == exe);
        // a and b share the copied executable, so they form one holder with both ids. Two ids give
        // the Detail "2 processes", where a single process reads "Running from the drive".
        Assert.Equal(new[] { a.Id, b.Id }, fromDrive.ProcessIds.OrderBy(i => i));
        Assert.Equal("2 processes", fromDrive.Detail);
        Assert.Contains(holders, h => h.ProcessIds.Contains(inFolder.Id) && h.Detail == "Has a folder on the drive open");
        // Of the two holders, bulk closing targets only the one running from the drive, not the
        // one with a folder open.
        Assert.Equal(new[] { fromDrive }, DriveEject.BulkCloseTargets(holders, _drive));
    }

    [Fact]
    public void OpenFilesAreListedOnlyWhenAsked()
    {
        File.WriteAllText(Path.Combine(_drive, "notes.txt"), "x");
        var tail = Process.Start(new ProcessStartInfo("/bin/sh", $"-c \"exec 3<'{_drive}/notes.txt'; exec sleep 60\"") { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() })!;
        _started.Add(tail);
        Thread.Sleep(200);
        Assert.DoesNotContain(Holders(), h => h.ProcessIds.Contains(tail.Id));
        Assert.Contains(Holders(openFiles: true), h => h.ProcessIds.Contains(tail.Id) && h.Detail == "Has files on the drive open");
    }

    [Fact]
    public void ParseNeedsADriveAndFillsDefaults()
    {
        Assert.Null(EjectRequest.Parse([EjectRequest.Switch]));
        Assert.Null(EjectRequest.Parse([EjectRequest.Switch, "relative"]));
        // A path below the drive is reduced to the drive itself. The parent path defaults to ""
        // and the number to 0, and a --theme with no value leaves the theme at "Dark".
        Assert.Equal(new EjectRequest(_drive, "", 0, "Dark"), EjectRequest.Parse([EjectRequest.Switch, _drive + "/sub", "--theme"]));
    }
}

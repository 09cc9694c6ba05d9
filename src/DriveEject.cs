/*
 * Ejects the drive Orbit Launcher runs from. The launcher can't eject a drive it runs from, so the
 * tray copies it to a helper folder in the PC's temporary folder (PrepareHelper) and starts that
 * copy with an eject request (StartHelper); the copy checks the request (IsAllowed), lists the
 * programs and folder windows still using the drive (FindHolders), closes what the person agrees to
 * (CloseExplorerWindows, ForceClose), asks the system to remove the drive (Eject), and deletes
 * itself afterwards (DeleteHelperAfterExit); helpers left over are removed at the next start
 * (CleanUpOldHelpers).
 * Without drive letters (Mono on Linux) the drive is a folder standing in for it, named by the
 * ORBIT_DRIVE environment variable; anything outside it is on the root "/", which can't be ejected.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace OrbitLauncher;

internal static class DriveEject
{
    /// <summary>What an eject came to; Veto says which step refused, Problem what to tell the person.</summary>
    internal sealed record EjectResult(bool Ejected, bool InUse, string? Veto, string? Problem);

    private const string HelperPrefix = "OrbitLauncher-helper-";
    private static bool OnUnix => Environment.OSVersion.Platform == PlatformID.Unix;
    private static string OwnExe => typeof(DriveEject).Assembly.Location;

    /// <summary>The folder standing in for the drive where there are no drive letters, or null when none is set.</summary>
    private static string? StandIn =>
        Environment.GetEnvironmentVariable("ORBIT_DRIVE") is { Length: > 0 } d ? Path.GetFullPath(d).TrimEnd('/') : null;

    /// <summary>What the last scan looked at, for the timing log.</summary>
    public static string LastScanNote { get; private set; } = "";

    /// <summary>The drive a path is on ("E:", or the stand-in folder), or null when it isn't a rooted path on a drive.</summary>
    public static string? DriveOf(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return null;
            if (OnUnix)
            {
                var full = Path.GetFullPath(path).TrimEnd('/');
                return StandIn is { } s && (full == s || full.StartsWith(s + "/", StringComparison.Ordinal)) ? s : "/";
            }
            var root = Path.GetPathRoot(path) ?? "";
            return root.Length >= 2 && root[1] == ':' && char.IsLetter(root[0]) ? char.ToUpperInvariant(root[0]) + ":" : null;
        }
        catch { return null; }
    }

    private static bool IsOn(string path, string drive) =>
        string.Equals(DriveOf(path), drive, StringComparison.OrdinalIgnoreCase);

    /// <summary>Only removable drives (or the stand-in folder) can be ejected.</summary>
    public static bool CanEject(string? drive)
    {
        if (drive is null) return false;
        if (OnUnix) return drive == StandIn && Directory.Exists(drive);
        try { return new DriveInfo(drive).DriveType == DriveType.Removable; }
        catch { return false; }
    }

    /// <summary>Example: "KINGSTON (E:)", or "USB drive (E:)" when the drive has no label.</summary>
    public static string DriveName(string drive)
    {
        string label = "";
        try { label = OnUnix ? Path.GetFileName(drive) : new DriveInfo(drive).VolumeLabel; }
        catch { }
        return (string.IsNullOrWhiteSpace(label) ? "USB drive" : label.Trim()) + " (" + drive + ")";
    }

    /// <summary>
    /// A request is carried out only for the drive the launcher it names runs from, when that drive
    /// can be ejected and the launcher that asked is named.
    /// </summary>
    public static bool IsAllowed(EjectRequest request) =>
        request.ParentId > 0 && CanEject(request.Drive) &&
        string.Equals(DriveOf(request.OrbitExe), request.Drive, StringComparison.OrdinalIgnoreCase);

    // ---- the helper copy ---------------------------------------------------

    /// <summary>Copies the launcher and the files it runs with to a new folder in the temporary folder; returns the copy's path.</summary>
    public static string PrepareHelper()
    {
        var exe = OwnExe;
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),
            HelperPrefix + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(exe)!))
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (file == exe || ext is ".dll" or ".so" or ".config")
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }
        return Path.Combine(dir, Path.GetFileName(exe));
    }

    /// <summary>Starts the helper copy with the request, in its own folder so it holds nothing on the drive.</summary>
    public static void StartHelper(string helperExe, EjectRequest request)
    {
        var args = string.Join(" ", request.ToArgs().Select(a => "\"" + a + "\""));
        var start = Type.GetType("Mono.Runtime") is null
            ? new ProcessStartInfo(helperExe, args)
            : new ProcessStartInfo("mono", "\"" + helperExe + "\" " + args);
        start.UseShellExecute = false;
        start.WorkingDirectory = Path.GetDirectoryName(helperExe);
        Process.Start(start)?.Dispose();
    }

    private static bool IsHelperFolder(string? dir) =>
        dir is not null && Path.GetFileName(dir).StartsWith(HelperPrefix, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Path.GetDirectoryName(dir)?.TrimEnd('\\', '/'), Path.GetTempPath().TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>When this is a helper copy, removes its folder once the process has exited.</summary>
    public static void DeleteHelperAfterExit()
    {
        var dir = Path.GetDirectoryName(OwnExe);
        if (!IsHelperFolder(dir)) return;
        try
        {
            // Files a running program has open can be deleted on Unix; Windows needs the process gone first.
            if (OnUnix) { Directory.Delete(dir!, true); return; }
            Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -WindowStyle Hidden -Command \"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
                $"Remove-Item -LiteralPath '{dir!.Replace("'", "''")}' -Recurse -Force\"")
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() })?.Dispose();
        }
        catch { }
    }

    /// <summary>Removes helper folders earlier ejects left behind; one still in use stays for next time.</summary>
    public static void CleanUpOldHelpers()
    {
        var own = Path.GetDirectoryName(OwnExe);
        try
        {
            foreach (var dir in Directory.GetDirectories(Path.GetTempPath(), HelperPrefix + "*"))
                if (!string.Equals(dir.TrimEnd('\\', '/'), own, StringComparison.OrdinalIgnoreCase))
                    try { Directory.Delete(dir, true); } catch { }
        }
        catch { }
    }

    // ---- what holds the drive ----------------------------------------------

    /// <summary>
    /// The programs running from the drive or with a folder on it as their current folder (on Windows:
    /// running from it), and the folder windows open on it. With openFiles, programs with files on the
    /// drive open are listed too. Each program is listed once, with all its processes.
    /// </summary>
    public static List<DriveHolder> FindHolders(string drive, bool openFiles, int[] exclude, CancellationToken cancel)
    {
        var holders = new List<DriveHolder>();
        var skip = new HashSet<int>(exclude) { Environment.ProcessId, 0 };
        int looked = 0, unreadable = 0;

        void Add(int pid, string exe, string why)
        {
            var h = holders.FirstOrDefault(x => string.Equals(x.ExePath, exe, StringComparison.OrdinalIgnoreCase));
            if (h is null)
                holders.Add(h = new DriveHolder { Name = NameOf(exe), Detail = why, ExePath = exe, Kind = DriveHolder.Kinds.Program });
            h.ProcessIds.Add(pid);
            try { using var p = Process.GetProcessById(pid); h.Started[pid] = p.StartTime; } catch { }
            if (h.ProcessIds.Count > 1) h.Detail = h.ProcessIds.Count + " processes";
        }

        if (OnUnix)
        {
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                cancel.ThrowIfCancellationRequested();
                if (!int.TryParse(Path.GetFileName(dir), out var pid) || skip.Contains(pid)) continue;
                looked++;
                var exe = Link(dir + "/exe");
                if (exe is null) { unreadable++; continue; }
                var cwd = Link(dir + "/cwd");
                // A Mono program runs as the mono executable; the program is the .exe it was given.
                if (Path.GetFileName(exe).StartsWith("mono", StringComparison.Ordinal))
                    exe = MonoProgram(dir, cwd) ?? exe;
                var why = IsOn(exe, drive) ? "Running from the drive"
                    : cwd is not null && IsOn(cwd, drive) ? "Has a folder on the drive open"
                    : openFiles && OpenFiles(dir).Any(f => IsOn(f, drive)) ? "Has files on the drive open" : null;
                if (why is not null) Add(pid, exe, why);
            }
        }
        else
        {
            foreach (var p in Process.GetProcesses())
                using (p)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (skip.Contains(p.Id)) continue;
                    looked++;
                    string? exe;
                    try { exe = p.MainModule?.FileName; } catch { unreadable++; continue; }
                    if (exe is null) continue;
                    var why = IsOn(exe, drive) ? "Running from the drive"
                        : openFiles && Modules(p).Any(m => IsOn(m, drive)) ? "Has files on the drive open" : null;
                    if (why is not null) Add(p.Id, exe, why);
                }
        }

        var windows = FolderWindows(drive);
        foreach (var (_, folder) in windows)
            holders.Add(new DriveHolder
            {
                Name = Path.GetFileName(folder.TrimEnd('\\')) is { Length: > 0 } n ? n : folder,
                Detail = "Folder window",
                Kind = DriveHolder.Kinds.ExplorerWindow,
                FolderPath = folder
            });
        LastScanNote = $"{looked} processes looked at, {unreadable} unreadable, {windows.Count} folder windows";
        return holders;
    }

    private static string NameOf(string exe)
    {
        try
        {
            if (FileVersionInfo.GetVersionInfo(exe).FileDescription is { } d && !string.IsNullOrWhiteSpace(d)) return d.Trim();
        }
        catch { }
        return Path.GetFileNameWithoutExtension(exe);
    }

    /// <summary>Where a /proc link points, or null when it can't be read.</summary>
    private static string? Link(string path)
    {
        var buffer = new byte[4096];
        int n = Native.readlink(path, buffer, buffer.Length);
        return n > 0 ? Encoding.UTF8.GetString(buffer, 0, n) : null;
    }

    /// <summary>The program a mono process runs: its first argument that isn't an option.</summary>
    private static string? MonoProgram(string proc, string? cwd)
    {
        try
        {
            var arg = File.ReadAllText(proc + "/cmdline").Split('\0').Skip(1).FirstOrDefault(a => a.Length > 0 && a[0] != '-');
            return arg is null ? null : Path.Combine(cwd ?? "/", arg);
        }
        catch { return null; }
    }

    private static IEnumerable<string> OpenFiles(string proc)
    {
        try { return Directory.GetFileSystemEntries(proc + "/fd").Select(Link).OfType<string>().ToList(); }
        catch { return Array.Empty<string>(); }
    }

    private static IEnumerable<string> Modules(Process p)
    {
        try { return p.Modules.Cast<ProcessModule>().Select(m => m.FileName).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Whether any process of the holder still runs (the same process, not a later one given its id).</summary>
    public static bool IsRunning(DriveHolder holder) => holder.ProcessIds.Any(pid =>
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited && (!holder.Started.TryGetValue(pid, out var t) || p.StartTime == t);
        }
        catch { return false; }
    });

    /// <summary>The closable programs started from the drive itself; ones that only have files on it open are left to the person.</summary>
    public static List<DriveHolder> BulkCloseTargets(List<DriveHolder> holders, string drive) =>
        holders.Where(h => h is not null && h.CanClose && h.Kind == DriveHolder.Kinds.Program &&
            h.ExePath is not null && IsOn(h.ExePath, drive)).ToList();

    /// <summary>Ends every process of the holder at once; returns what went wrong, or null.</summary>
    public static string? ForceClose(DriveHolder holder, string drive)
    {
        string? problem = null;
        foreach (var pid in holder.ProcessIds)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                if (holder.Started.TryGetValue(pid, out var t) && p.StartTime != t) continue;  // a later process got the id
                p.Kill();
                // Mono's WaitForExit doesn't wait for a process it didn't start; /proc tells when that one is gone.
                if (!p.WaitForExit(5000) && !(OnUnix && SpinWait.SpinUntil(() => !Directory.Exists($"/proc/{pid}"), 5000))) problem = holder.Name + " is still running and using " + DriveName(drive) + ".";
            }
            catch (ArgumentException) { }  // already gone
            catch (Exception ex) { problem = ex.Message; }
        }
        return problem;
    }

    // ---- folder windows ----------------------------------------------------

    /// <summary>The shell's folder windows open on the drive, with their folders; none without the Windows shell.</summary>
    private static List<(object Window, string Folder)> FolderWindows(string drive)
    {
        var found = new List<(object, string)>();
        if (OnUnix) return found;
        try
        {
            object? Get(object o, string name, params object[] args) =>
                o.GetType().InvokeMember(name, BindingFlags.GetProperty | BindingFlags.InvokeMethod, null, o, args);
            var shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!;
            var windows = Get(shell, "Windows")!;
            for (int i = 0, n = (int)Get(windows, "Count")!; i < n; i++)
            {
                try
                {
                    var w = Get(windows, "Item", i);
                    if (w is not null && Get(w, "LocationURL") is string url && url.Length > 0 &&
                        new Uri(url) is { IsFile: true } uri && IsOn(uri.LocalPath, drive))
                        found.Add((w, uri.LocalPath));
                }
                catch { }
            }
        }
        catch { }
        return found;
    }

    /// <summary>Closes the folder windows open on the drive; returns how many.</summary>
    public static int CloseExplorerWindows(string drive)
    {
        int closed = 0;
        foreach (var (w, _) in FolderWindows(drive))
            try { w.GetType().InvokeMember("Quit", BindingFlags.InvokeMethod, null, w, null); closed++; } catch { }
        return closed;
    }

    // ---- ejecting ----------------------------------------------------------

    /// <summary>
    /// Locks the drive's volume (trying up to attempts times, half a second apart), dismounts it and
    /// has the device eject it. A lock refused means something still has the drive open.
    /// </summary>
    public static EjectResult Eject(string drive, int attempts)
    {
        const uint GenericRead = 0x80000000, GenericWrite = 0x40000000, ShareReadWrite = 3, OpenExisting = 3;
        const uint LockVolume = 0x00090018, DismountVolume = 0x00090020, MediaRemoval = 0x002D4804, EjectMedia = 0x002D4808;
        var volume = Native.CreateFileW(OnUnix ? drive : @"\\.\" + drive, GenericRead | GenericWrite, ShareReadWrite,
            IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (volume == new IntPtr(-1))
        {
            var error = Marshal.GetLastWin32Error();
            return new EjectResult(false, false, "open (error " + error + ")", "Orbit Launcher couldn't open the drive: " + new Win32Exception(error).Message);
        }
        try
        {
            bool Io(uint code, byte[]? input = null) =>
                Native.DeviceIoControl(volume, code, input, input?.Length ?? 0, IntPtr.Zero, 0, out _, IntPtr.Zero);

            int lockError = 0;
            for (int i = 0; i < Math.Max(1, attempts); i++)
            {
                if (i > 0) Thread.Sleep(500);
                if (Io(LockVolume)) { lockError = 0; break; }
                lockError = Marshal.GetLastWin32Error();
            }
            // Access denied or a sharing violation: another program has the volume open.
            if (lockError != 0)
                return new EjectResult(false, lockError is 5 or 32, "lock (error " + lockError + ")", new Win32Exception(lockError).Message);
            foreach (var (step, code, input) in new[] { ("dismount", DismountVolume, null),
                ("allow removal", MediaRemoval, new byte[1]), ("eject", EjectMedia, null) })
                if (!Io(code, input))
                {
                    var error = Marshal.GetLastWin32Error();
                    return new EjectResult(false, false, step + " (error " + error + ")", new Win32Exception(error).Message);
                }
            return new EjectResult(true, false, null, null);
        }
        finally { Native.CloseHandle(volume); }
    }
}

/*
 * Finds portable programs under a folder or a removable drive's root without running anything.
 * Find walks folders breadth first, treating a folder with a PortableApps.com appinfo.ini as one
 * program, and filters each exe first by its file name and then by its version information. Every
 * candidate goes through Add, which drops repeats using one set of normalized paths shared with
 * the already-listed ones. Names come from the preset, the exe's version information or its file
 * name. Copies found in several places are then collapsed to the newest, and the list is sorted by
 * folder and name.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace OrbitLauncher;

/// <summary>
/// One program found on the drive: where it is, what we will call it, and the folder we will show it under.
/// </summary>
internal sealed record FoundApp(string Path, string Name, string Folder);

/// <summary>
/// Goes through the drive to find portable programs to put on the Programs tab. Nothing is started,
/// nothing is changed on the drive, and people's documents and pictures are never searched.
/// </summary>
internal static class AppFinder
{
    /// <summary>How many folders below the top one we go, to find program folders that are not one folder deep.</summary>
    public const int MaxDepth = 4;

    /// <summary>The most programs one search will show, so a drive full of random executables cannot fill the list.</summary>
    private const int MaxResults = 400;

    /// <summary>The most folders one search looks into, so a very large drive cannot keep it going for long.</summary>
    private const int MaxFolders = 6000;

    /// <summary>
    /// The part of the drive to search: the whole drive when we run from one that can be ejected,
    /// otherwise the folder our data is in.
    /// </summary>
    public static string SearchRoot()
    {
        // When the drive can't be worked out or can't be ejected, the search stays inside
        // Store.BaseDir; otherwise the trailing backslash makes the result the drive's root rather
        // than a drive-relative path.
        var drive = DriveEject.DriveOf(Store.BaseDir);
        if (drive is null || !DriveEject.CanEject(drive))
            return Store.BaseDir;
        return drive + @"\";
    }

    /// <summary>
    /// True when this exe looks like an actual program, as opposed to an installer, an updater or a helper.
    /// This needs nothing but the file's name.
    /// </summary>
    public static bool LooksLikeAnApp(string exePath)
    {
        var name = Path.GetFileNameWithoutExtension(exePath);
        // Spaces are removed first, so "Update Helper.exe" is tested as "UpdateHelper" and is
        // rejected by its "helper" ending, while "setup" or "install" anywhere in the name rejects
        // it too.
        return !NotAnApp.IsMatch(name.Replace(" ", ""));
    }

    /// <summary>
    /// True when the exe describes itself as a setup or installer in its version information.
    /// </summary>
    private static bool DescribesAnInstaller(string exe)
    {
        try
        {
            // Any failure reading the version information counts as not an installer, so the exe
            // is kept.
            var info = FileVersionInfo.GetVersionInfo(exe);
            return InstallerDescription.IsMatch(info.FileDescription ?? "")
                || InstallerDescription.IsMatch(info.ProductName ?? "");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Search <paramref name="root"/> and its sub-folders, at most <see cref="MaxDepth"/> folders deep. A
    /// sub-folder that is a PortableApps.com preset is read for its real name, and where it named a main
    /// program, that one is what we list. Skips anything already on the Programs tab, and records each
    /// program's folder relative to the root.
    /// </summary>
    public static List<FoundApp> Find(string root,
        IEnumerable<string> alreadyListed,
        CancellationToken cancel = default,
        IProgress<string>? progress = null)
    {
        // Paths are compared the same way Add normalizes them, and the set also records each exe
        // found in this search, so one reached twice is added once.
        var listed = new HashSet<string>(alreadyListed.Select(Normalize), StringComparer.OrdinalIgnoreCase);
        var found = new List<FoundApp>();
        // Breadth first, so when a limit stops the search early, the folders left unvisited are
        // the deepest ones.
        var pending = new Queue<(string Dir, int Depth)>();
        pending.Enqueue((root, 0));
        var folders = 0;

        // Cancelling only ends the loop, so the programs found so far are still collapsed, sorted
        // and returned.
        while (pending.Count > 0 && found.Count < MaxResults && folders < MaxFolders && !cancel.IsCancellationRequested)
        {
            var (dir, depth) = pending.Dequeue();
            folders++;
            // The path of every 25th folder visited is reported: the 25th, the 50th and so on.
            if (folders % 25 == 0)
                progress?.Report(dir);

            // A PortableApps.com preset: that is the format itself naming the program and where it is.
            var preset = Path.Combine(dir, "App", "AppInfo", "appinfo.ini");
            // The root itself is never treated as a preset; only exes directly in the preset
            // folder are considered, and its sub-folders are not searched.
            if (depth > 0 && File.Exists(preset))
            {
                var presetName = IniValue(preset, "Details", "Name");
                var starters = Exes(dir).Where(LooksLikeAnApp).ToList();
                // The preset names the exe it starts the program with. When that is one of its exes, that is the program.
                var start = IniValue(preset, "Control", "Start");
                if (start is not null)
                {
                    // Start is compared with file names only, so a Start value with a folder in it
                    // matches nothing and all the preset's likely exes are kept.
                    var main = starters.FirstOrDefault(e => Path.GetFileName(e).Equals(start, StringComparison.OrdinalIgnoreCase));
                    if (main is not null)
                        starters = [main];
                }
                // The preset's name is used only when it leaves a single exe; otherwise each exe is named from its own file.
                foreach (var exe in starters)
                    Add(found, listed, exe, presetName == null || starters.Count > 1 ? null : presetName, root);
                // Skips queueing the preset's sub-folders, so helper exes inside its App folder
                // are never listed.
                continue;
            }

            // A folder's own exes are listed even when its sub-folders are searched as well.
            foreach (var exe in Exes(dir))
                if (LooksLikeAnApp(exe))
                    Add(found, listed, exe, null, root);

            // The root is depth 0, so a folder four levels down has its exes checked but no
            // sub-folders queued.
            if (depth < MaxDepth)
                foreach (var sub in SubFolders(dir))
                {
                    var subName = Path.GetFileName(sub);
                    // Names are skipped at any depth; a leading dot or dollar sign also skips
                    // folders such as ".vscode" or "$Extend".
                    if (SkippedFolders.Contains(subName) || subName.StartsWith('.') || subName.StartsWith('$'))
                        continue;
                    pending.Enqueue((sub, depth + 1));
                }
        }

        // Duplicates are collapsed before sorting, so the order is by the surviving copies'
        // folders and then their names, ignoring case.
        return NewestOnly(found)
            .OrderBy(f => f.Folder, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Copies of a program with the same name and the same file name are listed once: the one with the
    /// highest file version, and among equal versions the one written last.
    /// </summary>
    private static IEnumerable<FoundApp> NewestOnly(List<FoundApp> found)
        => found.GroupBy(f => (f.Name.ToLowerInvariant(), Path.GetFileName(f.Path).ToLowerInvariant()))
            .Select(g => g.Count() == 1 ? g.First()
                : g.OrderByDescending(f => FileVersionOf(f.Path)).ThenByDescending(f => DateOf(f.Path)).First());

    /// <summary>
    /// The version a copy of a program is, by what it says in its own file.
    /// </summary>
    private static Version FileVersionOf(string exe)
    {
        try
        {
            var v = FileVersionInfo.GetVersionInfo(exe);
            // A file with no version resource gives 0.0.0.0.
            return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
        }
        catch
        {
            return new Version(0, 0);
        }
    }

    /// <summary>
    /// The last time a file on the drive was written.
    /// </summary>
    private static DateTime DateOf(string exe)
    {
        try
        {
            // UTC keeps the comparison of copies unaffected by the time zone.
            return File.GetLastWriteTimeUtc(exe);
        }
        catch
        {
            // The earliest possible time makes an unreadable copy lose a tie on version.
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Adds one program, leaving out installers and things already on the list.
    /// </summary>
    private static void Add(List<FoundApp> found, HashSet<string> listed, string exe, string? name, string root)
    {
        // An exe with no name given by a preset is left out when it describes itself as an installer.
        if (name is null && DescribesAnInstaller(exe))
            return;

        // The set's Add returns false for a path already there and otherwise records it, so each
        // exe is added at most once.
        if (!listed.Add(Normalize(exe))) return;
        // GetDirectoryName gives null only for a root path, which falls back to the search root.
        var dir = Path.GetDirectoryName(exe) ?? root;
        // With root "E:\" and exe "E:\Tools\Foo\foo.exe" this gives "Tools\Foo"; an exe directly
        // in the root gives ".", stored as no folder.
        var rel = Path.GetRelativePath(root, dir);
        found.Add(new FoundApp(exe, name ?? ProgramName(exe), rel == "." ? "" : rel));
    }

    private static string Normalize(string path)
    {
        // Full path with trailing separators removed; when GetFullPath throws, the text is kept as
        // given and compared as is, ignoring case.
        try { return Path.GetFullPath(path).TrimEnd('\\', '/'); } catch { return path; }
    }

    /// <summary>
    /// The name a program calls itself by, from the exe itself. The exe's file name is only the last
    /// resort after what it says.
    /// </summary>
    private static string ProgramName(string exe)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exe);
            // The file description wins over the product name; both are trimmed.
            var named = !string.IsNullOrWhiteSpace(info.FileDescription) ? info.FileDescription.Trim()
                : !string.IsNullOrWhiteSpace(info.ProductName) ? info.ProductName.Trim() : null;
            // A name of two characters or fewer, or the generic "Application", falls through to
            // the file name, so a description of "UI" gives way to the exe's own name.
            if (named is { Length: > 2 } && !named.Equals("Application", StringComparison.OrdinalIgnoreCase))
                return named;
        }
        catch { }
        return Path.GetFileNameWithoutExtension(exe);
    }

    private static IEnumerable<string> Exes(string dir)
    {
        // Only the folder's own exes, not sub-folders'; a folder that can't be read yields none
        // and is passed over.
        try { return Directory.GetFiles(dir, "*.exe"); } catch { return []; }
    }

    private static IEnumerable<string> SubFolders(string dir)
    {
        try
        {
            // System folders and reparse points such as junctions are skipped, so a link back up
            // the tree cannot send the search round in a circle; sorting keeps the visiting order
            // the same from run to run.
            return new DirectoryInfo(dir).GetDirectories()
                .Where(d => (d.Attributes & (FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
                .Select(d => d.FullName)
                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch { return []; }
    }

    /// <summary>
    /// One value out of an ini file, by section and key, quietly. Null if the section, the key, or the whole
    /// file is not there at all, or the value is empty.
    /// </summary>
    public static string? IniValue(string file, string section, string key)
    {
        try
        {
            var inSection = false;
            // Lines are read lazily and the first matching key in a matching section wins, so
            // "Start = Foo.exe" under [Control] gives "Foo.exe" and later lines are never read.
            foreach (var raw in File.ReadLines(file))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                    inSection = line[1..^1].Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
                else if (inSection)
                {
                    // A line whose first "=" is at the start, or a line with none, is ignored; the
                    // value is everything after the first "=", so it may contain more "=" signs.
                    var eq = line.IndexOf('=');
                    if (eq > 0 && line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        var v = line[(eq + 1)..].Trim();
                        // An empty value returns null at once rather than looking for a later line
                        // with the same key.
                        return v.Length > 0 ? v : null;
                    }
                }
            }
        }
        catch { }
        // A missing or unreadable file ends here too.
        return null;
    }

    // Folders with one of these names are never searched.
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        // Windows and its folders.
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "Users",
        "$RECYCLE.BIN", "RECYCLER", "System Volume Information", "$WinREAgent", "Recovery", "PerfLogs",
        // Our own backups.
        "OrbitLauncher Backups",
        // Source and tooling folders.
        "node_modules", ".git", ".svn", "__pycache__", "PortableApps.com",
        // Machinery packaged along with the programs that use it: none of these is ever the main exe of an app.
        "CommonFiles",
        // Somewhere programs are sometimes unpacked for a moment before being put away somewhere else.
        "Temp", "tmp", "cache",
        // A person's own files.
        "Documents", "My Documents", "Downloads", "Desktop", "Pictures", "My Pictures",
        "Music", "My Music", "Videos", "My Videos",
        // Installers and backups people keep around.
        "Installers", "Setup", "Setups", "Backup", "Backups",
    };

    /// <summary>
    /// An exe that is not an app somebody would run: an uninstaller, updater, installer, helper, crash
    /// reporter, service and the like, judged by its name, or this launcher's own exe.
    /// </summary>
    private static readonly Regex NotAnApp = new(
        @"^(unins|uninst|setup|install|update|autoupdate|crashpad|crashreport|vc_?redist|vcredist|dxsetup|dotnet|repair|register|regsvr)|(uninstall|updater|update|helper|crash|reporter|service|elevat|_setup|-setup|installer|notifier|broker|daemon)$|setup|install|^orbitlauncher",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A file that describes itself as a setup or installer, whatever its name or place on the drive.
    /// </summary>
    private static readonly Regex InstallerDescription = new(
        "setup|install|self-extract|sfx", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

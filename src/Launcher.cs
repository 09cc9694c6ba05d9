/*
 * Starting things and the paths they live at. Paths are stored portable: beside the exe they are
 * kept relative to its folder, elsewhere on the launcher's drive without the drive letter, so the
 * list keeps working when the drive comes back under another letter; Resolve turns them back into
 * full paths (and expands %pdrive% and environment variables) at run time. Without drive letters
 * (Mono on Linux) the "drive" is the root of the exe's path. Also here: which PC this is, for items
 * limited to some PCs, and sorting a list by name between its separators.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace OrbitLauncher;

public static class Launcher
{
    // The error Windows gives when the user says no to the administrator prompt.
    const int Cancelled = 1223;

    static readonly Regex PDrive = new("%pdrive%", RegexOptions.IgnoreCase);
    static readonly Regex Scheme = new(@"^[a-z][a-z0-9+.-]+:", RegexOptions.IgnoreCase);
    static readonly string[] AdminKinds = [".exe", ".bat", ".cmd", ".com", ".msc", ".msi", ".lnk"];

    static bool OnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
    static StringComparison PathCase => OnWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>The root of the drive the launcher runs from: "D:\" on Windows, "/" without drive letters.</summary>
    static string DriveRoot => Path.GetPathRoot(Store.BaseDir) ?? "";

    /// <summary>"D:" for the launcher's drive; the root itself where there are no letters.</summary>
    public static string DriveLetter => DriveRoot.TrimEnd('\\', '/') is { Length: > 0 } d ? d : DriveRoot;

    // ------------------------------------------------------------------ Paths

    /// <summary>The full path for a stored one; URLs and network paths come back as they are.</summary>
    public static string Resolve(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        string p = Expand(path!.Trim());
        if (IsUrl(p) || IsNetworkPath(p)) return p;
        // "Apps\x.exe" is beside the exe; "\Apps\x.exe" is on the launcher's drive.
        if (!Path.IsPathRooted(p)) p = Path.Combine(Store.BaseDir, p);
        else if (Path.GetPathRoot(p) is "\\" or "/") p = Path.Combine(DriveRoot, p.TrimStart('\\', '/'));
        try { return Path.GetFullPath(p); }
        catch { return p; }
    }

    /// <summary>The form to store: relative to the exe's folder inside it, drive-relative elsewhere on its drive.</summary>
    public static string MakePortable(string path)
    {
        // Typed relative paths and ones with variables are already portable.
        if (path.Contains('%') || IsUrl(path) || IsNetworkPath(path) || !Path.IsPathRooted(path)) return path;
        string full = Resolve(path);
        if (full.StartsWith(Store.BaseDir, PathCase)) return full.Substring(Store.BaseDir.Length);
        // Keeps the root's own separator, so "D:\Apps\x.exe" becomes "\Apps\x.exe" (and "/a" stays "/a").
        return full.StartsWith(DriveRoot, PathCase) ? full.Substring(DriveRoot.Length - 1) : full;
    }

    static string Expand(string text) => Environment.ExpandEnvironmentVariables(PDrive.Replace(text, DriveLetter));

    /// <summary>A share (\\server\share) or, on Windows, a mapped network drive.</summary>
    public static bool IsNetworkPath(string path)
    {
        if (path.StartsWith(@"\\") || path.StartsWith("//")) return true;
        try { return OnWindows && path.Length > 2 && path[1] == ':' && new DriveInfo(path.Substring(0, 1)).DriveType == DriveType.Network; }
        catch { return false; }
    }

    /// <summary>A web address or other URL counts as there; a path must be a file or a folder.</summary>
    public static bool Exists(string path) => IsUrl(path) || File.Exists(path) || Directory.Exists(path);

    public static bool IsFolder(LaunchItem item) => Directory.Exists(Resolve(item.Path));

    /// <summary>"https://…", "mailto:…" and the like; a scheme needs two letters, so "C:\…" isn't one.</summary>
    public static bool IsUrl(string path) => Scheme.IsMatch(path);

    /// <summary>A new program item for a dropped or picked path, named after the file, folder or site.</summary>
    public static LaunchItem ItemFromPath(string path)
    {
        string p = path.Trim().Trim('"');
        string name = IsUrl(p) ? (Uri.TryCreate(p, UriKind.Absolute, out var uri) ? uri.Host : "")
            : Directory.Exists(p) ? Path.GetFileName(p.TrimEnd('\\', '/'))
            : Path.GetFileNameWithoutExtension(p);
        return new LaunchItem { Kind = ItemKind.App, Name = name.Length > 0 ? name : p, Path = MakePortable(p) };
    }

    // ------------------------------------------------------------------ Running

    /// <summary>Starts a program, file, folder or URL (a launch set starts its programs); false after an error.</summary>
    public static bool Run(LaunchItem item, bool admin, IWin32Window? owner)
    {
        if (item.IsSet)
        {
            _ = RunAllAsync(item.Children.Where(c => c.IsApp && IsForThisPc(c)).ToList(), item.DelaySeconds, item.DisplayName, owner);
            return true;
        }
        try { Start(item, admin); }
        catch (Win32Exception e) when (e.NativeErrorCode == Cancelled) { return false; }
        catch (Exception e)
        {
            ThemedDialog.Info(owner, "Couldn't start " + item.DisplayName, e.Message);
            return false;
        }
        Store.Save();
        return true;
    }

    /// <summary>Starts the items one after another, delaySeconds apart; failures are told once at the end.</summary>
    public static async Task RunAllAsync(IEnumerable<LaunchItem> items, int delaySeconds, string name, IWin32Window? owner)
    {
        var failed = new List<string>();
        bool first = true;
        foreach (var item in items)
        {
            if (!first && delaySeconds > 0) await Task.Delay(delaySeconds * 1000);
            first = false;
            try { Start(item, false); }
            catch (Win32Exception e) when (e.NativeErrorCode == Cancelled) { }
            catch (Exception e) { failed.Add(item.DisplayName + ": " + e.Message); }
        }
        Store.Save();
        if (failed.Count > 0)
            ThemedDialog.Info(owner, "Some of “" + name + "” didn't start", string.Join("\n", failed));
    }

    static void Start(LaunchItem item, bool admin)
    {
        string path = Resolve(item.Path);
        if (!Exists(path)) throw new FileNotFoundException("Not found: " + path);
        var start = !OnWindows && (IsUrl(path) || Directory.Exists(path) || Native.access(path, 1) != 0) ? Shell(path)
            : new ProcessStartInfo(path) { UseShellExecute = true, Arguments = Expand(item.Arguments ?? "") };
        // Starts in the chosen folder, or else in the program's own.
        if (!IsUrl(path))
            start.WorkingDirectory = !string.IsNullOrWhiteSpace(item.StartIn) ? Resolve(item.StartIn)
                : File.Exists(path) ? Path.GetDirectoryName(path) ?? "" : "";
        if ((admin || item.RunAsAdmin) && CanRunAsAdmin(path)) start.Verb = "runas";
        Process.Start(start)?.Dispose();
        item.RunCount++;
        item.LastRun = DateTime.Now;
    }

    /// <summary>Windows offers the administrator prompt for programs, scripts and shortcuts.</summary>
    public static bool CanRunAsAdmin(string path) =>
        OnWindows && AdminKinds.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Opens an address, folder or document with the desktop's own program; Mono's shell execute doesn't reach xdg-open.</summary>
    static ProcessStartInfo Shell(string target) => OnWindows
        ? new ProcessStartInfo(target) { UseShellExecute = true }
        : new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false };

    public static void OpenUrl(string url)
    {
        try { Process.Start(Shell(url))?.Dispose(); }
        catch (Exception e) { ThemedDialog.Info(null, "Couldn't open the link", url + "\n\n" + e.Message); }
    }

    /// <summary>Opens a folder; the default one (isDefault) is the program's own and is made when missing.</summary>
    public static void OpenFolder(string folder, IWin32Window? owner, bool isDefault)
    {
        try
        {
            if (isDefault) Directory.CreateDirectory(folder);
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Not found: " + folder);
            Process.Start(Shell(folder))?.Dispose();
        }
        catch (Exception e) { ThemedDialog.Info(owner, "Couldn't open the folder", e.Message); }
    }

    /// <summary>The item's folder, with the item selected where Explorer can do that.</summary>
    public static void OpenContainingFolder(LaunchItem item, IWin32Window? owner)
    {
        string path = Resolve(item.Path);
        if (IsUrl(path)) return;
        if (OnWindows && Exists(path))
        {
            try { Process.Start("explorer.exe", "/select,\"" + path + "\"")?.Dispose(); return; }
            catch { }
        }
        OpenFolder(Path.GetDirectoryName(path.TrimEnd('\\', '/')) ?? path, owner, false);
    }

    // ------------------------------------------------------------------ PCs

    public static string ThisPc => Environment.MachineName;

    /// <summary>The label given to a PC in the settings, or its own name.</summary>
    public static string PcName(string name) =>
        Store.Settings.Pcs?.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Label is { Length: > 0 } label
            ? label : name;

    /// <summary>With per-PC items on, an item limited to some PCs shows only on those.</summary>
    public static bool IsForThisPc(LaunchItem item) =>
        !Store.Settings.PerPcItems || item.OnlyOn is not { Count: > 0 } || item.OnlyOn.Contains(ThisPc, StringComparer.OrdinalIgnoreCase);

    /// <summary>Adds this PC to the known ones; true when that changed the settings.</summary>
    public static bool RememberThisPc()
    {
        var pcs = Store.Settings.Pcs ??= new List<KnownPc>();
        if (pcs.Any(p => p.Name.Equals(ThisPc, StringComparison.OrdinalIgnoreCase))) return false;
        pcs.Add(new KnownPc { Name = ThisPc });
        return true;
    }

    // ------------------------------------------------------------------ Sorting

    /// <summary>Sorts each run of items between separators by name; the separators keep their places.</summary>
    public static void SortSections(List<LaunchItem> list)
    {
        int start = 0;
        for (int i = 0; i <= list.Count; i++)
        {
            if (i < list.Count && !list[i].IsSeparator) continue;
            var sorted = list.GetRange(start, i - start).OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
            for (int k = 0; k < sorted.Count; k++) list[start + k] = sorted[k];
            start = i + 1;
        }
    }
}

/*
 * Resolves launch targets to shell icons and existence flags, caching both in two case-insensitive
 * dictionaries keyed by path. Get calls Exists before extracting an icon, Refresh clears existence
 * results and null icons, and Forget evicts one path from both caches.
 */
namespace OrbitLauncher;

/// <summary>Shell icons and existence checks for launch targets, cached per resolved path. URLs get no icon.
/// <see cref="Refresh" /> drops the existence results and every failed icon so they are looked up again.</summary>
internal static class IconCache
{
    private static readonly Dictionary<string, Bitmap?> Icons = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, bool> ExistsCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Absent/URL → null. Network shares get the generic icon, never a per-item share round trip.</summary>
    public static Bitmap? Get(string? resolvedPath, bool large)
    {
        if (string.IsNullOrEmpty(resolvedPath) || Launcher.IsUrl(resolvedPath)) return null;
        // Large and small icons are cached under separate keys, for example "L|C:\Tools\a.exe" and
        // "S|C:\Tools\a.exe"; Forget removes both by rebuilding these same two prefixes.
        var key = (large ? "L|" : "S|") + resolvedPath;
        if (Icons.TryGetValue(key, out var bmp)) return bmp;
        if (Launcher.IsNetworkPath(resolvedPath))
        {
            // The generic icon is cached even when it comes back null, so the share is not asked
            // again until Refresh removes that null entry.
            bmp = Native.GetFileIcon(resolvedPath, large, generic: true);
            Icons[key] = bmp;
            return bmp;
        }
        bmp = Exists(resolvedPath) ? Native.GetFileIcon(resolvedPath, large) : null;
        // A missing target is cached as null until the next Refresh; a failed extraction for a target that
        // exists is not cached, so the next call tries again.
        if (bmp is not null || !Exists(resolvedPath))
            Icons[key] = bmp;
        return bmp;
    }
    public static bool Exists(string? resolvedPath)
    {
        if (ExistsCache.TryGetValue(resolvedPath, out var exists)) return exists;
        // Network paths count as existing without being stored in ExistsCache, so every call on
        // such a path reaches this branch again.
        if (Launcher.IsNetworkPath(resolvedPath)) return true;  // don't stat the share per poll
        exists = Launcher.Exists(resolvedPath);
        ExistsCache[resolvedPath] = exists;
        return exists;
    }
    public static void Refresh()
    {
        ExistsCache.Clear();
        foreach (var key in Icons.Where(kv => kv.Value is null).Select(kv => kv.Key).ToList()) Icons.Remove(key);  // retry failures
    }
    public static void Forget(string? resolvedPath)
    {
        ExistsCache.Remove(resolvedPath);
        Icons.Remove("L|" + resolvedPath);
        Icons.Remove("S|" + resolvedPath);
    }
}

/*
 * Checks for, installs and starts new versions of the program. CheckAsync reads the manifest named
 * by the UpdateManifestUrl setting and records the check in UpdateState. InstallAsync downloads the
 * offered exe beside the running one, refuses it unless its SHA-256 matches the offer, then renames
 * the running exe to OldCopyPath (Windows allows renaming, not deleting, a running exe) and moves
 * the download into its place. StartNewVersion starts that copy with the after-update argument and
 * this process id; the new copy's WaitForOldCopy waits for this process to end, and
 * CleanUpInBackground then deletes the old copy.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace OrbitLauncher;

public static class Updater
{
    const string AfterUpdateArg = "--after-update";

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    static readonly JsonSerializerOptions ManifestJson = new() { PropertyNameCaseInsensitive = true };

    public static Version RunningVersion { get; } = typeof(Updater).Assembly.GetName().Version!;

    // The exe beside the settings; in the app Store.BaseDir is the exe's own folder.
    public static string ExePath => Path.Combine(Store.BaseDir, Path.GetFileName(typeof(Updater).Assembly.Location));
    static string OldCopyPath => ExePath + ".old";
    static string LogPath => Path.Combine(Store.BaseDir, "OrbitLauncher-updates.log");

    public static bool IsAfterUpdate(string[] args) => args.Contains(AfterUpdateArg);

    /// <summary>Waits up to 30 seconds for the copy named after the after-update argument to exit.</summary>
    public static void WaitForOldCopy(string[] args)
    {
        int i = Array.IndexOf(args, AfterUpdateArg);
        if (i + 1 >= args.Length || !int.TryParse(args[i + 1], out int pid)) return;
        try { using var old = Process.GetProcessById(pid); old.WaitForExit(30_000); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { } // already gone
    }

    /// <summary>Deletes the copy an update left behind, retrying while the old process lets go of it.</summary>
    public static void CleanUpInBackground() => Task.Run(async () =>
    {
        for (int tries = 0; tries < 5 && File.Exists(OldCopyPath); tries++)
        {
            try { File.Delete(OldCopyPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await Task.Delay(2000); }
        }
    });

    // Versions are padded to four parts, so "1.2" and "1.2.0.0" compare equal.
    static Version? Parse(string? version) =>
        Version.TryParse(version, out var v) ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)) : null;

    static bool IsNewer(UpdateOffer offer) => Parse(offer.Version) > Parse(RunningVersion.ToString());

    /// <summary>The offer found by an earlier check, while it is still newer than this copy.</summary>
    public static UpdateOffer? RememberedOffer() =>
        Store.Settings.UpdateState?.LastOffer is { } offer && IsNewer(offer) ? offer : null;

    // A required update can't be skipped.
    public static bool IsSkipped(UpdateOffer offer) =>
        Store.Settings.UpdateState?.SkippedVersion == offer.Version && !IsRequired(offer, RunningVersion);

    public static void Skip(UpdateOffer offer)
    {
        (Store.Settings.UpdateState ??= new UpdateState()).SkippedVersion = offer.Version;
        Store.Save();
    }

    /// <summary>A day after a good check, an hour after a failed one.</summary>
    public static bool IsCheckDue(UpdateState state, DateTime utcNow) =>
        state.LastCheckUtc is not { } last || utcNow - last >= (state.LastCheckSucceeded ? TimeSpan.FromDays(1) : TimeSpan.FromHours(1));

    public static bool IsRequired(UpdateOffer offer, Version running) =>
        offer.Mandatory || Parse(offer.MinimumVersion) is { } minimum && Parse(running.ToString()) < minimum;

    /// <summary>Reads the manifest and returns its offer when it is newer than this copy, else null.</summary>
    public static async Task<UpdateOffer?> CheckAsync()
    {
        var state = Store.Settings.UpdateState ??= new UpdateState();
        state.LastCheckUtc = DateTime.UtcNow;
        state.LastCheckSucceeded = false;
        try
        {
            var offer = JsonSerializer.Deserialize<UpdateOffer>(await Http.GetStringAsync(Store.Settings.UpdateManifestUrl), ManifestJson);
            if (offer is null || Parse(offer.Version) is null) throw new JsonException("The update information has no version number.");
            state.LastCheckSucceeded = true;
            return state.LastOffer = IsNewer(offer) ? offer : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or ArgumentException)
        {
            Log("Update check failed: " + ex.GetBaseException().Message);
            throw new UpdateException(ex.GetBaseException().Message);
        }
        finally { Store.Save(); }
    }

    /// <summary>Null when the exe's folder can be written, otherwise why not.</summary>
    public static string? WhyCantUpdateInPlace()
    {
        string folder = Path.GetDirectoryName(ExePath)!, probe = Path.Combine(folder, "OrbitLauncher-write-test.tmp");
        try { File.WriteAllBytes(probe, []); File.Delete(probe); return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"Orbit Launcher can't change files in its folder ({folder}): {ex.Message}";
        }
    }

    /// <summary>Downloads the offered exe with progress in percent and puts it in place of this one, keeping the old copy.</summary>
    public static async Task InstallAsync(UpdateOffer offer, IProgress<int> progress, CancellationToken cancel)
    {
        string download = ExePath + ".download";
        try
        {
            using (var response = await Http.GetAsync(offer.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? offer.SizeBytes ?? 0, done = 0;
                using var input = await response.Content.ReadAsStreamAsync();
                using var output = File.Create(download);
                using var sha = SHA256.Create();
                var buffer = new byte[81920];
                for (int read; (read = await input.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0;)
                {
                    await output.WriteAsync(buffer, 0, read, cancel);
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    if (total > 0) progress.Report((int)((done += read) * 100 / total));
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                if (!Convert.ToHexString(sha.Hash!).Equals(offer.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new UpdateException("The downloaded file doesn't match the published checksum, so it wasn't installed.");
            }
            File.Delete(OldCopyPath);
            File.Move(ExePath, OldCopyPath);
            try { File.Move(download, ExePath); }
            catch { File.Move(OldCopyPath, ExePath); throw; }
            Log($"Installed {offer.Version} over {RunningVersion.ToString(3)}.");
        }
        catch (Exception ex) when (ex is UpdateException or HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException or ArgumentException)
        {
            Log($"Installing {offer.Version} failed: {ex.GetBaseException().Message}");
            // Progress reports are posted to the caller's thread; this lets those already posted arrive before the failure does.
            await Task.Yield();
            throw ex as UpdateException ?? new UpdateException(ex.GetBaseException().Message);
        }
        finally { try { File.Delete(download); } catch { } }
    }

    /// <summary>Starts the installed copy, telling it which process to wait for; under Mono through the mono runtime.</summary>
    public static void StartNewVersion()
    {
        string args = $"{AfterUpdateArg} {Environment.ProcessId}";
        var start = Type.GetType("Mono.Runtime") is null
            ? new ProcessStartInfo(ExePath, args)
            : new ProcessStartInfo("mono", $"\"{ExePath}\" {args}");
        start.UseShellExecute = false;
        start.WorkingDirectory = Path.GetDirectoryName(ExePath);
        Process.Start(start)?.Dispose();
    }

    /// <summary>Appends a timestamped line to the update log beside the settings. Never throws.</summary>
    public static void Log(string message)
    {
        try { File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}"); }
        catch { }
    }
}

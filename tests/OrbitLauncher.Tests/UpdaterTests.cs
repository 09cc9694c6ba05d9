/*
 * Each test points Store at its own temporary folder. Where a server is needed, Serve starts
 * server.py from the repository's stubs folder under python3 and stores the URL it prints in the
 * manifest setting. Updater then checks for and installs updates against that server. IsRequired
 * and Skip are tested without any server. Dispose kills every server started and deletes the
 * folder.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace OrbitLauncher.Tests;

// Runs the stand-in update server on a free localhost port against a temporary copy of the app's folder.
[Collection("Store")]
public class UpdaterTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "orbit-upd-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly List<Process> _servers = [];

    public UpdaterTests() => Store.UseFolderForTests(_dir);

    void Serve(string exe, string version, params string[] flags)
    {
        // Port 0 lets the system choose a free port; --exe and --version set what the manifest
        // offers.
        var server = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(RepoRoot(), "stubs", "update-server", "server.py")}\" --port 0 --exe \"{exe}\" --version {version} {string.Join(" ", flags)}")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        _servers.Add(server);
        // ReadLine blocks until the server prints its first line; stripping "listening on " leaves
        // the URL. A second Serve replaces the URL, while the first server keeps running until
        // Dispose.
        Store.Settings.UpdateManifestUrl = server.StandardOutput.ReadLine()!.Replace("listening on ", "");
    }

    /// <summary>
    /// CallerFilePath gives this source file's path; two levels up from tests/OrbitLauncher.Tests
    /// is the repository root.
    /// </summary>
    static string RepoRoot([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    static UpdateOffer Offer(string version, bool mandatory = false, string? minimum = null) => new() { Version = version, Mandatory = mandatory, MinimumVersion = minimum };

    public void Dispose()
    {
        // Kill throws if the process has already exited, so that is ignored.
        foreach (var s in _servers) { try { s.Kill(); } catch { } s.Dispose(); }
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public async Task CheckOffersOnlyANewerVersion()
    {
        string exe = Path.Combine(_dir, "new.exe");
        File.WriteAllText(exe, "new build");
        Serve(exe, "9.0.0");
        Assert.Equal("9.0.0", (await Updater.CheckAsync())?.Version);
        Assert.True(Store.Settings.UpdateState!.LastCheckSucceeded);

        // Offering exactly the running version must give no offer, because it is not newer.
        Serve(exe, Updater.RunningVersion.ToString(3));
        Assert.Null(await Updater.CheckAsync());
    }

    [Fact]
    public async Task InstallRefusesAWrongHashThenReplacesTheExe()
    {
        File.WriteAllText(Updater.ExePath, "old build");
        string exe = Path.Combine(_dir, "new.exe");
        File.WriteAllText(exe, "new build");
        Serve(exe, "9.0.0");
        var offer = (await Updater.CheckAsync())!;
        string hash = offer.Sha256;

        // Same length as a hex SHA-256 but not the server's value, so the download cannot match.
        offer.Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<UpdateException>(() => Updater.InstallAsync(offer, new Progress<int>(), default));
        Assert.Equal("old build", File.ReadAllText(Updater.ExePath));

        offer.Sha256 = hash;
        await Updater.InstallAsync(offer, new Progress<int>(), default);
        Assert.Equal("new build", File.ReadAllText(Updater.ExePath));
        // The replaced exe is kept beside the new one with an .old suffix.
        Assert.Equal("old build", File.ReadAllText(Updater.ExePath + ".old"));
    }

    [Fact]
    public void RequiredWhenMandatoryOrBelowTheMinimum()
    {
        var running = new Version(1, 2, 0, 0);
        Assert.True(Updater.IsRequired(Offer("2.0.0", mandatory: true), running));
        Assert.True(Updater.IsRequired(Offer("2.0.0", minimum: "1.3"), running));
        Assert.False(Updater.IsRequired(Offer("2.0.0", minimum: "1.2.0"), running));
    }

    [Fact]
    public void ASkippedVersionIsNotOfferedAgain()
    {
        Updater.Skip(Offer("9.0.0"));
        Assert.True(Updater.IsSkipped(Offer("9.0.0")));
        Assert.False(Updater.IsSkipped(Offer("9.1.0")));
        // A skip does not hold against a mandatory offer of the same version.
        Assert.False(Updater.IsSkipped(Offer("9.0.0", mandatory: true)));
    }
}

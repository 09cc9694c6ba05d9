/*
 * Tests OneDrive sign-in, uploads and ListBackupsToOneDrive against a local Python server started
 * from the repository, with Store in a fresh temporary folder. Serve starts server.py with port 0
 * and the Cloud folder. It reads the server's first output line for the sign-in and Graph base
 * addresses and writes them into Store.Settings, which is how the code under test finds the
 * server. The server keeps uploads as plain files in Cloud, and the tests compare those with the
 * local files. Dispose kills the server and deletes the folder, Cloud included.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace OrbitLauncher.Tests;

// Signs in and sends backups through OneDrive against the stand-in sign-in and OneDrive server on a free localhost
// port; tests/run puts the stand-in browser (stubs/browser/xdg-open) first on PATH.
[Collection("Store")]
public class OneDriveTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "orbit-od-" + Guid.NewGuid().ToString("N"))).FullName;
    string Cloud => Path.Combine(_dir, "cloud");
    Process? _server;

    public OneDriveTests()
    {
        Store.UseFolderForTests(_dir);
        Serve();
    }

    void Serve()
    {
        // Calling Serve again replaces the running server, killing the old one first.
        _server?.Kill();
        // Port 0 lets the operating system pick a free port, which the server then reports.
        _server = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(RepoRoot(), "stubs", "onedrive", "server.py")}\" --port 0 --folder \"{Cloud}\"")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        // The line reads "listening on " followed by the two addresses separated by a space.
        // Removing the prefix and splitting gives the authority first and the Graph second.
        // ReadLine blocks until the server prints this line.
        var bases = _server.StandardOutput.ReadLine()!.Replace("listening on ", "").Split(' ');
        Store.Settings.OneDriveAuthority = bases[0];
        Store.Settings.OneDriveGraph = bases[1];
    }

    static string RepoRoot([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    public void Dispose()
    {
        try { _server?.Kill(); } catch { }
        _server?.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public async Task SignInIsSavedAndBackUpNowArrives()
    {
        Assert.Equal("you@localhost", await OneDrive.SignIn(default));
        // Signing in writes the PcSecrets file into the Store folder.
        Assert.True(File.Exists(Path.Combine(Store.BaseDir, PcSecrets.FileName)));
        Assert.True(OneDrive.IsSignedIn);

        Store.Save();
        string backup = Store.BackupNow(manual: true)!;
        // SendNow returns null once a backup has been sent, and a problem message otherwise.
        Assert.Null(await ListBackupsToOneDrive.SendNow(backup));
        // The backup arrives under its own file name with identical bytes.
        Assert.Equal(File.ReadAllBytes(backup), File.ReadAllBytes(Path.Combine(Cloud, Path.GetFileName(backup))));
    }

    [Fact]
    public async Task ALargeBackupGoesUpInPiecesAndArrivesWhole()
    {
        await OneDrive.SignIn(default);
        // 12 MiB plus 12345 bytes is more than one 10 MiB piece, so the upload goes in at least
        // two pieces. Seed 7 gives the same bytes on every run.
        var bytes = new byte[12 * 1024 * 1024 + 12345];
        new Random(7).NextBytes(bytes);
        string big = Path.Combine(_dir, "big.json");
        File.WriteAllBytes(big, bytes);

        var reports = new List<(long Sent, long Total)>();
        await OneDrive.Upload(big, "big.json", new Reports(reports), default);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Cloud, "big.json")));
        // A report at exactly 10485760 bytes shows the first piece finished, and the last report
        // covers the whole file.
        Assert.Contains(reports, r => r.Sent == 10 * 1024 * 1024);
        Assert.Equal((bytes.LongLength, bytes.LongLength), reports[^1]);
    }

    [Fact]
    public async Task OnlyTheKeptNumberOfAutomaticBackupsStayInOneDrive()
    {
        await OneDrive.SignIn(default);
        // Only two automatic backups are to be kept. The manual backup isn't counted against that,
        // so it stays alongside the last two of the three automatic ones.
        Store.Settings.BackupsToKeep = 2;
        Store.Save();
        string manual = Store.BackupNow(manual: true)!;
        Assert.Null(await ListBackupsToOneDrive.SendNow(manual));
        var made = new List<string>();
        for (int i = 0; i < 3; i++)
        {
            made.Add(Store.BackupNow()!);
            Assert.Null(await ListBackupsToOneDrive.SendNow(made[^1]));
        }

        string[] kept = [manual, made[1], made[2]];
        Assert.Equal(kept.Select(Path.GetFileName).OrderBy(n => n), Directory.GetFiles(Cloud).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public async Task ASignInTheServiceNoLongerKnowsShowsAsSignedOut()
    {
        await OneDrive.SignIn(default);
        Serve();   // a new service has forgotten every token, so the Graph answers 401 and the refresh is refused
        Store.Save();
        string? problem = await ListBackupsToOneDrive.SendNow(Store.BackupNow()!);
        // A refused refresh must show up as a request to sign in again and must clear the
        // signed-in state.
        Assert.Contains("sign in again", problem);
        Assert.False(OneDrive.IsSignedIn);
    }

    [Fact]
    public async Task AnAddressOffTheGraphHostIsRefused()
    {
        // Send is non-public and static, so it is reached through reflection with a method, an
        // address, no content and no cancellation.
        var send = typeof(OneDrive).GetMethod("Send", BindingFlags.NonPublic | BindingFlags.Static)!;
        var sent = (Task<HttpResponseMessage>)send.Invoke(null, [HttpMethod.Get, "http://elsewhere.invalid/v1.0/me/drive", null, CancellationToken.None])!;
        // The refusal is expected when the returned task is awaited, not from Invoke itself.
        var refused = await Assert.ThrowsAsync<OneDriveException>(() => sent);
        Assert.Contains("unexpected link", refused.Message);
    }

    [Fact]
    public void OnlyTheBrowsersAnswerWithTheRightStateEndsTheSignIn()
    {
        // ParseRedirect accepts a request line only when its query holds one code or one error and
        // a state equal to the expected one. A wrong state, no query, a repeated code, or a state
        // with neither code nor error all give null.
        Assert.Equal("c1", OneDrive.ParseRedirect("GET /?code=c1&state=s HTTP/1.1", "s")!["code"]);
        Assert.Equal("access_denied", OneDrive.ParseRedirect("GET /?error=access_denied&state=s HTTP/1.1", "s")!["error"]);
        Assert.Null(OneDrive.ParseRedirect("GET /?code=c1&state=other HTTP/1.1", "s"));
        Assert.Null(OneDrive.ParseRedirect("GET /favicon.ico HTTP/1.1", "s"));
        Assert.Null(OneDrive.ParseRedirect("GET /?code=c1&code=c2&state=s HTTP/1.1", "s"));
        Assert.Null(OneDrive.ParseRedirect("GET /?state=s HTTP/1.1", "s"));
    }

    sealed class Reports(List<(long, long)> into) : IProgress<(long, long)>
    {
        /// <summary>
        /// Report locks the list it fills, so reports arriving on different threads don't collide.
        /// </summary>
        public void Report((long, long) value) { lock (into) into.Add(value); }
    }
}

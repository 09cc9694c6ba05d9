/*
 * Startup runs in a fixed order. An eject request is handled and the process exits, and an updated
 * copy waits for the old one. A named mutex per launcher folder then lets only one copy continue,
 * while later copies signal the first to show its panel and exit. The surviving copy installs
 * error handlers, loads the settings and stops on a damaged or unreadable file, then creates the
 * show event, starts clean-up work and runs the tray.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace OrbitLauncher;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // An eject request runs the eject window instead of the launcher.
        if (EjectRequest.Parse(args) is { } eject)
        {
            if (DriveEject.IsAllowed(eject)) EjectForm.Run(eject);
            return;
        }

        // After an update, wait for the replaced copy to exit. This comes BEFORE the single-instance mutex below
        // so the new copy doesn't bounce off the old one.
        bool afterUpdate = Updater.IsAfterUpdate(args);
        if (afterUpdate) Updater.WaitForOldCopy(args);

        // The name is a SHA-256 of the lowercased base folder, cut to 16 hex characters (8 bytes),
        // so copies in the same folder share a name however the path's letters are cased.
        string id = "OrbitLauncher-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Store.BaseDir.ToLowerInvariant()))).Substring(0, 16);
        using var mutex = new Mutex(true, id, out bool first);
        if (!first)
        {
            try
            {
                // OpenExisting throws when no copy has created the event yet, for instance while
                // the first copy is still showing a settings error, so the catch makes this copy
                // simply exit.
                using var running = EventWaitHandle.OpenExisting(id + "-show");
                running.Set(); // that copy shows its panel
            }
            catch { /* nothing to show; exit */ }
            return;
        }

        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ReportError(e.Exception);
        // This covers exceptions on other threads and only logs them; it does not stop the process
        // from ending.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogError(e.ExceptionObject as Exception);

        var load = Store.Load();

        // The settings file couldn't be used: say why instead of quietly starting with an empty list.
        if (load is Store.LoadResult.Damaged or Store.LoadResult.Unreadable)
        {
            Theme.Use(Store.Settings.Theme);
            if (load == Store.LoadResult.Unreadable)
            {
                // Another program may be holding the file; it is left untouched.
                ThemedDialog.Info(null, "Can't open the settings",
                    $"Orbit Launcher couldn't open {Store.DataPath}. Another program (antivirus or a sync tool, for example) " +
                    $"may be using it, or the drive had a problem.\n\n{Store.LoadProblem}\n\n" +
                    $"Nothing was changed. Try starting Orbit Launcher again in a moment.");
                return;
            }
            string spared = Store.DamagedCopyPath is null ? "" : $"\n\nA copy of the file was kept as {Path.GetFileName(Store.DamagedCopyPath)}.";
            int choice = ThemedDialog.Ask(null, "The settings file has a mistake",
                $"{Store.DataPath} couldn't be read:\n{Store.LoadProblem}{spared}\n\n" +
                $"Start with the newest backup, or close Orbit Launcher so you can fix the file in Notepad?",
                "Use the newest backup", "Close and fix it");
            // Index 0 recovers; 1 opens the file in Notepad and exits; closing the box returns -1
            // and exits without opening anything.
            if (choice == 0) load = Store.RecoverFromBackup();
            else
            {
                if (choice == 1) { try { Process.Start("notepad.exe", "\"" + Store.DataPath + "\"")?.Dispose(); } catch { } }
                return;
            }
        }

        // A second copy signals this event to bring up this copy's panel.
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, id + "-show");

        Updater.CleanUpInBackground();
        DriveEject.CleanUpOldHelpers();

        var tray = new TrayApp(load, afterUpdate);

        // The callback runs on a thread-pool thread each time the event is set, since
        // executeOnlyOnce is false, hence the cross-thread entry point.
        ThreadPool.RegisterWaitForSingleObject(show, (_, _) => tray.ShowPanelFromOtherThread(), null, Timeout.Infinite, false);

        Application.Run(tray);
        // Keeps the mutex referenced until Run returns, so the name stays held while the tray is
        // up.
        GC.KeepAlive(mutex);
    }

    /// <summary>Writes the details somewhere a reader can find them, and returns the file's path for the dialog. Never throws: this runs while something ELSE is failing, and a second exception there would replace the one worth reading.</summary>
    static string? LogError(Exception? ex)
    {
        if (ex is null) return null;
        try
        {
            string path = Path.Combine(Store.BaseDir, "OrbitLauncher-errors.log");
            // Each entry gets a timestamp and is followed by a blank line, and the exception's
            // ToString includes its stack trace.
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}{Environment.NewLine}");
            return path;
        }
        catch { return null; }
    }

    static void ReportError(Exception ex)
    {
        string? file = LogError(ex);
        try
        {
            ThemedDialog.Info(null, "Something went wrong",
                ex.Message + (file is null ? "" : $"\n\nDetails were saved to {Path.GetFileName(file)} next to OrbitLauncher.exe."));
        }
        catch { }
    }
}

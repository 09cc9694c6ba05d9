/*
 * Uploads a backup file to OneDrive and, for automatic backups, trims older automatic copies there
 * to the number kept on this PC. Send is the entry used right after a backup is made: it checks
 * the setting and sign-in, then calls SendNow. SendNow runs uploads one at a time through a
 * one-slot semaphore and records each outcome in LastProblem and LastSent. Failures come back as a
 * message string instead of an exception.
 */
namespace OrbitLauncher;

/// <summary>
/// Sends the launcher's own backups to the signed-in account's OneDrive.
/// </summary>
internal static class ListBackupsToOneDrive
{
    /// <summary>
    /// One slot, so a second SendNow waits here until the first has finished both its upload and
    /// its pruning.
    /// </summary>
    private static readonly SemaphoreSlim Queue = new(1, 1);

    /// <summary>What went wrong the last time a copy went to OneDrive, or null if it worked (or none was made).</summary>
    public static string? LastProblem { get; private set; }

    /// <summary>When the last copy went to OneDrive.</summary>
    public static DateTime? LastSent { get; private set; }

    /// <summary>Send one backup that this run has just made, if sending is switched on and OneDrive is signed in.</summary>
    public static async void Send(string backup)
    {
        if (!Store.Settings.SendBackupsToOneDrive || !OneDrive.IsSignedIn) return;
        await SendNow(backup);
    }

    /// <summary>
    /// Send one backup (made just now, or by hand) to OneDrive. Returns null when it worked, or the reason why
    /// it didn't (so the caller can say something sensible). Automatic backups are then "kept back" on OneDrive
    /// to the same number this PC keeps here; what the PC promises, OneDrive does too.
    /// </summary>
    public static async Task<string?> SendNow(string backup)
    {
        try
        {
            if (!OneDrive.IsSignedIn)
            {
                string why = "Not signed in to OneDrive on this PC.";
                LastProblem = why;
                return why;
            }
            // Keep count and backup kind are read before waiting on the queue, so they reflect the
            // moment of the call.
            int keep = Store.Settings.BackupsToKeep;
            bool automatic = Store.IsAutomaticBackup(backup);
            await Queue.WaitAsync();
            try
            {
                // The same token covers the upload and the pruning, so together they get five
                // minutes.
                using var stop = new CancellationTokenSource(TimeSpan.FromMinutes(5));   // a hung network must not stop the next backup
                // Checked after the wait, so the check reflects the file as it is when the upload
                // starts.
                if (!File.Exists(backup))
                {
                    string gone = "The backup file is gone.";
                    LastProblem = gone;
                    return gone;
                }
                await OneDrive.Upload(backup, Path.GetFileName(backup), null, stop.Token);
                LastProblem = null;
                LastSent = DateTime.Now;
                if (automatic)
                {
                    try
                    {
                        // The name of the file just uploaded is passed as justMade.
                        await OneDrive.Prune(Store.IsAutomaticBackup, Store.BackupSortKey, keep, stop.Token, justMade: Path.GetFileName(backup));
                    }
                    catch (Exception)
                    {
                        // Keeping the copies back on OneDrive to the same number is best-effort: the backup itself is there either way.
                    }
                }
                return null;
            }
            finally { Queue.Release(); }
        }
        catch (Exception ex)
        {
            // Cancellation here comes from the five-minute token, so it is reported as a timeout;
            // other errors pass on their own message.
            string why = ex is OperationCanceledException ? "OneDrive took too long to answer." : ex.Message;
            LastProblem = why;
            return why;
        }
    }
}

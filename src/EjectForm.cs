/*
 * Runs the eject helper's window as a small state machine over Stage. Run waits for the launcher
 * to exit and shows the form. OnShown starts a quick eject, and EjectNow, FindAndEject and the
 * force-close handlers then move between stages. Each move goes through SetStage, which rebuilds
 * every control from the current fields (_holders, _problem, _openFilesChecked) in Build. While a
 * list is shown, a timer prunes programs that have exited. Static flags shared between the form
 * and Run make sure the launcher is started again at most once, and never after a successful
 * eject.
 */
using System.Diagnostics;

namespace OrbitLauncher;

/// <summary>
/// Shows what's keeping a drive busy, says whether it's ready to remove, and
/// closes the drive's programs on its button.
/// </summary>
internal sealed class EjectForm : ThemedForm
{
    /// <summary>
    /// Each value selects one screen in Build; only Found runs the watch timer, and only Ejecting
    /// refuses a user close.
    /// </summary>
    internal enum Stage { Looking, Found, Closing, Ejecting, Done, Failed }

    /// <summary>
    /// Caps both the rows drawn by AddRows and the names listed in the force-close confirmation;
    /// anything past it is summarised as "and N more".
    /// </summary>
    private const int MaxRows = 8;
    private const int ButtonGap = 8;
    /// <summary>
    /// One clock for the whole process, so every timing line is measured from the same start.
    /// </summary>
    private static readonly Stopwatch s_clock = Stopwatch.StartNew();
    private static readonly List<string> s_timing = new();

    private readonly EjectRequest _request;
    private readonly string _driveName;
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Polls every 1.5 s while the Found screen is up, so programs the user closes by hand drop off
    /// the list without a button press.
    /// </summary>
    private readonly System.Windows.Forms.Timer _watch = new() { Interval = 1500 };
    private List<DriveHolder> _holders = new();
    private Stage _stage;
    private string? _problem;
    /// <summary>
    /// Set once a scan that asked about open files has run; later rescans keep asking, and EjectNow
    /// stops escalating after it.
    /// </summary>
    private bool _openFilesChecked;
    /// <summary>
    /// True while a confirmation dialog or a single force close is in progress; it stops the watch
    /// timer and repeat clicks from acting on a list that is about to change.
    /// </summary>
    private bool _busy;
    private bool _closedExplorer; // shell windows are only offered to close once
    /// <summary>
    /// Cleared only by a successful eject or a preview; OnFormClosed reads it.
    /// </summary>
    private bool _restartOrbit = true;
    private ThemedLabel _status = null!;

    private bool _preview;
    /// <summary>
    /// Raised by Build when the buttons don't fit, and never lowered, so later screens keep the
    /// wider size.
    /// </summary>
    private int _minWidth;

    /// <summary>
    /// Static so Run's finally block, which runs after the form is disposed, can still tell that
    /// the drive was ejected.
    /// </summary>
    private static bool s_ejected;
    /// <summary>
    /// Both OnFormClosed and Run's finally may call StartOrbitAgain; this flag lets only the first
    /// one start it.
    /// </summary>
    private static bool s_orbitStarted;

    private EjectForm(EjectRequest request)
    {
        _request = request;
        _driveName = DriveEject.DriveName(request.Drive);
        // Ticks only fire while the Found stage has the timer enabled.
        _watch.Tick += (_, __) => WatchList();

        Text = "Eject " + _driveName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        // Builds the initial Looking screen, because _stage starts at its default value.
        Build();
    }

    /// <summary>
    /// Shows the window until it's closed. A failure is logged, and Orbit Launcher is
    /// started again unless the drive was ejected.
    /// </summary>
    public static void Run(EjectRequest request)
    {
        // Routes UI-thread exceptions to ThreadException instead of the default error dialog; the
        // handler logs the exception and ends the message loop, so the finally block below still
        // runs.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            LogError(e.Exception);
            Application.ExitThread();
        };
        try
        {
            Theme.Use(request.Theme);
            // Waits for the launcher process first, so it has exited before the eject starts.
            WaitForOrbitToClose(request.ParentId);
            using var form = new EjectForm(request);
            Application.Run(form);
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
        finally
        {
            // Runs whether the form closed normally, failed or threw, so the launcher returns
            // unless the drive really ejected.
            if (!s_ejected) StartOrbitAgain(request.OrbitExe);
            DriveEject.DeleteHelperAfterExit();
        }
    }

    private static void LogError(Exception ex)
    {
        try
        {
            // Appends rather than overwrites, so errors from earlier runs stay in the temp log;
            // any failure to write is ignored so logging can't raise a second error.
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "OrbitLauncher-eject-errors.log"),
                "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + ex + "\r\n\r\n");
        }
        catch { }
    }

    private static void WaitForOrbitToClose(int pid)
    {
        // A non-positive id means there is no parent process to wait for.
        if (pid <= 0) return;
        try
        {
            // GetProcessById throws if the process has already exited; the empty catch treats that
            // the same as a finished wait.
            using var p = Process.GetProcessById(pid);
            // The wait is capped at 15 seconds; after that the helper goes on even if the launcher
            // is still running.
            p.WaitForExit(15000);
        }
        catch { }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Timing("window shown, " +
            (int)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds +
            " ms after the helper started");
        // Preview forms only show a stage and never touch the drive.
        if (_preview) return;
        // Fire-and-forget: FirstTry catches its own exceptions, so nothing is left unobserved.
        _ = FirstTry();
    }

    private async Task FirstTry(Task? step = null)
    {
        try
        {
            // The quick first attempt ejects straight away when nothing holds the drive, and only
            // falls back to scanning for holders when the drive is reported in use. A later scan
            // or eject that nothing awaits is handed in as step, so its failure lands here too.
            await (step ?? EjectNow(quick: true));
        }
        catch (Exception ex)
        {
            LogError(ex);
            _problem = "Orbit Launcher couldn't finish the eject: " + ex.Message;
            // The form may have been closed while the eject was awaited; SetStage on a disposed
            // form would rebuild controls that no longer exist.
            if (!IsDisposed) SetStage(Stage.Failed);
        }
    }

    private static void Timing(string what)
    {
        // The list is only read as a snapshot under the same lock in SaveTiming.
        lock (s_timing)
            s_timing.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] +" +
                s_clock.ElapsedMilliseconds + " ms  " + what);
    }

    private static void SaveTiming()
    {
        try
        {
            string[] lines;
            lock (s_timing) lines = s_timing.ToArray();
            // Overwrites the timing log each time; it is written only when a stage reaches Failed.
            File.WriteAllLines(Path.Combine(Path.GetTempPath(), "OrbitLauncher-eject-timing.log"), lines);
        }
        catch { }
    }

    // ---- finding and ejecting ----------------------------------------------

    private async Task FindAndEject(bool openFiles)
    {
        SetStage(Stage.Looking);
        var lookStart = s_clock.ElapsedMilliseconds;
        try
        {
            // Scans on a dedicated STA thread through Sta; the parent id is passed in the
            // exclusion array. Any exception, including cancellation, leaves an empty list.
            _holders = await Sta(() => DriveEject.FindHolders(_request.Drive, openFiles,
                new[] { _request.ParentId }, _cancel.Token));
        }
        catch { _holders = new List<DriveHolder>(); }
        Timing($"looked for holders (open files: {openFiles}): {_holders.Count} found, " +
            $"took {s_clock.ElapsedMilliseconds - lookStart} ms" +
            (openFiles ? " [" + DriveEject.LastScanNote + "]" : ""));
        if (openFiles) _openFilesChecked = true;
        // Checked after the await, because the user may have closed or cancelled the window during
        // the scan.
        if (IsDisposed || _cancel.IsCancellationRequested) return;

        if (_holders.Any(h => h.Kind == DriveHolder.Kinds.ExplorerWindow))
        {
            // The _closedExplorer guard keeps the recursive call below from closing windows again
            // and looping, because it is already true on the second pass.
            if (!_holders.Any(h => h?.CanClose == true && h.Kind == DriveHolder.Kinds.Program) &&
                !_closedExplorer)
            {
                // Only folder windows are in the way, so they are closed without asking.
                _closedExplorer = true;
                await Sta(() => DriveEject.CloseExplorerWindows(_request.Drive));
                // The short pause gives the closed windows time to go away before the drive is
                // scanned again.
                await Task.Delay(250);
                await FindAndEject(openFiles);
                return;
            }
        }

        // An empty list goes straight to a full eject; any holder, even one that can't be closed,
        // shows the Found screen.
        if (_holders.Count > 0) SetStage(Stage.Found);
        else await EjectNow();
    }

    /// <summary>
    /// Outcome routing: quick and in use goes to a plain scan; ejected goes to Done; in use before
    /// open files were checked goes to a scan that checks them; anything else goes to Failed with a
    /// message.
    /// </summary>
    private async Task EjectNow(bool quick = false)
    {
        SetStage(Stage.Ejecting);
        var ejectStart = s_clock.ElapsedMilliseconds;
        // Runs on a pool thread so the UI keeps painting; the second argument is 1 on the first
        // try and 3 otherwise.
        var r = await Task.Run(() => DriveEject.Eject(_request.Drive, quick ? 1 : 3));
        Timing($"eject {(quick ? "(first try)" : "")}: ejected={r.Ejected}, in use={r.InUse}, " +
            $"why={r.Veto}, took {s_clock.ElapsedMilliseconds - ejectStart} ms");
        // The await may outlive the form, and nothing after this line may touch a disposed window.
        if (IsDisposed) return;
        if (quick && !r.Ejected && r.InUse)
        {
            // Something's using the drive; show the list instead.
            await FindAndEject(false);
            return;
        }
        if (r.Ejected)
        {
            _restartOrbit = false;
            s_ejected = true;
            SetStage(Stage.Done);
            return;
        }
        // Escalates only once; after a scan with open files, an in-use result counts as a failure
        // instead of scanning again.
        if (r.InUse && !_openFilesChecked)
        {
            await FindAndEject(true);
            return;
        }
        _problem = r.InUse
            ? "Something Orbit Launcher can't see is still using the drive. Close any files " +
              "you opened from it, and any Command Prompt or PowerShell window that is open " +
              "in a folder on it, then try again."
            : r.Problem;
        SetStage(Stage.Failed);
    }

    /// <summary>
    /// async void because it is a click handler; all awaited work stays inside it. With no
    /// force-close targets the dialog and the loop are skipped, and FindAndEject (with
    /// _closedExplorer reset) closes the folder windows if they are the only holders.
    /// </summary>
    private async void ForceCloseAllAndEject()
    {
        if (_busy) return;
        // Which holders count as targets is decided by DriveEject, and the Found screen labels its
        // button from the same call.
        var programs = DriveEject.BulkCloseTargets(_holders, _request.Drive);
        if (programs.Count > 0)
        {
            var names = string.Join("\n",
                programs.Take(MaxRows).Select(h => "• " + h.Name));
            if (programs.Count > MaxRows) names += $"\n• and {programs.Count - MaxRows} more";
            // Holding _busy and stopping the timer while the modal dialog is open keeps WatchList
            // from rebuilding the form underneath it.
            _busy = true;
            _watch.Stop();
            var ok = ThemedDialog.ConfirmRisky(this,
                "Force close and eject",
                "End these without letting them save?\n\n" + names +
                "\n\nAnything not saved in them is lost.",
                "Force close all");
            _busy = false;
            // Re-checks the stage after the dialog, since the form may have been closed or moved
            // on meanwhile; the timer restarts only if the list is still showing.
            if (!ok || IsDisposed || _stage != Stage.Found)
            {
                if (!IsDisposed && _stage == Stage.Found) _watch.Start();
                return;
            }
        }

        // Remember which programs were confirmed, so the ones a round reveals
        // afterwards are closed too instead of being asked about again.
        var confirmed = new HashSet<string>(
            programs.Select(h => h.ExePath).OfType<string>(), StringComparer.OrdinalIgnoreCase);

        SetStage(Stage.Closing);
        var problems = new Dictionary<string, string>();
        // At most three rounds. Each round closes the confirmed programs still found, rescans, and
        // narrows the targets to holders whose path was confirmed, so a program that respawns
        // can't keep the loop running.
        for (var round = 0; round < 3 && programs.Count > 0; round++)
        {
            if (_holders.Any(h => h.Kind == DriveHolder.Kinds.ExplorerWindow))
                await Sta(() => DriveEject.CloseExplorerWindows(_request.Drive));
            // _status is null on screens that have no status line; Build sets it again for
            // Closing.
            if (_status is not null)
                _status.Text = programs.Count == 1 ? "Closing " + programs[0].Name + "…"
                                                   : $"Closing {programs.Count} programs…";

            // Ended together. One running out its save timeout doesn't hold the rest up.
            foreach (var (name, problem) in await Task.WhenAll(programs.Select(h =>
                Task.Run(() => (h.Name, Problem: DriveEject.ForceClose(h, _request.Drive))))))
            {
                // Only the last outcome per name is kept: a program that fails in one round but
                // closes in a later one drops off the report.
                if (problem is not null) problems[name] = problem;
                else problems.Remove(name);
            }
            if (IsDisposed || _cancel.IsCancellationRequested) return;
            // Gives ended processes a moment to release their handles before the rescan.
            await Task.Delay(250);

            try
            {
                _holders = await Sta(() => DriveEject.FindHolders(_request.Drive,
                    _openFilesChecked, new[] { _request.ParentId }, _cancel.Token));
            }
            catch { _holders = new List<DriveHolder>(); }
            if (IsDisposed || _cancel.IsCancellationRequested) return;
            // Holders without an executable path can't be in the confirmed set (nulls were
            // filtered out of it), so they never enter a later round.
            programs = _holders.Where(h => h is not null && h.CanClose &&
                h.Kind == DriveHolder.Kinds.Program && confirmed.Contains(h.ExePath!)).ToList();
        }

        if (problems.Count > 0)
        {
            ThemedDialog.Info(this, "Some couldn't be closed",
                string.Join("\n\n", problems.Select(kv => kv.Key + ": " + kv.Value)));
        }

        // Reset so that folder windows left after the force close can be closed automatically on
        // the next scan.
        _closedExplorer = false;
        // An empty list after the rounds ejects at once; otherwise the remaining holders are shown
        // again.
        if (_holders.Count == 0) await EjectNow();
        else await FindAndEject(_openFilesChecked);
    }

    private async void ForceClose(DriveHolder holder)
    {
        if (_busy) return;
        _busy = true;
        _watch.Stop();
        string? fail;
        try
        {
            var what = holder.Name;
            var ok = ThemedDialog.ConfirmRisky(this, "Force close " + what,
                "End " + what + " without letting it save? Anything not saved in it is lost.",
                "Force close");
            if (!ok)
            {
                if (!IsDisposed && _stage == Stage.Found) _watch.Start();
                return;
            }
            UseWaitCursor = true;
            // Every button except Cancel is disabled, so the user can still back out while the
            // close runs; the SetStage calls below rebuild the buttons enabled.
            foreach (var b in Controls.OfType<ThemedButton>())
                if (b.Text != "Cancel") b.Enabled = false;
            fail = await Task.Run(() => DriveEject.ForceClose(holder, _request.Drive));
        }
        finally
        {
            _busy = false;
            if (!IsDisposed) UseWaitCursor = false;
        }
        // Comes after the finally block, so _busy is already cleared even when the form went away
        // during the close.
        if (IsDisposed || _cancel.IsCancellationRequested || _stage != Stage.Found) return;

        if (fail is not null)
        {
            ThemedDialog.Info(this, "Couldn't close " + holder.Name, fail);
            // Rebuilding re-enables the buttons that were disabled above and restarts the watch
            // timer.
            if (!IsDisposed && _stage == Stage.Found) SetStage(Stage.Found);
            return;
        }
        _holders.Remove(holder);
        // While any closable holder is left the list is only redrawn; once none are left a fresh
        // scan decides whether to eject.
        if (_holders.Any(h => h.CanClose)) SetStage(Stage.Found);
        else _ = FirstTry(FindAndEject(_openFilesChecked));
    }

    private void CancelAndRestart()
    {
        // Cancelling first stops any scan still running before the window closes and OnFormClosed
        // starts the launcher.
        _cancel.Cancel();
        Close();
    }

    private static void StartOrbitAgain(string exe)
    {
        // Does nothing when no launcher path was given or the file is gone.
        if (s_orbitStarted || string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
        s_orbitStarted = true;
        // The returned Process object is disposed at once; the helper doesn't track the new
        // launcher.
        try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" })?.Dispose(); }
        catch { }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The user can't close the window while the drive is being ejected.
        if (_stage == Stage.Ejecting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
        // Cancels every pending scan and close when the window goes, so their continuations return
        // early.
        _cancel.Cancel();
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Starts the launcher as soon as the window closes, before Run's finally block;
        // s_orbitStarted stops the second call there.
        if (_restartOrbit) StartOrbitAgain(_request.OrbitExe);
        base.OnFormClosed(e);
    }

    // ---- layout ------------------------------------------------------------

    private void SetStage(Stage stage)
    {
        if (IsDisposed) return;
        _stage = stage;
        // The timing log is written only on failure.
        if (stage == Stage.Failed) SaveTiming();
        // The timer runs only on the Found screen; every other stage turns it off.
        _watch.Enabled = stage == Stage.Found;
        Build();
    }

    private void WatchList()
    {
        // Skips while a dialog or close is in progress, so the list isn't rebuilt underneath it.
        if (_stage != Stage.Found || IsDisposed || _busy) return;
        var closed = _holders.Where(h => h is not null && h.Kind == DriveHolder.Kinds.Program && h.CanClose &&
            !DriveEject.IsRunning(h)).ToList();
        // Nothing changed, so the form is left as it is and isn't rebuilt every tick.
        if (closed.Count == 0) return;
        foreach (var h in closed) _holders.Remove(h);
        if (_holders.Any(h => h is not null && h.CanClose && h.Kind == DriveHolder.Kinds.Program))
        {
            SetStage(Stage.Found);
        }
        else
        {
            // The timer is stopped before the async scan, so it can't start a second scan while
            // the first is running.
            _watch.Enabled = false;
            _closedExplorer = false;
            _ = FirstTry(FindAndEject(_openFilesChecked));
        }
    }

    private void Build()
    {
        SuspendLayout();
        // Old controls are copied out before Clear, then disposed with their icons, because every
        // rebuild creates new ones.
        var oldControls = Controls.Cast<Control>().ToList();
        Controls.Clear();
        foreach (var ch in oldControls)
        {
            if (ch is PictureBox pb) pb.Image?.Dispose();
            ch.Dispose();
        }
        _status = null!;

        // Takes the larger of S(480) and any width an earlier pass found the buttons need.
        var width = Math.Max(S(480), _minWidth);
        var pad = S(22);
        var inner = width - pad * 2;
        var y = S(18);

        // Places a word-wrapped label at the current y, sizes it to the text's measured height at
        // the inner width, and moves y below it plus the gap.
        ThemedLabel Line(string text, LabelKind kind, int gap = 8)
        {
            var l = new ThemedLabel(text, kind) { AutoSize = false, Location = new Point(pad, y) };
            var req = TextRenderer.MeasureText(text, l.Font, new Size(inner, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            l.Size = new Size(inner, req.Height + S(2));
            Controls.Add(l);
            y = l.Bottom + S(gap);
            return l;
        }

        var buttons = new List<(string Text, ButtonKind Kind, Action Click)>();
        switch (_stage)
        {
            case Stage.Looking:
                Line("Getting " + _driveName + " ready to remove", LabelKind.Title, 10);
                _status = Line(_openFilesChecked
                    ? "Asking Windows which programs have files on the drive open…"
                    : "Looking for programs that are using it…", LabelKind.Muted, 8);
                buttons.Add(("Cancel", ButtonKind.Secondary, CancelAndRestart));
                break;
            case Stage.Found:
                var programs = _holders.Count(h => h is not null && h.CanClose && h.Kind == DriveHolder.Kinds.Program);
                // True when any closable program or folder window is listed, and false when only
                // holders that can't be closed remain.
                var anyClosable = programs > 0 || _holders.Any(h => h.Kind == DriveHolder.Kinds.ExplorerWindow);
                Line(anyClosable ? "These are using " + _driveName : "Windows is using " + _driveName,
                     LabelKind.Title, 10);
                if (programs > 0)
                {
                    Line("Close them yourself, so they can save your work (programs in the tray " +
                        "close from their tray icon). The drive ejects as soon as they're closed.", LabelKind.Normal, 8);
                    Line("Force closing ends a program right away. Anything not saved in it is lost.",
                        LabelKind.Warning, 12);
                }
                else
                {
                    Line(anyClosable
                        ? "Close these windows, or let Orbit Launcher close them."
                        : "Orbit Launcher can't close these. Wait a moment and try again.", LabelKind.Normal, 12);
                }
                y = AddRows(y, pad, inner);
                var bulkTargets = DriveEject.BulkCloseTargets(_holders, _request.Drive).Count;
                if (anyClosable)
                {
                    // Example: with three closable programs, two bulk targets give "Force close
                    // drive programs and eject" and three give "Force close all and eject". With
                    // only folder windows, zero targets give "Close them and eject". With programs
                    // but no targets, no primary button appears.
                    if (bulkTargets > 0 || programs == 0)
                        buttons.Add((bulkTargets == 0 ? "Close them and eject"
                            : bulkTargets == programs ? "Force close all and eject"
                            : "Force close drive programs and eject", ButtonKind.Primary,
                            ForceCloseAllAndEject));
                    if (programs > 0)
                        buttons.Add(("Check again", ButtonKind.Secondary,
                            () => { _closedExplorer = false; _ = FirstTry(FindAndEject(_openFilesChecked)); }));
                }
                else buttons.Add(("Try again", ButtonKind.Primary,
                    () => { _ = FirstTry(FindAndEject(_openFilesChecked)); }));
                buttons.Add(("Cancel", ButtonKind.Secondary, CancelAndRestart));
                break;
            case Stage.Closing:
                Line("Closing programs", LabelKind.Title, 10);
                _status = Line("Closing them and getting the drive ready…", LabelKind.Muted, 8);
                buttons.Add(("Cancel", ButtonKind.Secondary, CancelAndRestart));
                break;
            case Stage.Ejecting:
                Line("Ejecting " + _driveName, LabelKind.Title, 10);
                _status = Line("This takes a few seconds.", LabelKind.Muted, 8);
                break;
            case Stage.Done:
                Line("Safe to remove " + _driveName, LabelKind.Title, 10);
                Line("You can unplug it now. Orbit Launcher will be there the next time you plug it in.",
                     LabelKind.Normal, 8);
                buttons.Add(("OK", ButtonKind.Primary, () => Close()));
                break;
            case Stage.Failed:
                Line("Couldn't eject " + _driveName, LabelKind.Title, 10);
                Line(_problem ?? "Windows didn't say why.", LabelKind.Normal, 8);
                Line("Don't unplug it yet. Orbit Launcher starts again when you close this window.",
                     LabelKind.Muted, 8);
                buttons.Add(("Try again", ButtonKind.Primary,
                    () => { _ = FirstTry(FindAndEject(true)); }));
                buttons.Add(("Cancel", ButtonKind.Secondary, CancelAndRestart));
                break;
        }

        // Measures with the same font the buttons will use, so the width check agrees with what is
        // drawn below.
        var needed = WidthForButtons(buttons.Select(b => ButtonWidth(b.Text, ButtonFont())), pad);
        if (needed > width)
        {
            _minWidth = needed;
            ResumeLayout();
            // The second pass can't recurse again: its width starts at _minWidth, which equals
            // needed, so the needed > width test fails.
            Build();              // one measured pass at the real minimum width
            return;
        }
        y += S(12);
        var right = width - pad;
        var buttonHeight = S(32);
        ThemedButton? first = null, cancel = null, check = null;
        // Buttons are laid out right to left, so the first one added sits at the right edge and
        // Cancel, added last, sits furthest left.
        foreach (var (buttonText, buttonKind, click) in buttons)
        {
            var b = new ThemedButton(buttonText, buttonKind);
            b.Width = ButtonWidth(buttonText, b.Font);
            right -= b.Width;
            b.Location = new Point(right, y);
            right -= S(ButtonGap);
            b.Click += (_, __) => click();
            Controls.Add(b);
            first ??= b;
            if (buttonText == "Cancel") cancel = b;
            if (buttonText == "Check again") check = b;
            buttonHeight = b.Height;
        }
        // Enter triggers "Check again" when it is shown, and otherwise the primary (first) button.
        AcceptButton = check ?? first;
        CancelButton = cancel;
        ClientSize = new Size(width, y + (buttons.Count > 0 ? buttonHeight : 0) + S(20));
        ApplyTheme();
        ResumeLayout();
        // Before the handle exists the bounds aren't final yet, so they are fitted only on later
        // rebuilds.
        if (IsHandleCreated) Bounds = WindowFit.Fit(Bounds);
        (check ?? first)?.Focus();
    }

    // ---- drawing -----------------------------------------------------------

    private int AddRows(int y, int pad, int inner)
    {
        // Each row is S(44) high: an icon, a name line, a detail line, and a Force close button
        // for programs that can be closed.
        var rowHeight = S(44);
        foreach (var h in _holders.Take(MaxRows))
        {
            var pb = new PictureBox
            {
                Location = new Point(pad, y + S(6)),
                Size = new Size(S(20), S(20)),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Image = IconFor(h)
            };
            Controls.Add(pb);

            var canForce = h is not null && h.CanClose && h.Kind == DriveHolder.Kinds.Program;
            // The text is narrowed by S(110) when a Force close button takes the right end of the
            // row.
            var textW = inner - S(30) - (canForce ? S(110) : 0);
            var name = new ThemedLabel(h!.Name, LabelKind.Normal)
            {
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(pad + S(30), y + S(2)),
                Size = new Size(textW, S(20))
            };
            // The detail turns into a warning when the holder can't be closed.
            var detail = new ThemedLabel(h.Detail, h.CanClose ? LabelKind.Muted : LabelKind.Warning)
            {
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(pad + S(30), y + S(21)),
                Size = new Size(textW, S(18))
            };
            Controls.Add(name);
            Controls.Add(detail);

            if (canForce)
            {
                var force = new ThemedButton("Force close", ButtonKind.Ghost)
                {
                    Size = new Size(S(102), S(30)),
                    Location = new Point(pad + inner - S(102), y + S(5))
                };
                // ForceClose receives the row's own holder, which it removes from _holders when
                // the close succeeds.
                force.Click += (_, __) => ForceClose(h);
                Controls.Add(force);
            }

            y += rowHeight;
        }
        // Holders past MaxRows are counted but get no row and no button of their own.
        if (_holders.Count > MaxRows)
        {
            var more = new ThemedLabel($"and {_holders.Count - MaxRows} more", LabelKind.Muted)
            {
                Location = new Point(pad + S(30), y)
            };
            Controls.Add(more);
            y += S(24);
        }
        return y + S(4);
    }

    private static Image? IconFor(DriveHolder h)
    {
        // Folder windows take their folder's icon and programs their executable's; when neither
        // path is known, or loading fails, the row has no icon.
        try
        {
            if (h.Kind == DriveHolder.Kinds.ExplorerWindow && h.FolderPath is not null)
                return Native.GetFileIcon(h.FolderPath, large: false, selected: false);
            if (h.ExePath is not null)
                return Native.GetFileIcon(h.ExePath, large: false, selected: false);
        }
        catch { }
        return null;
    }

    private static Task<T> Sta<T>(Func<T> work)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the worker
        // thread once the result is set.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Each call gets a new background thread set to STA, so work that needs a single-threaded
        // apartment can run off the UI thread, and the thread can't keep the process alive.
        var t = new Thread(() =>
        {
            // Exceptions reach the awaiting caller through the task rather than being lost on the
            // worker thread.
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        })
        { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return done.Task;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer and token source belong to this form alone and are released with it.
            _watch.Dispose();
            _cancel.Dispose();
        }
        base.Dispose(disposing);
    }

    // A button is as wide as its text plus padding, but never narrower than the minimum.
    internal static int ButtonWidth(string text, Font font) =>
        Math.Max(S(96), TextRenderer.MeasureText(text, font).Width + S(32));

    private static Font ButtonFont() => Theme.UiSemibold(9.4f);

    // Make sure the minimum window width can host a row.
    internal static int WidthForButtons(IEnumerable<int> buttonWidths, int pad)
    {
        var list = buttonWidths.ToList();
        // Sums the button widths plus one S(ButtonGap) between each pair, then adds padding on
        // both sides. Example: widths 150 and 100 give 150 + 100 + one gap + 2 × pad, and the
        // result is raised to S(480) if smaller.
        var n = list.Sum() + Math.Max(0, list.Count - 1) * S(ButtonGap);
        return Math.Max(S(480), n + pad * 2);
    }

    internal static EjectForm CreatePreview(EjectRequest request, Stage stage, List<DriveHolder> holders)
    {
        // The initializer runs after the constructor's Build, so Build is called again with the
        // given stage and holders; _preview keeps OnShown from ejecting, and _restartOrbit false
        // keeps closing from starting the launcher.
        var form = new EjectForm(request) { _holders = holders, _preview = true, _restartOrbit = false, _stage = stage };
        form.Build();
        return form;
    }
}

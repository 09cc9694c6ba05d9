/*
 * Backs up entries from the root of the drive the program runs from into a single archive. The
 * archive can be kept in a folder on this PC, uploaded to OneDrive, or both. The constructor
 * builds the layout and restores saved choices, then FillList lists the root and MeasureSizes
 * counts each entry in the background, while UpdateTicked and UpdateControls keep the labels and
 * buttons in step. Start checks the password, the folder and the free space, saves the choices,
 * packs on a worker thread, prunes old copies, uploads, and finally deletes any temp copy.
 * _running is non-null only while a run is in progress: every close path cancels it instead of
 * closing, and _closeWhenStopped lets Start's finally block close the window afterwards.
 */
using System.ComponentModel;
using System.Linq;

namespace OrbitLauncher;

/// <summary>
/// The window that backs up the drive Orbit Launcher is sitting on: the files in its root,
/// optionally locked with a password, saved somewhere on this PC and/or sent to the same
/// place in OneDrive.
/// </summary>
internal sealed class DriveBackupForm : ThemedForm {
    // The name the remembered password is kept under on this PC.
    private const string PasswordSecret = "drive-backup-password";
    // Choices for keeping older backups; the last stands for keeping them all.
    private static readonly string[] KeepChoices = new[] { "1", "2", "3", "5", "10", "All" };

    /// <summary>
    /// The drive root is the base for every entry path, and it is what ChooseFolder and Start
    /// compare against to keep backups off the drive itself.
    /// </summary>
    private readonly string _root;
    private readonly string _label;
    private string? _folder; // a folder the user chose, or null for the Documents default
    /// <summary>
    /// When this is null the password rows are never built, and the archive extension becomes zip
    /// instead of 7z.
    /// </summary>
    private readonly string? _sevenZip;
    /// <summary>
    /// This settings object is edited in place by SaveChoices and written back to Store. A fresh
    /// one is used when nothing was saved before.
    /// </summary>
    private readonly DriveBackupSettings _s;
    private readonly CheckList _list = new();
    private readonly ThemedLabel _ticked = new("", LabelKind.Muted);
    private readonly ThemedToggle _onPc = new();
    private readonly ThemedLabel _folderHint;
    private readonly ThemedToggle _toOneDrive = new();
    private readonly ThemedLabel _oneDriveHint;
    private readonly ThemedChoice _keep = new();
    private readonly ThemedToggle _usePassword = new();
    private readonly ThemedTextBox _password = new();
    private readonly ThemedTextBox _again = new();
    private readonly ThemedTextBox _hint = new();
    private readonly ThemedToggle _remember = new();
    private readonly ThemedLabel _status = new("", LabelKind.Muted) { AutoSize = false, AutoEllipsis = true };
    private readonly ProgressStrip _progress = new();
    private readonly ThemedButton _start = new("Back up", ButtonKind.Primary);
    private readonly ThemedButton _close = new("Close", ButtonKind.Secondary);
    private readonly ThemedButton _all = new("Select all", ButtonKind.Ghost);
    private readonly ThemedButton _none = new("Select none", ButtonKind.Ghost);
    private readonly ThemedButton _changeFolder = new("Change…", ButtonKind.Secondary);
    /// <summary>
    /// This cancels only the background size counting, and only when the window really closes. It
    /// is separate from _running, which cancels a backup.
    /// </summary>
    private readonly CancellationTokenSource _sizing = new();
    /// <summary>
    /// Keyed by entry name, ignoring case. A missing key means the entry is still being counted or
    /// couldn't be read, so its size is unknown rather than zero.
    /// </summary>
    private readonly Dictionary<string, long> _sizes = new(StringComparer.OrdinalIgnoreCase);

    private CancellationTokenSource? _running;
    /// <summary>
    /// Set when a close is asked for during a run. Start's finally block reads it and closes the
    /// window once the run has ended.
    /// </summary>
    private bool _closeWhenStopped;
    // True while EnoughRoom waits for OneDrive; UpdateControls keeps Back up off until it ends.
    private bool _checkingRoom;

    public DriveBackupForm() {
        _root = DriveBackup.Root();
        _label = DriveBackup.Label(_root);
        _sevenZip = DriveBackup.Find7Zip(_root);
        _s = Store.Settings.DriveBackup ?? new DriveBackupSettings();
        _folder = _s.Folder;

        Text = "Back up drive";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        int margin = S(24);
        int listW = S(330);
        int gap = S(28);
        int optionsW = S(430);
        int width = margin + listW + gap + optionsW + margin;
        int optionsX = margin + listW + gap; // where the options column starts

        Controls.Add(new ThemedLabel("Back up this drive", LabelKind.Title) { Location = new Point(margin, S(18)) });
        Controls.Add(new ThemedLabel(_root.TrimEnd('\\') + "  ·  " + _label, LabelKind.Muted) { Location = new Point(margin, S(48)) });

        int listTop = S(84);
        Controls.Add(new ThemedLabel("What to back up", LabelKind.Eyebrow) { Location = new Point(margin + S(2), listTop) });
        _list.Location = new Point(margin, listTop + S(22));
        _list.CheckedChanged += (_, _) => UpdateTicked();
        Controls.Add(_list);

        var card = new CardLayout(this, optionsX, listTop, optionsW);

        card.Card("Where to save it");
        _changeFolder.Width = S(92);
        _onPc.Checked = _s.SaveOnPc;
        _folderHint = card.Row("A folder on this PC", "", _changeFolder, _onPc);
        _changeFolder.Click += (_, _) => ChooseFolder();

        // The toggle starts on only if it was saved on and the account is still signed in.
        _toOneDrive.Checked = _s.SendToOneDrive && OneDrive.IsSignedIn;
        _oneDriveHint = card.Row("OneDrive", "", _toOneDrive);
        _keep.Width = S(90);
        // A saved Keep of 0 or less is shown as "All", and SaveChoices turns "All" back into 0.
        _keep.SetItems(KeepChoices, _s.Keep > 0 ? _s.Keep.ToString() : "All");
        card.Row("Drive backups to keep", _keep);

        card.Card("Password");
        if (_sevenZip != null) {
            // The password toggle and the Remember toggle both start on only when a password was
            // remembered before.
            string? saved = PcSecrets.Get(PasswordSecret);
            _usePassword.Checked = saved != null;
            // Row returns the description label, which is shown in warning style here.
            card.Row("Lock it with a password", "Without it nobody can open the backup, not even you", _usePassword)!.Kind = LabelKind.Warning;
            foreach (ThemedTextBox t in new[] { _password, _again }) {
                t.Width = S(138);
                t.Box.UseSystemPasswordChar = true;
                // Both boxes are filled with the remembered password so that the match check in
                // Start passes without retyping it.
                t.Text = saved ?? "";
            }
            _password.PlaceholderText = "Password";
            _again.PlaceholderText = "Type it again";
            card.Row("Password", _password, _again);
            _hint.Width = _password.Width * 2 + S(8);
            _hint.PlaceholderText = "A reminder, never the password itself";
            _hint.Box.MaxLength = 200;
            _hint.Text = _s.PasswordHint ?? "";
            card.Row("Hint", _hint);
            _remember.Checked = saved != null;
            card.Row("Remember it on this PC", _remember);
            // This handler is only attached when 7-Zip was found. UpdateControls still sets
            // Enabled on these boxes even when they were never added to the window.
            _usePassword.CheckedChanged += (_, _) => UpdateControls();
        } else {
            card.Note("7-Zip isn't on this drive or this PC, so the backup is a .zip, which can't have a password. " +
                "Put 7-Zip Portable on the drive (or install 7-Zip) for smaller backups that can be locked with a password.", LabelKind.Muted);
        }
        card.End();
        // The list reaches down as far as the options beside it, but is never shorter than a set height.
        int listBottom = Math.Max(card.Y - S(20), listTop + S(22) + S(300));
        // Subtracting S(40) leaves room for the Select all / Select none row, which sits just
        // below the list and above listBottom.
        _list.Size = new Size(listW, listBottom - _list.Top - S(40));

        int footer = listBottom + S(16);
        foreach (ThemedButton b in new[] { _all, _none }) {
            b.Width = TextRenderer.MeasureText(b.Text, b.Font).Width + S(28);
        }
        _all.Location = new Point(margin - S(8), _list.Bottom + S(6));
        _none.Location = new Point(_all.Right + S(4), _list.Bottom + S(6));
        _all.Click += (_, _) => _list.CheckAll(true);
        _none.Click += (_, _) => _list.CheckAll(false);
        // This centres the count label vertically against the height of the buttons next to it.
        _ticked.Location = new Point(_none.Right + S(8), _list.Bottom + S(6) + (_all.Height - _ticked.PreferredHeight) / 2);
        Controls.Add(_all);
        Controls.Add(_none);
        Controls.Add(_ticked);

        _status.Location = new Point(margin, footer);
        _status.Size = new Size(width - margin * 2, S(20));
        Controls.Add(_status);
        _progress.Location = new Point(margin, footer + S(26));
        _progress.Width = width - margin * 2;
        Controls.Add(_progress);

        footer += S(48);
        _close.Location = new Point(width - margin - _close.Width, footer);
        _start.Width = Math.Max(S(110), TextRenderer.MeasureText(_start.Text, _start.Font).Width + S(32));
        _start.Location = new Point(_close.Left - S(8) - _start.Width, footer);
        _start.Click += async (_, _) => await Start();
        _close.Click += (_, _) => {
            // While a backup runs the button stops it instead of closing.
            if (_running != null) _running.Cancel();
            else Close();
        };
        Controls.Add(_start);
        Controls.Add(_close);
        // Pressing Enter starts the backup, provided Start is enabled.
        AcceptButton = _start;
        ClientSize = new Size(width, footer + _start.Height + S(20));

        _onPc.CheckedChanged += (_, _) => UpdateControls();
        _toOneDrive.CheckedChanged += (_, _) => UpdateControls();
        // FillList runs before UpdateControls so that the Back up button can see the ticked
        // entries. The null check in UpdateControls covers the one call made before _oneDriveHint
        // exists.
        ShowFolder();
        FillList();
        UpdateControls();
    }

    // The folder the user chose, or Orbit Launcher's folder in Documents by default.
    private string FolderPath => string.IsNullOrWhiteSpace(_folder) ? DriveBackup.DefaultFolder : _folder;

    private void ShowFolder() {
        _folderHint.Text = FolderPath;
    }

    // Pick another folder on this PC for the backups, not on the drive being backed up.
    private void ChooseFolder() {
        using var dialog = new FolderBrowserDialog {
            Description = "Choose where drive backups go on this PC",
            UseDescriptionForTitle = true,
            InitialDirectory = Directory.Exists(FolderPath) ? FolderPath
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The path is normalised so that it compares reliably with the drive root and the default
        // folder.
        string chosen = Path.GetFullPath(dialog.SelectedPath);
        if (DriveBackup.IsOnTheDrive(chosen, _root)) {
            ThemedDialog.Info(this, "Choose a folder on the PC",
                "That folder is on the drive you're backing up. Choose one on this PC instead, so the backup is safe if the drive is lost.");
            return;
        }
        // The default folder itself means "use the default", so it's never written down.
        _folder = string.Equals(chosen.TrimEnd('\\'), DriveBackup.DefaultFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ? null : chosen;
        // Picking a folder implies saving on the PC. Ticking this raises CheckedChanged, which
        // calls UpdateControls.
        _onPc.Checked = true;
        ShowFolder();
    }

    // What's in the root of the drive, with the last backup ticked.
    private void FillList() {
        List<RootEntry> entries;
        // If listing fails, the list stays empty, so Ticked is empty and Back up stays disabled.
        try { entries = DriveBackup.ListRoot(_root); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            _status.Kind = LabelKind.Warning;
            _status.Text = "Couldn't look at the drive: " + ex.Message;
            return;
        }
        // A null Include means nothing has been saved yet, so every entry is ticked. Otherwise
        // only names ticked last time are ticked, and entries added to the drive since then start
        // unticked.
        var chosen = _s.Include == null ? null : new HashSet<string>(_s.Include, StringComparer.OrdinalIgnoreCase);
        _list.SetEntries(entries.Select(e => new CheckList.Entry {
            Text = e.Name,
            Detail = e.IsFolder ? "Folder" : "File",
            Icon = Native.GetFileIcon(Path.Combine(_root, e.Name), false, false),
            Checked = chosen == null || chosen.Contains(e.Name),
            Tag = e
        }));
        // The task is discarded on purpose. MeasureSizes handles its own cancellation and IO
        // errors.
        _ = MeasureSizes(entries);
    }

    // How big each thing is, filled in as it's counted, off the UI thread.
    private async Task MeasureSizes(List<RootEntry> entries) {
        var stop = _sizing.Token;
        foreach (RootEntry e in entries) {
            long bytes;
            try {
                // Entries are measured one at a time on the thread pool. Each await resumes on the
                // UI thread, so _sizes and the list are only touched there.
                bytes = await Task.Run(() => DriveBackup.SizeOf(Path.Combine(_root, e.Name), stop), stop);
            } catch (OperationCanceledException) { return; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            // The window may have closed while the entry was being counted.
            if (IsDisposed) return;
            _sizes[e.Name] = bytes;
            // The row is found by the RootEntry object it was given as its Tag, not by its name.
            CheckList.Entry? row = _list.Entries.FirstOrDefault(x => x.Tag == e);
            // An entry that counted 0 bytes reads, for example, "Folder  ·  empty".
            if (row != null) row.Detail = (e.IsFolder ? "Folder" : "File") + "  ·  " + (bytes == 0 ? "empty" : DriveBackup.Size(bytes));
            _list.Invalidate();
            UpdateTicked();
        }
    }

    /// <summary>
    /// Lists the names of ticked rows that carry a RootEntry. The order is the list's order, and it
    /// is also what gets saved as Include.
    /// </summary>
    private List<string> Ticked => _list.Entries.Where(e => e.Checked && e.Tag is RootEntry).Select(e => ((RootEntry)e.Tag!).Name).ToList();

    private void UpdateTicked() {
        List<string> ticked = Ticked;
        // Unknown sizes count as 0. For example, if two entries are ticked and only one has been
        // counted, the label shows "2 ticked" and the size of that one entry alone.
        long size = ticked.Sum(n => _sizes.GetValueOrDefault(n));
        _ticked.Text = ticked.Count == 0 ? "Nothing ticked"
            : $"{ticked.Count} ticked" + (size > 0 ? ", " + DriveBackup.Size(size) : "");
        UpdateControls();
    }

    /// <summary>
    /// This is the single place that decides what is enabled. It runs after every toggle or tick
    /// change, and at the start and end of a run.
    /// </summary>
    private void UpdateControls() {
        bool idle = _running == null;
        bool signedIn = OneDrive.IsSignedIn;
        // Watched again in case OneDrive signed out while this window was open.
        if (_oneDriveHint != null) _oneDriveHint.Text = signedIn ? "To Apps › Orbit Launcher in your OneDrive" : "Sign in first, in Settings > OneDrive";
        _toOneDrive.Enabled = idle && signedIn;
        // Turning the toggle off when signed out stops Start from trying to upload.
        if (!signedIn) _toOneDrive.Checked = false;
        _onPc.Enabled = _changeFolder.Enabled = idle;
        _list.Enabled = _all.Enabled = _none.Enabled = _keep.Enabled = idle;
        bool pass = _sevenZip != null && _usePassword.Checked;
        _usePassword.Enabled = idle;
        _password.Enabled = _again.Enabled = _hint.Enabled = _remember.Enabled = idle && pass;
        // Back up needs no run in progress, at least one ticked entry, and at least one place to
        // save to.
        _start.Enabled = idle && !_checkingRoom && Ticked.Count > 0 && (_onPc.Checked || _toOneDrive.Checked);
        _close.Text = idle ? "Close" : "Stop";
        _start.Invalidate();
        _close.Invalidate();
    }

    // Warns before making a backup that won't fit where it's going.
    private async Task<bool> EnoughRoom() {
        var ticked = Ticked;
        // If any ticked entry is still uncounted, no check is done at all, rather than comparing
        // against a partial total.
        if (ticked.Any(n => !_sizes.ContainsKey(n))) return true; // still counting, nothing to go on yet
        // The total is the plain sum of the counted sizes, before compression, so it is an upper
        // guess.
        long need = ticked.Sum(n => Math.Max(0, _sizes[n]));
        var problems = new List<string>();

        try {
            // The temp folder is what's used when keeping a copy on this PC is ticked off.
            string? pcDrive = Path.GetPathRoot(Path.GetFullPath(_onPc.Checked ? FolderPath : Path.GetTempPath()));
            // A free space value that can't be read is ignored, so that drive adds no warning.
            if (!string.IsNullOrEmpty(pcDrive)) {
                long free = new DriveInfo(pcDrive).AvailableFreeSpace;
                if (free < need) problems.Add($"This PC's drive {pcDrive.TrimEnd('\\')} has {DriveBackup.Size(free)} free"
                    + (_onPc.Checked ? "." : " (the file is made there first, then sent and deleted)."));
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }

        if (_toOneDrive.Checked) {
            _status.Kind = LabelKind.Muted;
            _status.Text = "Checking the room in OneDrive…";
            // Back up stays disabled while waiting for OneDrive. The finally block clears the
            // status and restores the buttons with UpdateControls.
            _checkingRoom = true;
            _start.Enabled = false;
            long? free;
            // A null result means the free space is unknown, and no OneDrive warning is added.
            try { free = await OneDrive.FreeSpace(CancellationToken.None); }
            finally {
                _checkingRoom = false;
                if (!IsDisposed) {
                    _status.Text = "";
                    UpdateControls();
                }
            }
            // If the window closed during the wait, false is returned so that Start stops there.
            if (IsDisposed) return false;
            if (free is { } f && f < need) problems.Add($"Your OneDrive has {DriveBackup.Size(f)} free.");
        }

        if (problems.Count == 0) return true;
        return ThemedDialog.ConfirmRisky(this, "It may not fit",
            "What you ticked is " + DriveBackup.Size(need) + ". 7-Zip will make it smaller, but maybe not enough:\n\n"
            + string.Join("\n", problems) + "\n\nBack up anyway?", "Back up anyway");
    }

    /// <summary>
    /// Start calls this once all checks pass and before packing, so the choices are kept even if
    /// the backup then fails.
    /// </summary>
    private void SaveChoices() {
        _s.Include = Ticked;
        _s.Folder = _folder; // null puts it back into Documents
        _s.SaveOnPc = _onPc.Checked;
        _s.SendToOneDrive = _toOneDrive.Checked;
        // For example, "All" is saved as 0 and "5" as 5. Anything that doesn't parse falls back to
        // 3.
        _s.Keep = _keep.SelectedItem == "All" ? 0 : int.TryParse(_keep.SelectedItem, out int n) ? n : 3;
        // The hint is kept with the rest of the settings, not next to the password: it's only a reminder.
        if (_sevenZip != null && _usePassword.Checked)
            _s.PasswordHint = string.IsNullOrWhiteSpace(_hint.Text) ? null : _hint.Text.Trim();
        Store.Settings.DriveBackup = _s;
        Store.Save();
    }

    private async Task Start() {
        string? password = null;
        if (_sevenZip != null && _usePassword.Checked) {
            password = _password.Text;
            // The checks run in order: length, then match, then the hint. The first one to fail
            // shows a message and nothing is started.
            if (password.Length < 8) {
                ThemedDialog.Info(this, "Password too short", "Use at least 8 characters. A longer password, like a few words together, is safer.");
                return;
            }
            if (password != _again.Text) {
                ThemedDialog.Info(this, "Passwords don't match", "The two passwords are different. Type the same password in both boxes.");
                return;
            }
            if (DriveBackup.HintGivesAway(_hint.Text, password)) {
                ThemedDialog.Info(this, "Change the hint", "The hint has the password in it. Anyone can read the hint, so write something that only reminds you of it.");
                return;
            }
        }
        // The folder can come from saved settings rather than from ChooseFolder, so it is checked
        // against the drive again here.
        if (_onPc.Checked && DriveBackup.IsOnTheDrive(FolderPath, _root)) {
            ThemedDialog.Info(this, "Choose a folder on the PC", "The backups folder is on the drive you're backing up. Choose one on this PC instead.");
            return;
        }
        // EnoughRoom may ask the user to confirm, and returning false here means they declined or
        // the window closed.
        if (!await EnoughRoom()) return;
        SaveChoices();
        // Null is passed when there is no password or Remember is off. Failures while storing the
        // password don't stop the backup.
        try { PcSecrets.Set(PasswordSecret, password != null && _remember.Checked ? password : null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { }

        // From here on UpdateControls treats the form as busy: the inputs are disabled and Close
        // reads "Stop".
        _running = new CancellationTokenSource();
        var stop = _running.Token;
        UpdateControls();
        _status.Kind = LabelKind.Muted;
        _progress.Value = 0;

        string? temp = null; // the archive made in the temp folder when it's only sent to OneDrive and not kept on this PC
        var notes = new List<string>();
        bool savedOnPc = false, sent = false;
        // This is captured once and used by the progress callbacks and by the messages in the
        // catch blocks.
        bool sendToOneDrive = _toOneDrive.Checked;
        try {
            DateTime when = DateTime.Now;
            string ext = _sevenZip != null ? "7z" : "zip";
            string dir;
            if (_onPc.Checked) {
                dir = FolderPath;
                Directory.CreateDirectory(dir);
            } else {
                dir = Path.GetTempPath();
            }
            // If the name numbered 1 exists, 2, 3 and so on are tried until one is free. For
            // example, with 1 and 2 taken, the archive gets number 3.
            string dest = Path.Combine(dir, DriveBackup.ArchiveName(_label, when, ext, 1));
            for (int n = 2; File.Exists(dest); n++) dest = Path.Combine(dir, DriveBackup.ArchiveName(_label, when, ext, n));
            // Only a temp copy is remembered for deletion. A copy in the PC folder is meant to
            // stay.
            if (!_onPc.Checked) temp = dest;
            // What's being made while this runs is recognised when shutting down, so it can be cleaned up.
            _partFile = dest + ".part";
            _tempFile = temp;

            _status.Text = _sevenZip != null ? "Packing with 7-Zip…" : "Packing…";
            var include = Ticked;
            // Progress posts each report back to the UI thread. When an upload follows, packing
            // fills only the first half of the bar, so 80% packed shows as 40.
            var packing = new Progress<(int Percent, string What)>(p => {
                if (IsDisposed) return;
                _progress.Value = sendToOneDrive ? p.Percent / 2 : p.Percent;
                _status.Text = $"Packing… {p.Percent}%" + (p.What.Length > 0 ? "  ·  " + p.What : "");
            });
            // The token is passed both to Task.Run and to Make, so the run can be cancelled before
            // Make starts or while it is working.
            DriveBackupResult made = await Task.Run(
                () => DriveBackup.Make(_root, include, dest, _sevenZip, password, packing, stop), stop);

            if (_onPc.Checked) {
                notes.Add("Saved on this PC: " + made.ArchivePath);
                savedOnPc = true;
                // Pruning keeps _s.Keep backups and is given the new archive's path. A pruning
                // error doesn't turn a finished backup into a failure.
                try { DriveBackup.Prune(dir, _label, _s.Keep, made.ArchivePath); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            if (sendToOneDrive) {
                _status.Text = "Sending to OneDrive…";
                var sending = new Progress<(long Sent, long Total)>(p => {
                    if (IsDisposed) return;
                    // Math.Max avoids dividing by zero when the total is 0. For example, 300 of
                    // 1200 bytes sent gives 25%, and the bar shows 50 + 12 = 62.
                    int pct = (int)(p.Sent * 100 / Math.Max(1, p.Total));
                    _progress.Value = 50 + pct / 2;
                    _status.Text = $"Sending to OneDrive… {pct}%  ·  {DriveBackup.Size(p.Sent)} of {DriveBackup.Size(p.Total)}";
                });
                string onDrive = Path.GetFileName(made.ArchivePath);
                // Room is checked again against the real archive size, which can differ from the
                // estimate made before packing. The IOException thrown here lands in the general
                // catch, and its message is shown.
                long? free = await OneDrive.FreeSpace(stop);
                if (free is { } f && f < made.Bytes)
                    throw new IOException($"There isn't enough room in your OneDrive: the backup is {DriveBackup.Size(made.Bytes)} "
                        + $"and OneDrive has {DriveBackup.Size(f)} free.");
                await OneDrive.Upload(made.ArchivePath, onDrive, sending, stop);
                notes.Add("Sent to Apps › Orbit Launcher in your OneDrive");
                sent = true;
                // Any pruning error other than cancellation is ignored. A cancellation still
                // reaches the stop handler below.
                try { await OneDrive.Prune(name => DriveBackup.IsBackupOf(name, _label), DriveBackup.SortKey, _s.Keep, stop, onDrive); }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
            }

            _progress.Value = 100;
            _status.Text = "Done. The backup is " + DriveBackup.Size(made.Bytes) + ".";
            string text = string.Join("\n", notes);
            if (password != null) text += "\n\nIt's locked with your password. Open it with 7-Zip."
                + (_s.PasswordHint is { } h ? "\nYour hint: " + h : "");
            // At most five of the skipped file names are listed.
            if (made.Skipped.Count > 0) text += $"\n\n{made.Skipped.Count} file(s) couldn't be read and were left out, for example:\n"
                + string.Join("\n", made.Skipped.Take(5));
            ThemedDialog.Info(this, "Drive backed up", text);
        } catch (OperationCanceledException) when (stop.IsCancellationRequested) {
            _progress.Value = 0;
            _status.Text = sent ? "Stopped, after it was sent to OneDrive."
                : savedOnPc ? (sendToOneDrive ? "Stopped. It's saved on this PC, but wasn't sent to OneDrive." : "Stopped, after it was saved.")
                : "Stopped. Nothing was saved.";
        } catch (Exception ex) {
            _progress.Value = 0;
            _status.Kind = LabelKind.Warning;
            // If the copy on the PC succeeded but the upload failed, the message says so rather
            // than reporting the whole backup as failed.
            _status.Text = savedOnPc && sendToOneDrive && !sent ? "Saved on this PC, but not sent to OneDrive." : "The backup didn't finish.";
            string why = ex switch {
                OperationCanceledException => "OneDrive took too long to answer. Try again later.",
                Win32Exception => "7-Zip couldn't be started (" + _sevenZip + "): " + ex.Message,
                _ => ex.Message
            };
            ThemedDialog.Info(this, "Couldn't finish the backup", (notes.Count > 0 ? string.Join("\n", notes) + "\n\n" : "") + why);
        } finally {
            // The copy saved in the folder on this PC survives: it's what gets kept.
            if (temp != null) {
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // Clearing _running lets UpdateControls re-enable the inputs. BeginInvoke queues the
            // close to run after this method returns, when OnFormClosing will find nothing
            // running.
            _running.Dispose();
            _running = null;
            _partFile = _tempFile = null;
            if (!IsDisposed) {
                UpdateControls();
                if (_closeWhenStopped) BeginInvoke(new Action(Close));
            }
        }
    }

    // The file being made and the copy in the temp folder, so they can be removed when Windows shuts down.
    private string? _partFile, _tempFile;

    /// <summary>
    /// True from the moment a run's token source is created until Start's finally block clears it.
    /// </summary>
    public bool IsRunning => _running != null;

    // Stops the backup and closes the window once it has stopped.
    public void StopThenClose() {
        // With nothing running the window closes at once. Otherwise the close is deferred to the
        // end of the run.
        if (_running == null) { Close(); return; }
        _closeWhenStopped = true;
        _running.Cancel();
    }

    // Removes what's being made or sent, before Windows takes the process down: the Close button puts this
    // right too, but only once the stop is noticed, which is no use while Windows is closing the program.
    public void StopForExit() {
        // A file can still be held open while the work winds down, so each one is retried up to 20
        // times, 100 ms apart, which is about two seconds per file.
        if (_running == null) return;
        _running.Cancel();
        foreach (string file in new[] { _partFile, _tempFile })
            if (file != null) {
                for (int i = 0; i < 20 && File.Exists(file); i++)
                    try { File.Delete(file); } catch (IOException) { Thread.Sleep(100); } catch (UnauthorizedAccessException) { Thread.Sleep(100); }
            }
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // A running backup is stopped first; the window closes once it has.
        if (_running != null) {
            // The close is cancelled here. Start's finally block closes the window again after the
            // run ends.
            e.Cancel = true;
            _closeWhenStopped = true;
            _running.Cancel();
            return;
        }
        // Size counting stops only when the window is really closing, not when a close was only
        // deferred.
        _sizing.Cancel();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing) {
        // The size token source is disposed only here, after OnFormClosing has already cancelled
        // it.
        if (disposing) _sizing.Dispose();
        base.Dispose(disposing);
    }
}

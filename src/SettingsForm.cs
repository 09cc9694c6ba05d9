/*
 * Lays out the settings window in one pass. Small local helpers share a current page, a current
 * card and two downward cursors: py runs down the page and cy runs down the card. Each control
 * starts from Store.Settings, and a snapshot string of all editable values is taken at the end so
 * HasUnsavedChanges can compare against it. Save writes the controls back to Store.Settings,
 * persists them, retakes the snapshot and asks the tray app to apply them. OnFormClosing offers to
 * save unless the close is forced. OnFormClosed cancels pending OneDrive calls and puts back the
 * saved theme if another one was being previewed.
 */
namespace OrbitLauncher;

/// <summary>
/// All of Orbit Launcher's settings, split into pages picked from a list down the left.
/// Leaving with changes that aren't saved asks first.
/// </summary>
internal sealed class SettingsForm : ThemedForm
{
    /// <summary>
    /// The tray app that carries out backup, restore, import, update checks and live apply; this
    /// form only gathers choices and hands them over.
    /// </summary>
    private readonly TrayApp _app;

    /// <summary>
    /// Every control in this block is read by Snapshot and written back in Save, so a new setting
    /// needs adding to both, or it won't count as a change or won't be stored.
    /// </summary>
    private readonly ThemedChoice _theme = new();
    private readonly ThemedChoice _iconSize = new();
    private readonly ThemedChoice _trayClick = new();
    private readonly ThemedChoice _trayDoubleClick = new();
    private readonly ThemedChoice _backups = new();
    private readonly ThemedChoice _schedule = new();
    private readonly ThemedToggle _showOnStartup = new();
    private readonly ThemedToggle _stayOnTop = new();
    private readonly ThemedToggle _singleClick = new();
    private readonly ThemedChoice _afterRun = new();
    private readonly ThemedChoice _closeButton = new();
    private readonly ThemedChoice _hotkey = new();
    private readonly ThemedToggle _checkUpdates = new();
    private readonly ThemedToggle _launchSets = new();
    private readonly ThemedToggle _perPc = new();
    private readonly ThemedTextBox _pcLabel = new();
    private readonly ThemedToggle _sendList = new();
    /// <summary>
    /// Cancelled in OnFormClosed. Each OneDrive call started here passes its token, so an answer
    /// that comes after the window is gone ends in OperationCanceledException instead of touching
    /// disposed controls.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    // The folder string is in the JSON and sits behind the Browse button.
    private string _backupFolder = Store.Settings.BackupFolder;

    /// <summary>
    /// Set near the end of the constructor and null! until then; ShowSaved relabels it.
    /// </summary>
    private ThemedButton _save = null!;
    /// <summary>
    /// The single pending timer that turns "Saved ✓" back into "Save"; ShowSaved replaces it and
    /// OnFormClosed disposes it.
    /// </summary>
    private System.Windows.Forms.Timer? _savedTimer;
    /// <summary>
    /// The Snapshot string as of the last load or save; it stays empty until the constructor's
    /// final line sets it.
    /// </summary>
    private string _savedSnapshot = "";

    /// <summary>
    /// The order matches TrayAction: the stored value picks an item by index, and Save casts
    /// SelectedIndex back, so reordering this array changes what saved values mean.
    /// </summary>
    private static readonly string[] TrayChoices = ["Show menu", "Show panel", "Do nothing"];
    /// <summary>
    /// Save parses these with int.TryParse, with "All" standing for 0; on load, a stored count of 0
    /// or less selects "All".
    /// </summary>
    private static readonly string[] BackupChoices = ["5", "10", "20", "30", "50", "100", "All"];
    /// <summary>
    /// Indexes line up with BackupSchedule values, both when loading (clamped into range) and when
    /// saving (cast back).
    /// </summary>
    private static readonly string[] ScheduleChoices = ["Only when I ask", "When things change", "Every hour", "Once a day", "Once a week"];

    /// <summary>
    /// Page fills _nav and _pages together, so nav entry i always belongs to _pages[i].
    /// </summary>
    private readonly SectionNav _nav = new();
    private readonly List<System.Windows.Forms.Panel> _pages = [];

    // The one that's open stays open the next time you come in, the way Windows's
    // Settings remembers where you were instead of starting you back at the top.
    private static int _lastSection;

    /// <summary>
    /// The calls below run in screen order: each Page call closes the previous page, each Card call
    /// closes the previous card, and Row, Note and Buttons stack downward by advancing cy.
    /// </summary>
    public SettingsForm(TrayApp app)
    {
        _app = app;
        Text = "Orbit Launcher settings";
        // A fixed-size dialog with no minimise, maximise or taskbar button, since ClientSize is
        // worked out from the content further down.
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        var s = Store.Settings;

        // The page sits over to the right of the list, the way Windows's Settings app
        // does it, instead of running the whole thing down the middle with a ton of
        // empty space at either side.
        var navW = S(200);
        // The page starts after the nav plus one inset, and the form adds the page and the same
        // inset again, giving equal margins. For raw values 200, 500 and 32: pageLeft = 232 and
        // formW = 232 + 500 + 32 = 764.
        var pageW = S(500);
        var inset = S(32);
        var top = S(22);
        var cardPad = S(16);
        var pageLeft = navW + inset;
        var formW = pageLeft + pageW + inset;

        // The page you're building and the card you're building on.
        System.Windows.Forms.Panel? page = null;
        SettingsCard? card = null;
        // py is the next free y on the current page and cy the next free y inside the current
        // card; the local functions capture both, and Page and Card reset them.
        int py = 0, cy = 0;

        // The last card is finished off and the page gets the height of what's on it.
        void FinishPage()
        {
            // FinishCard moves py below the card, so the page height set next includes the last
            // card and its bottom gap.
            FinishCard(ref card, ref cy, ref py, ref page);
            // page is still null before the first Page call, and then there is nothing to size.
            if (page is not null) page.Height = py;
        }

        // A heading and what the page is for, up at the top of it.
        void Page(string glyph, string name, string blurb)
        {
            // Closing the previous page first fixes its height before the new page becomes
            // current.
            FinishPage();

            // Pages start hidden; ShowSection later makes exactly one visible.
            page = new System.Windows.Forms.Panel
            {
                Location = new System.Drawing.Point(pageLeft, top),
                Width = pageW,
                Visible = false,
            };
            // Adding to _pages and _nav together keeps their indexes aligned for ShowSection and
            // the Ctrl+Tab stepping.
            _pages.Add(page);
            _nav.Add(glyph, name);
            Controls.Add(page);

            page.Controls.Add(new ThemedLabel(name, LabelKind.Title) { Location = new System.Drawing.Point(0, 0) });
            var intro = HintLabel(blurb, pageW, LabelKind.Muted);
            intro.Location = new System.Drawing.Point(0, S(30));
            page.Controls.Add(intro);

            // The first card starts 18 below the intro, and the intro's height follows its wrapped
            // text through HintLabel.
            py = intro.Bottom + S(18);
        }

        // Assigned from the Backups folder row's hint label; StampBackupFolder rewrites it and
        // needs it set before its first call.
        ThemedLabel? folderLabel = null;
        void Card(string? title = null)
        {
            // Needs Page to have been called first, because page! is dereferenced here.
            FinishCard(ref card, ref cy, ref py, ref page);
            if (title is not null)
            {
                page!.Controls.Add(new ThemedLabel(title, LabelKind.Eyebrow)
                {
                    Location = new System.Drawing.Point(S(2), py),
                });
                // An eyebrow title takes 22 of vertical space before its card begins.
                py += S(22);
            }

            card = new SettingsCard { Location = new System.Drawing.Point(0, py), Width = pageW };
            page!.Controls.Add(card);
            // A fresh card's cy is 6, and Divider reads that value as "no row yet", so no line is
            // drawn above the first row.
            cy = S(6);
        }

        // The line between two rows, tucked under the last so the control lands in the
        // middle of its own row and not the middle of the two of them.
        void Divider()
        {
            // The line goes at the current cy, which is the bottom edge of the previous row. For
            // raw values, after one 50-high row cy is 56, so the line is drawn at 56 before the
            // next row is placed.
            if (cy > S(6)) card!.Dividers.Add(cy);
        }

        // A setting with its control at the right and an optional line of explanation
        // under it. Returns the explanation label, for the few that change as you flip
        // them, like the folder backups go in.
        ThemedLabel? Row(string label, System.Windows.Forms.Control control, string? hint = null)
        {
            Divider();

            // Rows with a hint are 62 tall instead of 50 to fit the second line. textW is the card
            // width left over after the control and three paddings, and it caps the hint's width.
            int rowH = hint is null ? S(50) : S(62);
            int textW = pageW - cardPad * 3 - control.Width;

            var title = new ThemedLabel(label);
            ThemedLabel? note = null;
            if (hint is null)
            {
                // With no hint the title is centred vertically; for example, a 20-high title in a
                // 50 row sits at cy + 15.
                title.Location = new System.Drawing.Point(cardPad, cy + (rowH - title.PreferredHeight) / 2);
            }
            else
            {
                title.Location = new System.Drawing.Point(cardPad, cy + S(11));

                // The hint has a fixed size with an ellipsis, so long text is cut to one line
                // rather than spilling into the next row.
                note = new ThemedLabel(hint, LabelKind.Muted)
                {
                    AutoSize = false,
                    AutoEllipsis = true,
                };
                note.Location = new System.Drawing.Point(cardPad, cy + S(33));
                note.Size = new System.Drawing.Size(textW, S(18));
                card!.Controls.Add(note);
            }
            card!.Controls.Add(title);

            // The control is right-aligned inside the card padding and centred in the row; a
            // 30-high control in a 62 row sits at cy + 16.
            control.Location = new System.Drawing.Point(pageW - cardPad - control.Width, cy + (rowH - control.Height) / 2);
            card.Controls.Add(control);

            // The whole row flips the switch, since that half is labels and blank space.
            if (control is ThemedToggle toggle)
            {
                // A disabled toggle is left alone, such as the OneDrive list switch while signed
                // out.
                title.Click += (_, _) => { if (toggle.Enabled) toggle.Checked = !toggle.Checked; };
            }

            cy += rowH;
            // null when no hint was given. Callers that pass "" get a label they can rewrite
            // later, as the backups folder and OneDrive account rows do.
            return note;
        }

        // A paragraph under the rows, set smaller and in the muted color.
        void Note(string text)
        {
            Divider();
            // The paragraph wraps to the card's inner width, and cy moves past its full measured
            // height, so whatever follows starts below it.
            var label = HintLabel(text, pageW - cardPad * 2, LabelKind.Muted);
            label.Location = new System.Drawing.Point(cardPad, cy + S(14));
            card!.Controls.Add(label);
            cy = label.Bottom + S(14);
        }

        // Buttons along the bottom of a card, in from its edge.
        void Buttons(params ThemedButton[] buttons)
        {
            Divider();
            int x = cardPad;
            foreach (var b in buttons)
            {
                // Each button is at least 96 wide, or its text width plus 32 if that is more; text
                // measuring 80 gives 112.
                b.Width = Math.Max(S(96), TextRenderer.MeasureText(b.Text, b.Font).Width + S(32));
                b.Location = new System.Drawing.Point(x, cy + S(14));
                card!.Controls.Add(b);
                x = b.Right + S(8);
            }
            // The band's height comes from the first button alone, with 14 of padding above and
            // below.
            cy += S(14) + buttons[0].Height + S(14);
        }

        void StampBackupFolder()
        {
            // A blank folder stands for the default location next to the exe. Anything else goes
            // through Launcher.Resolve before it is shown, because browse stores it via
            // Launcher.MakePortable.
            folderLabel!.Text = string.IsNullOrWhiteSpace(_backupFolder)
                ? "OrbitLauncher Backups, next to OrbitLauncher.exe"
                : Launcher.Resolve(_backupFolder);
        }

        // ---------------------------------------------------------------------
        // Appearance

        Page("\uE790", "Appearance", "How Orbit Launcher looks. Theme changes show right away.");

        Card();
        // Picking a theme applies it immediately, before any Save; OnFormClosed reverts it if the
        // pick was never saved.
        _theme.SetItems(Theme.ChoiceNames, s.Theme);
        _theme.SelectedIndexChanged += (_, _) => Theme.Use(_theme.SelectedItem);
        Row("Theme", _theme, "System follows Windows light or dark mode");

        // Stored as the LargeIcons bool, so only "Large" maps to true in Save.
        _iconSize.SetItems(["Small", "Large"], s.LargeIcons ? "Large" : "Small");
        Row("Icon size", _iconSize, "Size of the icons in the panel");

        // -----------------------------------------------------------------
        // Panel

        Page("\uE8FD", "Panel", "The window with your items in it.");

        Card("Showing the panel");
        _showOnStartup.Checked = s.ShowPanelOnStartup;
        Row("Show panel when Orbit starts", _showOnStartup);

        _stayOnTop.Checked = s.StayOnTop;
        Row("Keep panel on top of other windows", _stayOnTop);

        // Keep the current choice selectable even if it isn't on the list.
        var hotkeys = GlobalHotkey.Choices.ToList();
        // A stored hot key missing from GlobalHotkey.Choices (compared ignoring case) is appended,
        // so it stays selected and Save writes it back unchanged.
        if (!hotkeys.Contains(s.Hotkey, StringComparer.OrdinalIgnoreCase)) hotkeys.Add(s.Hotkey);
        _hotkey.SetItems(hotkeys, s.Hotkey);
        Row("Hot key to show or hide the panel", _hotkey);

        // Only CloseAction.Exit shows "Exits Orbit" and every other stored value shows "Hides to
        // tray"; Save maps index 1 back to Exit and anything else to HideToTray.
        _closeButton.SetItems(["Hides to tray", "Exits Orbit"], s.CloseButton == CloseAction.Exit ? "Exits Orbit" : "Hides to tray");
        Row("Panel close button (X)", _closeButton);

        Card("Running items");
        _singleClick.Checked = s.SingleClickRun;
        Row("One click runs an item", _singleClick, "Off means you double-click, like in a folder");

        // The same two-way mapping as the close button: index 1 is HidePanel and everything else
        // is KeepOpen.
        _afterRun.SetItems(["Keep panel open", "Hide panel"], s.AfterRun == AfterRunAction.HidePanel ? "Hide panel" : "Keep panel open");
        Row("After running an item", _afterRun);

        _launchSets.Checked = s.LaunchSets;
        Row("Launch sets", _launchSets, "Start several items at once");

        // -----------------------------------------------------------------
        // Several PCs

        Page("\uE7F4", "Several PCs", "If you use the drive on more than one PC, some items can show on only some of them.");

        Card();
        _perPc.Checked = s.PerPcItems;
        Row("Different items on different PCs", _perPc, "Choose which PCs show each item");

        _pcLabel.Width = S(172);
        // Takes this PC's entry in s.Pcs, matched by name ignoring case. With no list, no match or
        // no label the box stays empty, and the PC's own name shows as the placeholder.
        _pcLabel.Text = s.Pcs?.FirstOrDefault(p => p.Name.Equals(Launcher.ThisPc, StringComparison.OrdinalIgnoreCase))?.Label ?? "";
        _pcLabel.PlaceholderText = Launcher.ThisPc;
        Row("Name for this PC", _pcLabel, "Like Work or Home");

        // -----------------------------------------------------------------
        // Tray icon

        Page("\uE770", "Tray icon", "What happens when you click Orbit's icon next to the clock.");

        Card();
        // The stored TrayAction is used directly as an index into TrayChoices.
        _trayClick.SetItems(TrayChoices, TrayChoices[(int)s.TrayClick]);
        Row("Click", _trayClick);

        _trayDoubleClick.SetItems(TrayChoices, TrayChoices[(int)s.TrayDoubleClick]);
        Row("Double-click", _trayDoubleClick);

        // -----------------------------------------------------------------
        // Backups

        Page("\uE81C", "Backups", "Copies of your item list and settings, so you can go back to an earlier version.");

        Card("When to back up");
        _schedule.SetItems(ScheduleChoices, ScheduleChoices[Math.Clamp((int)s.BackupSchedule, 0, ScheduleChoices.Length - 1)]);
        Row("Automatic backups", _schedule);

        // A stored count of 0 or less selects "All", and any other count is selected by its text.
        _backups.SetItems(BackupChoices, s.BackupsToKeep <= 0 ? "All" : s.BackupsToKeep.ToString());
        _backups.Width = S(110);
        Row("Automatic backups to keep", _backups, "Back up now copies are always kept");

        Card("Where backups go");
        var browse = new ThemedButton("Change…") { Width = S(96) };
        // Passing "" rather than null makes Row create the hint label that StampBackupFolder fills
        // in.
        folderLabel = Row("Backups folder", browse, "");
        StampBackupFolder();
        browse.Click += (_, _) =>
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Choose where Orbit Launcher keeps its backups",
                UseDescriptionForTitle = true,
                InitialDirectory = Store.BackupDir,
            };
            // Cancelling the dialog leaves the chosen folder as it was.
            if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;

            // Stored next to the .exe when it's inside the folder, so moving the whole
            // Orbit Launcher folder to the USB drive carries the backups with it.
            var picked = Path.GetFullPath(dialog.SelectedPath);
            // The default folder, compared without trailing backslashes and ignoring case, is
            // stored as null so the setting keeps following the default. Any other pick is stored
            // in the form Launcher.MakePortable returns.
            _backupFolder = string.Equals(picked.TrimEnd('\\'), Store.DefaultBackupDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                ? null!
                : Launcher.MakePortable(picked);
            // The label updates at once, and because _backupFolder is part of Snapshot, the new
            // folder counts as an unsaved change.
            StampBackupFolder();
        };

        var backUpNow = new ThemedButton("Back up now", ButtonKind.Primary);
        backUpNow.Click += async (_, _) =>
        {
            // Disabled while the backup runs so a second click can't start another; the callback
            // shows progress text on the button itself.
            backUpNow.Enabled = false;
            try
            {
                // The on-screen folder and list switch are passed, not the saved ones, so Back up
                // now uses choices that may not be saved yet.
                await _app.BackUpNow(this, _backupFolder, _sendList.Checked, text =>
                {
                    backUpNow.Text = text;
                    backUpNow.Invalidate();
                });
            }
            finally
            {
                // The form can close while the copy is still going, and a control
                // that's already gone can't be touched.
                if (!backUpNow.IsDisposed)
                {
                    backUpNow.Text = "Back up now";
                    backUpNow.Enabled = true;
                    backUpNow.Invalidate();
                }
            }
        };

        var restore = new ThemedButton("Restore a backup…");
        // A successful restore sets DialogResult to Abort, which closes a form shown as a dialog.
        // OnFormClosing treats Abort as forced, so the on-screen values aren't offered for saving
        // over what was restored.
        restore.Click += (_, _) => { if (_app.RestoreBackup(this)) DialogResult = System.Windows.Forms.DialogResult.Abort; };

        var openFolder = new ThemedButton("Open folder");
        openFolder.Click += (_, _) =>
        {
            // A blank folder opens the default backups folder, and the last argument tells
            // OpenFolder that the default was used.
            var defaultFolder = string.IsNullOrWhiteSpace(_backupFolder);
            Launcher.OpenFolder(defaultFolder ? Store.DefaultBackupDir : Launcher.Resolve(_backupFolder), this, defaultFolder);
        };

        Buttons(backUpNow, restore, openFolder);

        // The whole drive

        Card("The whole drive");
        Note("Pack the folders and files on your drive into one .7z (or .zip) file, saved on this PC, in OneDrive, or both. With 7-Zip it can be locked with a password.");
        var driveBackupButton = new ThemedButton("Back up drive…");
        driveBackupButton.Click += (_, _) => _app.BackUpDrive(this);
        Buttons(driveBackupButton);

        // -----------------------------------------------------------------
        // OneDrive

        Page("\uE753", "OneDrive", "Keep copies of your backups in your own OneDrive, so they're safe even if the drive is lost.");

        Card("Account");
        var signIn = new ThemedButton("Sign in…", ButtonKind.Primary) { Width = S(110) };
        // The empty hint creates the label RefreshAccount rewrites, and Row returns a label
        // whenever a hint is given, hence the !.
        var account = Row("OneDrive", signIn, "")!;

        // Who's signed in, with the button and the list switch to match.
        void RefreshAccount()
        {
            // A null account is treated as signed out throughout this function.
            var name = OneDrive.Account;
            account.Text = name is not null ? "Signed in on this PC as " + name : "Not signed in on this PC";
            signIn.Text = name is not null ? "Sign out" : "Sign in…";
            signIn.Kind = name is null ? ButtonKind.Primary : ButtonKind.Secondary;
            signIn.Invalidate();
            // The list switch can only be flipped while signed in; its checked state is left as it
            // is.
            _sendList.Enabled = name is not null;
            // Starts the free-space lookup in the background; the row shows the plain account line
            // until it answers.
            if (name is not null) ShowFreeSpace(name);
        }

        // The free space arrives later, and only counts if the same account is still signed in.
        async void ShowFreeSpace(string name)
        {
            long? free;
            try
            {
                // Uses the closing token so the lookup stops when the window closes.
                free = await OneDrive.FreeSpace(_closing.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // The answer is dropped if the window has closed, no figure came back, or by then a
            // different account or none is signed in, so a late answer can't label the wrong
            // account.
            if (IsDisposed || free is null || OneDrive.Account != name) return;
            account.Text = $"Signed in on this PC as {name}  ·  {DriveBackup.Size(free.Value)} free";
        }

        signIn.Click += async (_, _) =>
        {
            if (OneDrive.IsSignedIn)
            {
                // Signing out asks first, then the handler returns without starting a sign-in.
                if (ThemedDialog.Confirm(this, "Sign out of OneDrive?", "Orbit Launcher stops sending backups to OneDrive from this PC. The backups already in OneDrive stay there.", "Sign out"))
                {
                    // A failed sign-out is reported, but RefreshAccount still runs so the row
                    // shows whatever state OneDrive ended up in.
                    try { OneDrive.SignOut(); } catch (Exception ex) { ThemedDialog.Info(this, "Couldn't sign out", ex.Message); }
                    RefreshAccount();
                }
                return;
            }

            // Disabled while the browser sign-in is pending, so it can't be started twice.
            signIn.Enabled = false;
            account.Text = "Finish signing in in your browser…";

            try
            {
                await OneDrive.SignIn(_closing.Token);
                // A successful sign-in switches list sending on; like any other switch, this only
                // sticks once Save runs.
                _sendList.Checked = true;
            }
            catch (OperationCanceledException) when (_closing.IsCancellationRequested)
            {
                // Cancelled because the window closed, so there is nothing left to update.
                return;
            }
            catch (Exception ex)
            {
                // Any other cancellation is reported as the service taking too long; every other
                // error shows its own message.
                if (!IsDisposed)
                    ThemedDialog.Info(this, "Not signed in", ex is OperationCanceledException
                        ? "Microsoft took too long to answer. Try again."
                        : ex.Message);
            }

            // Success and failure both end here: the button comes back, the account row is
            // redrawn, and Activate brings the form back in front after the browser.
            if (IsDisposed) return;
            signIn.Enabled = true;
            RefreshAccount();
            Activate();
        };

        Note("Orbit Launcher only gets its own folder, Apps › Orbit Launcher in your OneDrive, and can't see anything else. You sign in once on each PC. The sign-in stays on that PC, so nobody who finds your drive can use it to reach your OneDrive.");
        Note("Check you have room before sending a whole-drive backup: a free OneDrive has 5 GB, Microsoft 365 has 1 TB. Orbit warns you before a backup that may not fit.");

        var openOneDrive = new ThemedButton("Open in OneDrive");
        openOneDrive.Click += async (_, _) =>
        {
            if (!OneDrive.IsSignedIn)
            {
                ThemedDialog.Info(this, "Not signed in", "Sign in to OneDrive first.");
                return;
            }
            try
            {
                var url = await OneDrive.FolderWebUrl(_closing.Token);
                // A null address simply opens nothing.
                if (url is not null) Launcher.OpenUrl(url);
            }
            catch (OperationCanceledException) when (_closing.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // The form can close while this is still asking OneDrive, and
                // there's nothing left to put the error on.
                if (!IsDisposed) ThemedDialog.Info(this, "Couldn't open OneDrive", ex.Message);
            }
        };

        Buttons(openOneDrive);

        Card("What to send");
        // Loaded from settings here; RefreshAccount below then enables the switch only when signed
        // in.
        _sendList.Checked = s.SendBackupsToOneDrive;
        var listNote = Row("Send backups of your list", _sendList, "Each backup of your list and settings goes to OneDrive too");

        // A problem recorded for the last list upload is shown in warning style ahead of the
        // last-sent time; with neither, the hint keeps its default wording.
        var problem = ListBackupsToOneDrive.LastProblem;
        if (problem is not null)
        {
            listNote!.Kind = LabelKind.Warning;
            listNote.Text = "Last one didn't go: " + problem;
        }
        else if (ListBackupsToOneDrive.LastSent is { } when)
        {
            // Only the time of day is shown, with no date.
            listNote!.Text = "Last one sent at " + when.ToShortTimeString();
        }

        Note("For the whole drive, choose OneDrive in the Back up drive window (Backups page).");
        // Runs once now that _sendList and the account row exist, so the switch starts enabled or
        // disabled to match sign-in; it comes before Snapshot, which doesn't record Enabled.
        RefreshAccount();

        // -----------------------------------------------------------------
        // Import

        Page("\uE8B5", "Import", "Bring in items from somewhere else.");

        Card("PStart");
        Note("Already use PStart? Import its PStart.xml file to bring over your items and groups.");
        var importPstart = new ThemedButton("Import PStart.xml…");
        importPstart.Click += (_, _) => _app.ImportPStart(this);
        Buttons(importPstart);

        Card("Settings file");
        Note("Everything is saved in OrbitLauncher.json, next to OrbitLauncher.exe. It's plain text, so you can open it in Notepad.");

        // -----------------------------------------------------------------
        // Updates

        Page("\uE895", "Updates", "Orbit Launcher can tell you when a new version is out.");

        Card();
        _checkUpdates.Checked = s.CheckForUpdates;
        Row("Check for updates automatically", _checkUpdates);

        var checkNow = new ThemedButton("Check now");
        checkNow.Click += (_, _) => _app.CheckForUpdatesNow(this);
        // ToString(3) shows the first three parts of the running version.
        Row("You have version " + Updater.RunningVersion.ToString(3), checkNow);

        // -----------------------------------------------------------------
        // Support

        Page("\uEB51", "Support", "Orbit Launcher is free.");

        Card();
        Note("Your support helps keep Orbit Launcher alive and pays for new updates.");
        var coffee = new ThemedButton("☕  Buy me a coffee", ButtonKind.Primary);
        coffee.Click += (_, _) => Launcher.OpenUrl(TrayApp.CoffeeUrl);
        Buttons(coffee);

        // Closes the last page so it gets its height before the tallest page is measured.
        FinishPage();

        // The tallest page sets the height of the whole content area.
        int pageH = _pages.Max(p => p.Height);

        // Save and Close sit under the page that's showing, on the side it's reading
        // across, rather than stranded at a far corner of the window.
        var bottom = top + pageH + S(4);

        // One button is both the local used for layout and the _save field that ShowSaved
        // relabels.
        var save = _save = new ThemedButton("Save", ButtonKind.Primary);
        var close = new ThemedButton("Close");
        // Close lines up with the page's right edge, and Save sits 8 to its left on the same line.
        close.Location = new System.Drawing.Point(formW - inset - close.Width, bottom);
        save.Location = new System.Drawing.Point(close.Left - S(8) - save.Width, bottom);

        save.Click += (_, _) => Save();
        close.Click += (_, _) => Close();
        Controls.Add(save);
        Controls.Add(close);

        // Enter saves, and Esc goes through Close and therefore through OnFormClosing's prompt.
        AcceptButton = save;
        CancelButton = close;

        // The window is tall enough for the buttons plus a 22 bottom margin, and the nav spans
        // that full height.
        int height = bottom + save.Height + S(22);
        ClientSize = new System.Drawing.Size(formW, height);

        // Every page the same height, so the card's edge doesn't move as you switch.
        foreach (var p in _pages) p.Height = pageH;

        // The list of sections down the left shows its own selection, and the card
        // for the page you're on.
        _nav.Bounds = new System.Drawing.Rectangle(0, 0, navW, height);
        // The nav comes first in tab order and, below, gets the initial focus.
        _nav.TabIndex = 0;
        Controls.Add(_nav);
        // Changing the selection, by mouse, keyboard or ShowSectionNumber, swaps the visible page.
        _nav.SelectedChanged += (_, _) => ShowSection(_nav.Selected);

        // _lastSection is static, so reopening the window during the same run returns to the last
        // page viewed; the clamp keeps it within the page list.
        _nav.Selected = Math.Clamp(_lastSection, 0, _pages.Count - 1);
        ShowSection(_nav.Selected);
        ActiveControl = _nav;

        // Compare against this so switching pages doesn't count as a change, and
        // leaving without touching anything closes with no fuss.
        _savedSnapshot = Snapshot();
    }

    /// <summary>Everything the form can change, in one comparable line.</summary>
    private string Snapshot() => string.Join("\u0001",
        _theme.SelectedIndex, _iconSize.SelectedIndex,
        _trayClick.SelectedIndex, _trayDoubleClick.SelectedIndex,
        _backups.SelectedIndex, _backupFolder, _schedule.SelectedIndex,
        _showOnStartup.Checked, _stayOnTop.Checked, _singleClick.Checked,
        _afterRun.SelectedIndex, _closeButton.SelectedIndex, _hotkey.SelectedIndex,
        _checkUpdates.Checked, _launchSets.Checked, _perPc.Checked,
        _pcLabel.Text.Trim(), _sendList.Checked);

    /// <summary>
    /// True when any value in Snapshot differs from the last load or save; changing the theme and
    /// then changing it back counts as no change.
    /// </summary>
    internal bool HasUnsavedChanges() => Snapshot() != _savedSnapshot;

    /// <summary>
    /// Sets the nav selection, and the SelectedChanged handler shows the matching page.
    /// </summary>
    internal void ShowSectionNumber(int index) => _nav.Selected = index;
    internal int SectionCount() => _pages.Count;

    private void ShowSection(int index)
    {
        // Remembered here, so the next SettingsForm opens on this page.
        _lastSection = index;

        // Layout is suspended so every page's visibility changes in one pass before the form lays
        // out again.
        SuspendLayout();
        for (int i = 0; i < _pages.Count; i++) _pages[i].Visible = i == index;
        ResumeLayout();
    }

    // The card you're building is finished off and gets its height.
    private static void FinishCard(ref SettingsCard? card, ref int cy, ref int py, ref System.Windows.Forms.Panel? page)
    {
        // There is nothing to finish when no card is open, as right after Page or on the very
        // first call.
        if (card is null) return;
        // For raw values, a card whose rows ended at cy 118 becomes 124 tall, and the next item on
        // the page starts 22 below its bottom.
        card.Height = cy + S(6);
        py = card.Bottom + S(22);
        // Clearing card makes a second FinishCard in a row do nothing.
        card = null;
    }

    // ---------------------------------------------------------------------
    // Ctrl+Tab and Ctrl+Shift+Tab step through the pages, like tabs do.

    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
    {
        // Ctrl+Tab moves to the next page and wraps from the last back to the first; handling it
        // in ProcessCmdKey catches it before the focused control does.
        if (keyData == (System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Tab))
        {
            _nav.Selected = (_nav.Selected + 1) % _pages.Count;
            return true;
        }
        if (keyData == (System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.Tab))
        {
            // Adding the count before subtracting keeps the result non-negative: with 9 pages,
            // from page 0 it gives (0 + 9 - 1) % 9 = 8, the last page.
            _nav.Selected = (_nav.Selected + _pages.Count - 1) % _pages.Count;
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Something changed that isn't saved, so asking before Close, or X, or Esc
    /// closes the window. "Keep editing" does just that; "Don't save" throws the
    /// changes away.
    /// </summary>
    protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
    {
        // A restore closes the window with Abort, and End task, Application.Exit or
        // Windows shutting down don't wait for an answer.
        bool forced = DialogResult == System.Windows.Forms.DialogResult.Abort
                      || e.CloseReason is System.Windows.Forms.CloseReason.TaskManagerClosing
                                       or System.Windows.Forms.CloseReason.ApplicationExitCall
                                       or System.Windows.Forms.CloseReason.WindowsShutDown;

        // No prompt when the close is forced, when an earlier handler already cancelled it, or
        // when nothing differs from the snapshot.
        if (!forced && !e.Cancel && HasUnsavedChanges())
        {
            switch (ThemedDialog.Ask(this, "Save your changes?", "Some settings were changed but not saved.",
                "Save", "Don't save", "Keep editing"))
            {
                case 0:
                    // Saves and then lets the close go ahead; Save may still show its own hot key
                    // message first.
                    Save();
                    break;
                case 1:
                    break;
                default:
                    // "Keep editing", or any other answer such as dismissing the prompt, cancels
                    // the close, and DialogResult is reset so the form isn't left marked as
                    // finished.
                    e.Cancel = true;
                    DialogResult = System.Windows.Forms.DialogResult.None;
                    break;
            }
        }

        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
    {
        // Anything that was still asking OneDrive a question finds out the window is
        // gone rather than putting its answer on a control that no longer exists.
        _closing.Cancel();
        // Stops a pending "Saved ✓" reset from ticking after the window is gone.
        _savedTimer?.Dispose();
        base.OnFormClosed(e);

        // The theme is tried out as you pick it, so closing on a theme you didn't
        // save has to put Orbit back the way it was.
        if (_theme.SelectedItem != Store.Settings.Theme) Theme.Use(Store.Settings.Theme);
    }

    /// <summary>
    /// Copies every control into the shared Store.Settings, persists it, retakes the snapshot so
    /// the form reads as unchanged, then applies the settings live.
    /// </summary>
    private void Save()
    {
        var s = Store.Settings;

        s.Theme = _theme.SelectedItem;
        s.LargeIcons = _iconSize.SelectedItem == "Large";
        // Math.Max turns an index of -1, meaning nothing is selected, into the first choice; the
        // schedule below does the same.
        s.TrayClick = (TrayAction)Math.Max(0, _trayClick.SelectedIndex);
        s.TrayDoubleClick = (TrayAction)Math.Max(0, _trayDoubleClick.SelectedIndex);
        // "All" saves 0, a number parses as itself, and anything else falls back to 30.
        s.BackupsToKeep = _backups.SelectedItem == "All" ? 0 : int.TryParse(_backups.SelectedItem, out var n) ? n : 30;
        s.BackupFolder = _backupFolder;
        s.BackupSchedule = (BackupSchedule)Math.Max(0, _schedule.SelectedIndex);
        s.ShowPanelOnStartup = _showOnStartup.Checked;
        s.StayOnTop = _stayOnTop.Checked;
        s.SingleClickRun = _singleClick.Checked;
        s.AfterRun = _afterRun.SelectedIndex == 1 ? AfterRunAction.HidePanel : AfterRunAction.KeepOpen;
        s.CloseButton = _closeButton.SelectedIndex == 1 ? CloseAction.Exit : CloseAction.HideToTray;
        s.Hotkey = _hotkey.SelectedItem;
        s.CheckForUpdates = _checkUpdates.Checked;
        s.LaunchSets = _launchSets.Checked;
        s.PerPcItems = _perPc.Checked;
        s.SendBackupsToOneDrive = _sendList.Checked;

        // Runs before the lookup below, which searches s.Pcs for this PC's entry.
        Launcher.RememberThisPc();

        // The name for this PC is only written while per-PC items are on.
        if (s.PerPcItems)
        {
            var self = s.Pcs?.FirstOrDefault(p => p.Name.Equals(Launcher.ThisPc, StringComparison.OrdinalIgnoreCase));
            // Blank text clears the label to null, otherwise it is stored trimmed; with no
            // matching entry nothing is written.
            if (self is not null) self.Label = string.IsNullOrWhiteSpace(_pcLabel.Text) ? null : _pcLabel.Text.Trim();
        }

        Store.Save();
        // Retaken after Store.Save, so closing right away asks nothing.
        _savedSnapshot = Snapshot();
        ShowSaved();

        // Apply now too, so switching the hot key doesn't wait for a restart.
        if (!_app.ApplySettings())
            ThemedDialog.Info(this, "Hot key not available", $"Windows wouldn't give Orbit Launcher the hot key {s.Hotkey}. Another program is probably using it. Pick a different one on the Panel page.");
    }

    private void ShowSaved()
    {
        // Disposing any earlier timer first means repeated saves restart the countdown instead of
        // stacking timers.
        _savedTimer?.Dispose();
        _save.Text = "Saved ✓";
        _save.Invalidate();
        // The label reads "Saved ✓" for 1800 ms before switching back.
        _savedTimer = new System.Windows.Forms.Timer { Interval = 1800 };
        _savedTimer.Tick += (_, _) =>
        {
            _savedTimer?.Dispose();
            _savedTimer = null;
            // The timer is disposed before this check, so it never ticks again even when the form
            // is gone.
            if (IsDisposed) return;
            _save.Text = "Save";
            _save.Invalidate();
        };
        _savedTimer.Start();
    }

    // A label as tall as the text needs when it wraps at the given width.
    internal static ThemedLabel HintLabel(string text, int width, LabelKind kind = LabelKind.Muted)
    {
        // AutoSize is off so the measured size below is the size the label keeps.
        var label = new ThemedLabel(text, kind) { AutoSize = false };
        // Measured with word wrapping at the given width and unlimited height, with & shown as-is,
        // then 2 is added so the last line isn't clipped.
        var measured = TextRenderer.MeasureText(text, label.Font,
            new System.Drawing.Size(width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        label.Size = new System.Drawing.Size(width, measured.Height + S(2));
        return label;
    }
}

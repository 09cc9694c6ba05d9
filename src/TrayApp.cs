/*
 * Keeps the launcher running from the tray. The constructor sets the theme, builds the panel and
 * tray menu ahead of use, wires the tray icon, hot key and store events, and then shows at most
 * one welcome or recovery message based on how the list was loaded. Tray clicks, the hot key and
 * menu openings go through BringDialogToFront first, so an open modal dialog is raised instead of
 * something opening over it. Two timers run the hourly update check and the five-minute scheduled
 * backup, each after a short first delay. Leaving the app, whether by exit, eject or after an
 * update, ends in Exit(force), which deals with a running drive backup, saves, and disposes
 * everything once, guarded by _exiting.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OrbitLauncher;

/// <summary>Runs the tray icon, the global hot key, and the launcher panel for the lifetime of the app.</summary>
sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// Created after the menu is built, because it takes _trayMenu as its context menu.
    /// </summary>
    private readonly NotifyIcon _tray;
    private readonly ContextMenuStrip _trayMenu = new();
    private readonly PanelForm _panel;
    private readonly GlobalHotkey _hotkey = new();
    /// <summary>
    /// The first tick comes after 10 seconds, and the tick handler then sets the interval to one
    /// hour (3,600,000 ms), so no check runs during startup.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 10_000 };
    /// <summary>
    /// The first scheduled backup runs after 15 seconds, and the tick handler then sets the
    /// interval to five minutes (300,000 ms).
    /// </summary>
    private readonly System.Windows.Forms.Timer _backupTimer = new() { Interval = 15_000 };
    /// <summary>
    /// Set once, inside Exit. A second call to Exit returns at once, and the update code checks
    /// this flag after each await so nothing is shown once closing has begun.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// The update being offered. While it is set, BuildTrayMenu adds an "Update available" item for
    /// it. Skipping that version clears it.
    /// </summary>
    private UpdateOffer? _offer;
    /// <summary>
    /// The offer that the current balloon is about. It is cleared when the balloon closes, so a
    /// later balloon click does nothing.
    /// </summary>
    private UpdateOffer? _balloonOffer;
    /// <summary>
    /// Shared by the automatic and the manual check, so only one request to the update server runs
    /// at a time.
    /// </summary>
    private bool _checking;
    /// <summary>
    /// Written when the menu opens. OnTrayMenuClosed compares against it to tell a lost focus race
    /// from a real dismissal.
    /// </summary>
    private DateTime _menuOpenedAt;
    private bool _menuRetried;
    /// <summary>
    /// These three fields hold an open window, so a second request activates that window instead of
    /// opening another.
    /// </summary>
    private SettingsForm? _settings;
    private UpdateForm? _updateForm;
    private DriveBackupForm? _driveBackup;

    /// <summary>
    /// afterUpdate is true when the app was started by the updater. It only adds the "updated"
    /// balloon at the end.
    /// </summary>
    public TrayApp(Store.LoadResult load, bool afterUpdate = false)
    {
        Theme.Use(Store.Settings.Theme);
        ToolStripManager.Renderer = Menus.Renderer;
        // Only a run with no settings file at all imports an older launcher list found beside the
        // program.
        bool firstRun = load == Store.LoadResult.NewFile;
        int imported = firstRun ? ImportPStartOnFirstRun() : 0;

        _panel = new PanelForm(this);
        // The callback reports whether the panel or the tray menu is visible right now.
        MemoryTrim.Init(() => _panel.Visible || _trayMenu.Visible);
        MemoryTrim.Schedule();
        _ = _panel.Handle; // create it now, so it is ready on the first hotkey press

        Menus.Prepare(_trayMenu);
        // Cancels the opening when a dialog was raised. Otherwise it rebuilds the menu from the
        // current list and icons on every opening, so changes made in the panel show up.
        _trayMenu.Opening += (_, e) =>
        {
            if (BringDialogToFront()) { e.Cancel = true; return; }
            IconCache.Refresh();
            BuildTrayMenu();
        };
        _trayMenu.Opened += (_, _) => _menuOpenedAt = DateTime.UtcNow;
        // Two Closed handlers run here: one can reopen the menu, and one schedules a memory trim.
        _trayMenu.Closed += OnTrayMenuClosed;
        _trayMenu.Closed += (_, _) => MemoryTrim.Schedule();
        BuildTrayMenu();
        _ = _trayMenu.Handle; // create the menu and its images now so it opens instantly

        _tray = new NotifyIcon { Icon = AppIcon.Tray, Text = "Orbit Launcher", ContextMenuStrip = _trayMenu, Visible = true };
        // Clicking the balloon opens the update window for the offer that the balloon described.
        _tray.BalloonTipClicked += (_, _) => { if (_balloonOffer is { } offer) ShowUpdateWindow(offer); };
        _tray.BalloonTipClosed += (_, _) => _balloonOffer = null;
        _tray.MouseClick += OnTrayClick;
        _tray.MouseDoubleClick += OnTrayDoubleClick;

        // The hot key toggles the panel, unless a dialog is open, in which case that dialog is
        // raised.
        _hotkey.Pressed += (_, _) => { if (!BringDialogToFront()) _panel.TogglePanel(); };
        // The result is kept so the failure message can be shown last, after any welcome or
        // recovery message.
        bool hotkeyOk = _hotkey.Register(Store.Settings.Hotkey);

        // Both store failure messages are queued with BeginInvoke, so they run later on the
        // panel's thread rather than inside the store's own call.
        Store.SaveFailed += message => _panel.BeginInvoke(() =>
            ThemedDialog.Info(DialogOwner, "Can't save settings", $"Orbit Launcher couldn't write {Store.FileName}. The drive may be read-only or full.\n\n{message}\n\n" +
                   "Your changes work for now but won't be kept after you exit."));
        Store.BackupFailed += message => _panel.BeginInvoke(() =>
            ThemedDialog.Info(DialogOwner, "Backups aren't being made", $"Orbit Launcher couldn't make an automatic backup of {Store.FileName}.\n\n{message}\n\n" +
                   "Your list is still saved. You can choose another backups folder in Settings."));
        // Every backup the store reports is passed on to the OneDrive sender.
        Store.BackupMade += ListBackupsToOneDrive.Send;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

        // Saves only when RememberThisPc reports a change, or on the first run, so that the new
        // file is written.
        if (Launcher.RememberThisPc() || firstRun) Store.Save();

        // The panel opens on the first run, when the setting asks for it, or after any load other
        // than a clean one. Recovery messages then have the panel as their owner.
        if (firstRun || Store.Settings.ShowPanelOnStartup || load != Store.LoadResult.Loaded) _panel.ShowPanel();

        // Only the first matching branch runs. An import count comes first. Then an empty
        // first-run list offers to find apps (Ask returns 0 for the first button). Then come the
        // recovery cases.
        if (imported > 0)
            ThemedDialog.Info(DialogOwner, "Welcome to Orbit Launcher", $"Your {imported} items were copied from PStart.xml. PStart.xml itself was not changed.\n\n" +
                   "Right-click an item for more options, or drag items to reorder them.");
        else if (firstRun && Store.Items.Count == 0 &&
                 ThemedDialog.Ask(DialogOwner, "Welcome to Orbit Launcher",
                         "Orbit Launcher can look through this drive for programs and add the ones you pick, " +
                         "so your list is ready in a minute.\n\n" +
                         "You can also do this later from the ⋯ menu (Find my apps…).",
                         "Find my apps", "Not now") == 0)
            FindApps(DialogOwner);
        else if (load == Store.LoadResult.RecoveredFromBackup)
            ThemedDialog.Info(DialogOwner, "Settings restored from a backup",
                $"{Store.FileName} had a mistake, so Orbit Launcher loaded the newest backup " +
                $"({Path.GetFileName(Store.RecoveredFrom ?? "")}) instead.{DamagedNote}");
        else if (load == Store.LoadResult.RecoveredMissing)
            ThemedDialog.Info(DialogOwner, "Settings restored",
                $"{Store.FileName} was missing, so Orbit Launcher loaded {Path.GetFileName(Store.RecoveredFrom ?? "")} instead.");
        else if (load == Store.LoadResult.Failed)
            ThemedDialog.Info(DialogOwner, "Couldn't read the settings",
                $"{Store.FileName} had a mistake and no backup could be used, so Orbit Launcher started with an empty list.{DamagedNote}");

        // An offer remembered from an earlier run is restored unless that version was skipped, so
        // the menu shows it before the first check.
        if (Updater.RememberedOffer() is { } rememberedOffer && !Updater.IsSkipped(rememberedOffer))
            _offer = rememberedOffer;
        _updateTimer.Tick += (_, _) => { _updateTimer.Interval = 3_600_000; AutoCheckForUpdates(); };
        _updateTimer.Start();
        _backupTimer.Tick += (_, _) => { _backupTimer.Interval = 300_000; Store.RunScheduledBackup(DateTime.Now); };
        _backupTimer.Start();

        // Logs the version the updater just started and announces it in a five-second balloon.
        if (afterUpdate)
        {
            Updater.Log($"Started {Updater.RunningVersion.ToString(3)} after an update.");
            _tray.ShowBalloonTip(5000, "Orbit Launcher updated", $"You're now on version {Updater.RunningVersion.ToString(3)}.", ToolTipIcon.Info);
        }

        // If Register failed, the conflicting key is named so the user can pick another in
        // Settings.
        if (!hotkeyOk)
            ThemedDialog.Info(DialogOwner, "Hot key not available", $"Windows wouldn't give Orbit Launcher the hot key {Store.Settings.Hotkey}. Another program is probably using it. You can pick a different one in Settings.");
    }

    /// <summary>Says where the damaged file was kept when a sentence about recovery is shown.</summary>
    private static string DamagedNote => Store.DamagedCopyPath is null ? "" : $"\n\nThe file with the mistake was kept as {Path.GetFileName(Store.DamagedCopyPath)}.";

    /// <summary>
    /// Whether a dialog is open over the panel. When one is, it is brought to the front instead of
    /// letting the hot key, the tray icon, or the tray menu open something else over it.
    /// </summary>
    private bool BringDialogToFront()
    {
        if (_panel.IsDisposed) return false;
        // LastOrDefault picks the most recently opened visible modal form in
        // Application.OpenForms.
        var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
        // With no modal form, a visible panel that is disabled is still treated as having
        // something open over it.
        IntPtr beneath = dialog is not null
            ? dialog.Handle
            : _panel.Visible && !Native.IsWindowEnabled(_panel.Handle) ? _panel.Handle : IntPtr.Zero;
        if (beneath == IntPtr.Zero) return false;
        // Asks for the popup owned by that window that was active last, such as a message box
        // opened from the dialog. If that gives zero, the window itself is raised.
        IntPtr open = Native.GetLastActivePopup(beneath);
        Native.SetForegroundWindow(open != IntPtr.Zero ? open : beneath);
        // Returning true tells the caller to drop its own action.
        return true;
    }

    /// <summary>The panel while it is open, as the owner for the next message box.</summary>
    public Form? DialogOwner => _panel is { Visible: true } ? _panel : null;

    private void OnTrayClick(object? sender, MouseEventArgs e)
    {
        // Only the left button is handled here. A right click gets the context menu from
        // NotifyIcon itself.
        if (e.Button != MouseButtons.Left) return;
        DoTrayAction(Store.Settings.TrayClick);
    }

    private void OnTrayDoubleClick(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        // The double click also fires the single click first, so if the double click does nothing of its own
        // it is left to the single click.
        AppSettings s = Store.Settings;
        // For example, with click set to Menu and double click set to ShowPanel, the first click
        // opens the menu. The next line closes that menu before the panel is shown.
        if (s.TrayDoubleClick == s.TrayClick || s.TrayDoubleClick == TrayAction.Nothing) return;
        if (_trayMenu.Visible) _trayMenu.Close(ToolStripDropDownCloseReason.AppClicked);
        DoTrayAction(s.TrayDoubleClick);
    }

    private void DoTrayAction(TrayAction action)
    {
        // While a dialog is open, any action only brings that dialog to the front.
        if (action != TrayAction.Nothing && BringDialogToFront()) return;

        // The retry flag is reset for each fresh request, so every menu opening the user asks for
        // gets one retry.
        if (action == TrayAction.Menu)
        {
            _menuRetried = false;
            ShowTrayMenu();
        }
        else if (action == TrayAction.ShowPanel) _panel.ShowPanel();
    }

    /// <summary>NotifyIcon's own, non-public way of opening its context menu.</summary>
    private static readonly MethodInfo? ShowContextMenuMethod = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Tries NotifyIcon's own non-public way of opening the menu first. If the method is missing or
    /// the call throws, it falls back to showing the menu at the cursor.
    /// </summary>
    private void ShowTrayMenu()
    {
        if (ShowContextMenuMethod is not null)
        {
            try { ShowContextMenuMethod.Invoke(_tray, null); return; } catch { }
        }
        // Puts the app's panel window in the foreground before the menu is shown, so the menu can
        // take the focus.
        Native.SetForegroundWindow(_panel.Handle);
        _trayMenu.Show(Cursor.Position, ToolStripDropDownDirection.AboveLeft);
    }

    /// <summary>
    /// When the menu loses the focus right after it opened, it is opened once more, because it most likely
    /// lost a race for the foreground rather than being dismissed.
    /// </summary>
    private void OnTrayMenuClosed(object? sender, ToolStripDropDownClosedEventArgs e)
    {
        // Only a close caused by a focus change is retried, and only once per request.
        if (e.CloseReason != ToolStripDropDownCloseReason.AppFocusChange || _menuRetried) return;
        // For example, a menu that closes 150 ms after opening is reopened, while one that stayed
        // open for 500 ms is left closed.
        if ((DateTime.UtcNow - _menuOpenedAt).TotalMilliseconds > 400) return; // it was open a while, so it was closed on purpose

        _menuRetried = true;
        // Queued with BeginInvoke, so the menu reopens after the current close has finished.
        _panel.BeginInvoke(ShowTrayMenu);
    }

    private void BuildTrayMenu()
    {
        Menus.Clear(_trayMenu.Items);
        // Set on every build, because the large icons setting may have changed since the last one.
        _trayMenu.ImageScalingSize = MenuIconSize;

        int added = AddMenuItems(_trayMenu.Items, Store.Items);
        // The count covers only entries that were actually added. A list whose items all belong to
        // other PCs also gets this placeholder.
        if (added == 0) _trayMenu.Items.Add(new ToolStripMenuItem("No items yet") { Enabled = false });

        _trayMenu.Items.Add(new ToolStripSeparator());
        var iconSize = MenuIconSize;
        if (_offer is { } offer)
            _trayMenu.Items.Add(Menus.Item($"Update available ({offer.Version})…", () => ShowUpdateWindow(offer),
                true, null, true, image: Glyphs.Get(Glyph.Update, iconSize, true)));
        _trayMenu.Items.Add(Menus.Item("Show panel", _panel.ShowPanel, true, null, _offer is null, image: Glyphs.Get(Glyph.Panel, iconSize)));
        _trayMenu.Items.Add(Menus.Item("Settings…", ShowSettings, image: Glyphs.Get(Glyph.Settings, iconSize)));
        _trayMenu.Items.Add(Menus.Item("Check for updates…", () => CheckForUpdatesNow(DialogOwner), image: Glyphs.Get(Glyph.Update, iconSize)));
        // Checked again on every build, so the eject item only appears while the program's drive
        // can be ejected.
        if (EjectDrive is { } drive)
            _trayMenu.Items.Add(Menus.Item($"Eject drive ({drive})", () => Eject(DialogOwner), image: Glyphs.Get(Glyph.Eject, iconSize)));
        _trayMenu.Items.Add(Menus.Item("Exit", Exit, image: Glyphs.Get(Glyph.Exit, iconSize)));
    }

    /// <summary>The size of the menu pictures, which follows the large icons setting.</summary>
    private static Size MenuIconSize => Store.Settings.LargeIcons ? new(Ui.S(32), Ui.S(32)) : new(Ui.S(16), Ui.S(16));

    /// <summary>
    /// Adds an item to the tray menu for every item that is for this PC, and for every item
    /// nested in a group. Sets are only added when LaunchSets is on, and separators only
    /// show between items.
    /// </summary>
    private int AddMenuItems(ToolStripItemCollection target, List<LaunchItem> items)
    {
        int added = 0;
        bool gap = false; // Empty folders resolve to nothing, so a separator waits until there has been something.
        foreach (var item in items)
        {
            // Items meant for another PC are skipped entirely. They are not counted and they do
            // not trigger a separator.
            if (!Launcher.IsForThisPc(item)) continue;
            // A separator only sets gap once something has been added, and it is added just before
            // the next item that follows. For example, [separator, A, separator, separator, B]
            // becomes A, one separator, B.
            if (item.IsSeparator) { gap = added > 0; continue; }
            if (gap) { target.Add(new ToolStripSeparator()); gap = false; }

            if (item.IsSet)
            {
                // Skipped sets are not counted, so a group holding only sets shows "(empty)".
                if (!Store.Settings.LaunchSets) continue;
                target.Add(SetMenuItem(item));
            }
            else if (item.IsGroup)
            {
                // A SubDropDown does not inherit its parent's scale, so a large menu would stay small without this.
                var folder = new ToolStripMenuItem(item.DisplayName, Glyphs.Get(Glyph.Folder, MenuIconSize));
                folder.DropDown.ImageScalingSize = MenuIconSize;
                target.Add(folder);
                // The recursion returns the child count. The group itself is still shown and
                // counted even when nothing inside it qualifies.
                if (AddMenuItems(folder.DropDownItems, item.Children) == 0)
                    folder.DropDownItems.Add(new ToolStripMenuItem("(empty)") { Enabled = false });
            }
            else
            {
                // A program that can't be found gets no icon and is marked as missing.
                string path = Launcher.Resolve(item.Path);
                bool withIcon = IconCache.Exists(path);
                var menuItem = new ToolStripMenuItem(item.DisplayName, withIcon ? IconCache.Get(path, Store.Settings.LargeIcons) : null)
                { Tag = withIcon ? null : "missing", ToolTipText = item.Description };
                menuItem.Click += (_, _) =>
                {
                    // Holding Ctrl while clicking passes admin=true to Launcher.Run.
                    bool admin = Control.ModifierKeys.HasFlag(Keys.Control);
                    Launcher.Run(item, admin, DialogOwner);
                };
                target.Add(menuItem);
            }
            // Groups, sets and programs each count as one. Separators never do.
            added++;
        }
        return added;
    }

    private ToolStripMenuItem SetMenuItem(LaunchItem set)
    {
        // Only the set's app children are listed and used for its icon.
        var starts = set.Children.Where(c => c.IsApp).ToList();
        // The icon comes from the first child whose resolved path exists and gives a non-null
        // icon. If there is none, the item has no image.
        Image? firstIcon = starts
            .Select(c => Launcher.Resolve(c.Path))
            .Where(IconCache.Exists)
            .Select(path => IconCache.Get(path, Store.Settings.LargeIcons))
            .FirstOrDefault(icon => icon is not null);
        // At most eight names are listed. A set of 10 programs shows the first eight followed by
        // "…".
        string summary = starts.Count == 0 ? "Nothing yet. Add programs to it in the panel."
                       : "Starts " + string.Join(", ", starts.Take(8).Select(s => s.DisplayName)) + (starts.Count > 8 ? "…" : "");

        var menuItem = new ToolStripMenuItem("▶  " + set.DisplayName, firstIcon)
        {
            ToolTipText = string.IsNullOrWhiteSpace(set.Description) ? summary : set.Description + "\n" + summary,
        };
        // A set is always started with admin set to false, whatever keys are held.
        menuItem.Click += (_, _) => Launcher.Run(set, false, DialogOwner);
        return menuItem;
    }

    /// <summary>
    /// The hot key is handled on the panel's own window thread. Anything on another thread that needs the
    /// panel shown (another running copy asking to be brought forward) goes through here, because showing
    /// a form from the wrong thread either throws or leaves the panel half-open.
    /// </summary>
    public void ShowPanelFromOtherThread()
    {
        // Does nothing once the panel has been disposed during exit.
        if (_panel.IsDisposed) return;
        _panel.BeginInvoke(() => { if (!BringDialogToFront()) _panel.ShowPanel(); });
    }

    public void ShowSettings()
    {
        // A second request only activates the open window. ShowModal blocks, so the field stays
        // set for as long as the dialog is open.
        if (_settings is { IsDisposed: false }) { _settings.Activate(); return; }
        _settings = new SettingsForm(this);
        using var dialog = _settings;
        dialog.ShowModal(DialogOwner);
        // Cleared after the dialog is disposed, so the next request builds a new form.
        _settings = null;
    }

    /// <summary>The letter of the drive this copy runs from, or null when that is not a drive that can be ejected.</summary>
    public static string? EjectDrive
    {
        get
        {
            // Uses the drive of the folder the program runs from.
            string drive = DriveEject.DriveOf(Store.BaseDir);
            return DriveEject.CanEject(drive) ? drive : null;
        }
    }

    /// <summary>
    /// Takes Orbit Launcher off the drive and ejects it, then exits. The settings are saved first.
    ///
    /// The actual eject is done by a copy of Orbit Launcher that is made in the PC's temporary folder.
    /// </summary>
    public void Eject(IWin32Window? owner)
    {
        // Refuses when already exiting, when a dialog was raised, or when a drive backup is
        // running. Passing false means the user is told to wait and is not offered to stop the
        // backup.
        if (_exiting || BringDialogToFront() || !DriveBackupAllowsLeaving(false)) return;

        if (EjectDrive is not { } drive) return;
        // The window bounds and settings are written before the helper starts, because the app
        // exits straight after.
        _panel.RememberBounds();
        Store.Save();
        try
        {
            // The previous cursor is restored in the finally block, even when preparing or
            // starting the helper throws.
            var cursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // PrepareHelper makes the copy, and StartHelper is given the drive, this
                // executable's path, this process id and the theme.
                DriveEject.StartHelper(DriveEject.PrepareHelper(),
                    new EjectRequest(drive, Updater.ExePath, Environment.ProcessId, Store.Settings.Theme));
            }
            finally { Cursor.Current = cursor; }
        }
        catch (Exception ex)
        {
            // Nothing has exited at this point, so the app keeps running and points to the Windows
            // removal option.
            ThemedDialog.Info(owner, "Couldn't get ready to eject",
                "Orbit Launcher couldn't copy itself to the PC's temporary folder to do the eject.\n\n" + ex.Message +
                "\n\nYou can still eject the drive from the Windows tray (\"Safely Remove Hardware\").");
            return;
        }
        // force: true skips the dialog check and stops any drive backup through StopForExit.
        Exit(force: true);
    }

    /// <summary>
    /// Checks for an update in the background when a check is due, and tells about it in a balloon,
    /// or in the update window when the update is required.
    /// </summary>
    private async void AutoCheckForUpdates()
    {
        // Returns when another check is running, when the app is exiting, or when automatic checks
        // are off in settings.
        if (_checking || _exiting || !Store.Settings.CheckForUpdates) return;
        // The timer fires every hour, but a request is only made when IsCheckDue says so. A fresh
        // UpdateState stands in when none is saved.
        if (!Updater.IsCheckDue(Store.Settings.UpdateState ?? new UpdateState(), DateTime.UtcNow)) return;

        _checking = true;
        UpdateOffer? found;
        try { found = await Updater.CheckAsync(); }
        catch (UpdateException) { return; } // No internet, or welrevik is not answering. Try again later.
        finally { _checking = false; }
        // The await may finish after Exit has run, so nothing more is shown in that case.
        if (_exiting) return;

        // A skipped version counts as no offer, and this also clears any earlier offer.
        _offer = found is not null && !Updater.IsSkipped(found) ? found : null;
        if (_offer is null) return;

        // A required update opens the window directly. Otherwise a 10-second balloon announces it.
        if (Updater.IsRequired(_offer, Updater.RunningVersion)) ShowUpdateWindow(_offer);
        else
        {
            _balloonOffer = _offer;
            _tray.ShowBalloonTip(10_000, "Update available", $"Orbit Launcher {_offer.Version} is available. Click here to see what's new.", ToolTipIcon.Info);
        }
    }

    /// <summary>The "Check for updates" menu item: it always says what it found, even when there is nothing new.</summary>
    public async void CheckForUpdatesNow(IWin32Window? owner)
    {
        // Clicking while the automatic check is running does nothing.
        if (_checking) return;
        _checking = true;
        UpdateOffer? found;
        try { found = await Updater.CheckAsync(); }
        catch (UpdateException ex)
        {
            // The flag is cleared before the message is shown, so another check can start while
            // the message is open.
            _checking = false;
            if (!_exiting) ThemedDialog.Info(OwnerOrPanel(owner), "Couldn't check for updates", "Orbit Launcher couldn't reach welrevik.com.\n\n" + ex.Message + "\n\nCheck the internet connection and try again.");
            return;
        }
        _checking = false;
        if (_exiting) return; // The check was still running when the app closed, so there is no longer anything to say.

        // Unlike the automatic check, this path does not test IsSkipped, so a version skipped
        // earlier is still offered here.
        _offer = found;
        if (found is null) ThemedDialog.Info(OwnerOrPanel(owner), "No updates", $"You have the newest version of Orbit Launcher ({Updater.RunningVersion.ToString(3)}).");
        else ShowUpdateWindow(found, OwnerOrPanel(owner));
    }

    /// <summary>The given owner while it is still open, otherwise the panel when it is open.</summary>
    private IWin32Window? OwnerOrPanel(IWin32Window? owner) =>
        owner is Form f && !f.IsDisposed && f.Visible ? owner : DialogOwner;

    private void ShowUpdateWindow(UpdateOffer offer, IWin32Window? owner = null)
    {
        if (_exiting) return;
        // Only one update window exists at a time. A second request activates it.
        if (_updateForm is { IsDisposed: false }) { _updateForm.Activate(); return; }
        // Unless this is called from a modal dialog, an open dialog is brought to the front instead.
        if (owner is not Form { Modal: true } && BringDialogToFront()) return;
        // The window is told whether the offer is required for the running version.
        _updateForm = new UpdateForm(offer, Updater.IsRequired(offer, Updater.RunningVersion));
        UpdateForm.Outcome choice;
        // The outcome is read inside the using block, before the form is disposed.
        using (_updateForm) { _updateForm.ShowModal(owner ?? DialogOwner); choice = _updateForm.Result; }
        _updateForm = null;

        // Any other outcome leaves the offer in place, so the tray menu keeps showing it.
        switch (choice)
        {
            case UpdateForm.Outcome.Skip:
                // Recording the skip keeps later automatic checks quiet about this version.
                // Clearing _offer removes the menu item at the next build.
                Updater.Skip(offer);
                _offer = null;
                break;
            case UpdateForm.Outcome.Installed:
                // If starting the new version fails, the app keeps running and says the update
                // takes effect next time.
                try { Updater.StartNewVersion(); }
                catch (Exception ex) { ThemedDialog.Info(DialogOwner, "Restart Orbit Launcher", $"The update is installed, but the new version couldn't be started ({ex.Message}). It will be used the next time you start Orbit Launcher."); break; }
                // This may be reached from inside another modal dialog, so the open dialogs are
                // closed before exiting.
                ExitAfterClosingDialogs();
                break;
        }
    }

    /// <summary>Applies changed settings. Returns false when the hot key could not be registered.</summary>
    public bool ApplySettings()
    {
        // Saves only when RememberThisPc reports a change.
        if (Launcher.RememberThisPc()) Store.Save();
        Theme.Use(Store.Settings.Theme);
        _panel.ApplySettings();
        // The registration result is handed back so the settings window can report a key that is
        // taken.
        return _hotkey.Register(Store.Settings.Hotkey);
    }

    public const string CoffeeUrl = "https://ko-fi.com/welrevik";
    public const string SupportLine = "Your support helps keep Orbit Launcher alive and pays for new updates.";
    public const string WebsiteUrl = "https://welrevik.com";

    public void ShowAbout(IWin32Window? owner)
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        // Uses the assembly version as major.minor.build, or an empty string when there is none.
        string version = v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
        ThemedDialog.AskWithLink(owner, "Orbit Launcher",
            $"Version {version}\n\nA small portable launcher for the apps on your drive.\n" +
            $"Made by welrevik ({WebsiteUrl.Replace("https://", "")}).\n\n" +
            $"Running from: {Store.BaseDir}\nSettings file: {Store.FileName}\n\n" +
            $"If Orbit Launcher is useful to you, you can buy me a coffee.\n{SupportLine}",
            "☕  Buy me a coffee", () => Launcher.OpenUrl(CoffeeUrl), "OK");
    }

    /// <summary> The number of apps it found, or 0 when there is no PStart.xml or it cannot be read.</summary>
    private int ImportPStartOnFirstRun()
    {
        // Only looks for the file in the program's own folder.
        string path = Path.Combine(Store.BaseDir, "PStart.xml");
        if (!File.Exists(path)) return 0;
        try
        {
            var items = PStartImporter.Load(path);
            // If Load throws, this line is never reached and the list stays as it was.
            Store.Items.Clear();
            Store.Items.AddRange(items);
            // This count is the number that the welcome message reports.
            return LaunchItem.CountApps(items);
        }
        catch { return 0; }
    }

    /// <summary> A null path asks which file instead of using one already known.</summary>
    public void ImportPStart(IWin32Window? owner, string? path = null)
    {
        // With no path given, a file dialog asks for one. Cancelling it changes nothing.
        if (path is null)
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Import a PStart list",
                Filter = "PStart list (PStart.xml)|PStart.xml;*.xml|All files|*.*",
                InitialDirectory = Store.BaseDir,
            };
            if (dialog.ShowDialog(owner) != DialogResult.OK) return;
            path = dialog.FileName;
        }

        List<LaunchItem> imported;
        // A read error is reported and the list is left unchanged.
        try { imported = PStartImporter.Load(path); }
        catch (Exception ex) { ThemedDialog.Info(owner, "Couldn't import", $"{Path.GetFileName(path)} couldn't be read.\n\n{ex.Message}"); return; }

        int count = LaunchItem.CountApps(imported);
        // 0 means replace. With an empty list no question is asked, so the imported items simply
        // become the list.
        int choice = 0;
        if (Store.Items.Count > 0)
        {
            choice = ThemedDialog.Ask(owner, "Import PStart list",
                $"Found {count} items in {Path.GetFileName(path)}.\n\n" +
                "Replace your current list with them, or add them at the end? " +
                "A backup of your current list is made first either way.",
                "Replace", "Add at the end", "Cancel");
            // A negative result (the question was closed) or index 2 (Cancel) stops here.
            if (choice is < 0 or 2) return;
        }

        // The backup is taken after the choice is made and before the list changes. Declining to
        // continue without one stops the import.
        if (!SafetyBackup(owner)) return;
        if (choice == 0) Store.Items.Clear();
        Store.Items.AddRange(imported);
        Store.Save();
        // Saves before reloading the panel, so the panel shows what was written.
        _panel.ReloadItems();
        ThemedDialog.Info(owner, "Import finished", $"Imported {count} items. PStart.xml itself was not changed.");
    }

    /// <summary>Finds programs on the drive (FindAppsForm.cs) and adds only the ones that are picked.</summary>
    public void FindApps(IWin32Window? owner)
    {
        (List<LaunchItem> Picked, bool InAGroup)? picked;
        // The result is null when the window is cancelled, and the method then returns.
        using (var dialog = new FindAppsForm()) { dialog.ShowModal(owner); picked = dialog.Result; }
        if (picked is not { } choice) return;

        if (!SafetyBackup(owner)) return;

        // With InAGroup set, the picks go into one new "Found apps" group at the end. Otherwise
        // they are appended one by one.
        LaunchItem? group = null;
        if (choice.InAGroup)
        {
            group = LaunchItem.NewGroup("Found apps");
            group.Children.AddRange(choice.Picked);
            Store.Items.Add(group);
        }
        else Store.Items.AddRange(choice.Picked);

        Store.Save();
        _panel.ReloadItems();
        _panel.ShowPanel();
        // Selects the new group, or the last program that was added.
        _panel.Select(group ?? choice.Picked[^1]);
        // The panel is the owner here because it was just shown.
        ThemedDialog.Info(_panel, "Apps added",
            $"Added {choice.Picked.Count} program{(choice.Picked.Count == 1 ? "" : "s")}" +
            $"{(group is null ? " to the end of your list." : " to the group “Found apps”.")}\n\n" +
            "Drag them into the order you like, or press F2 to rename one.");
    }

    /// <summary>
    /// Shows the drive backup window, or brings the one that is already open to the front rather than opening a second.
    /// </summary>
    public void BackUpDrive(IWin32Window? owner)
    {
        // A minimised window is restored before it is activated.
        if (_driveBackup is { IsDisposed: false } open)
        {
            if (open.WindowState == FormWindowState.Minimized) open.WindowState = FormWindowState.Normal;
            open.Activate();
            return;
        }

        // The window is modeless with its own taskbar button, so the launcher stays usable while
        // it runs.
        var window = new DriveBackupForm
        {
            StartPosition = FormStartPosition.CenterScreen,
            ShowInTaskbar = true,
        };
        // The field is cleared only if it still refers to this window, so an older window that
        // closes late cannot clear a newer one.
        window.FormClosed += (_, _) => { if (ReferenceEquals(_driveBackup, window)) _driveBackup = null; };
        _driveBackup = window;
        window.Show();
    }

    /// <summary>
    /// True when no drive backup is running. When one is, the window is brought up and says what
    /// it is waiting for, instead of the drive being given away underneath it.
    /// </summary>
    private bool DriveBackupAllowsLeaving(bool thenExit)
    {
        var window = _driveBackup;
        // With no window, or one already disposed, leaving is allowed.
        if (window is null || window.IsDisposed) return true;
        if (!window.IsRunning) { window.Close(); return true; } // It has finished.

        // Raises the running backup window so the message below appears over it.
        BackUpDrive(null);
        // thenExit is false for eject. The user is told to wait, and false is returned.
        if (!thenExit)
        {
            ThemedDialog.Info(window, "A drive backup is running", "Wait for it to finish, or stop it, before ejecting the drive.");
            return false;
        }
        // When exiting, the user is asked to stop the backup. Declining returns false and the app
        // keeps running.
        if (!ThemedDialog.ConfirmRisky(window, "A drive backup is running", "Stop the backup and exit Orbit Launcher? The unfinished backup is deleted.", "Stop and exit")) return false;

        // Stopping is not instant, so Orbit Launcher exits once the backup window has closed.
        window.FormClosed += (_, _) => _panel.BeginInvoke(() => Exit(force: false));
        // Returns false because the exit happens later. On close, the handler at FormClosed clears
        // _driveBackup first, then the queued Exit finds no window and goes ahead.
        window.StopThenClose();
        return false;
    }

    /// <summary>Replaces the current settings and list with a chosen backup, after backing up the current ones.</summary>
    public bool RestoreBackup(IWin32Window? owner)
    {
        // Only a custom backups folder is checked for existence here. For example, one on a drive
        // that is not plugged in gets this message.
        if (!Store.UsesDefaultBackupDir && !Directory.Exists(Store.BackupDir))
        {
            ThemedDialog.Info(owner, "Backups folder not found", $"The backups folder isn't available on this PC:\n{Store.BackupDir}\n\nYou can choose another one in Settings.");
            return false;
        }
        // With no backups listed, the file dialog is never opened.
        if (Store.ListBackups().Count == 0)
        {
            ThemedDialog.Info(owner, "No backups yet", "Click “Back up now” to make one.");
            return false;
        }

        using var dialog = new OpenFileDialog
        {
            Title = "Choose a backup to restore",
            Filter = "Orbit Launcher backups|OrbitLauncher *.json|All files|*.*",
            InitialDirectory = Store.BackupDir,
        };
        if (dialog.ShowDialog(owner) != DialogResult.OK) return false;

        // The user confirms before the safety backup runs, so declining changes nothing.
        if (!ThemedDialog.Confirm(owner, "Restore backup", $"Replace your current settings and list with “{Path.GetFileName(dialog.FileName)}”?\n\nYour current settings are backed up first.", "Restore")) return false;

        // If restoring throws, the safety backup just taken is kept and the error is shown. The chosen
        // backup is read first, since the safety backup's pruning may delete it when it's the oldest kept.
        try
        {
            string chosen = File.ReadAllText(dialog.FileName);
            if (!SafetyBackup(owner)) return false;
            Store.Restore(chosen);
        }
        catch (Exception ex) { ThemedDialog.Info(owner, "Couldn't restore", ex.Message); return false; }

        // Re-applies the restored theme, hot key and panel settings. The hot key result is not
        // used here.
        ApplySettings();
        _panel.ReloadItems();
        // True tells the caller that the list and settings were replaced.
        return true;
    }

    /// <summary>
    /// Writes a backup to <paramref name="folderSetting"/>, and sends it to OneDrive when asked to and signed in.
    /// </summary>
    public async Task BackUpNow(Control? owner, string folderSetting, bool toOneDrive, Action<string>? sending = null)
    {
        // Saves first, so the backup contains the current state.
        Store.Save();
        // manual: true marks the backup as asked for by name.
        string? path = Store.HasFileToBackUp ? Store.BackupTo(folderSetting, manual: true) : null;
        if (path is null)
        {
            // Shows the store's last error, or a fallback text when there was no file to back up.
            ThemedDialog.Info(owner, "Couldn't make a backup", Store.LastBackupError ?? $"{Store.FileName} couldn't be saved, so there is nothing to back up yet.");
            return;
        }

        string message = $"Your list and settings were backed up to:\n{path}\n\nBackups you make this way are never deleted automatically.";
        bool sent = false;
        // Uploads only when the caller asked for it and OneDrive is signed in.
        if (toOneDrive && OneDrive.IsSignedIn)
        {
            var cursor = owner?.Cursor;
            if (owner is not null) owner.Cursor = Cursors.WaitCursor;
            sending?.Invoke("Sending…"); // Lets the caller show that the upload has started.
            // SendNow gives null on success, or the reason text on failure.
            string? failure = await ListBackupsToOneDrive.SendNow(path);
            // The cursor is restored only if the owner still exists after the upload.
            if (owner is not null && !owner.IsDisposed) owner.Cursor = cursor;
            sent = failure is null;
            message += sent
                ? "\n\nIt was also sent to OneDrive, in Apps › Orbit Launcher in your OneDrive."
                : $"\n\nIt wasn't sent to OneDrive: {failure}";
        }
        else if (OneDrive.IsSignedIn)
            message += "\n\nIt wasn't sent to OneDrive, because “Send backups of your list” is off (Settings > OneDrive).";

        // The form may have been closed during the upload; then the message shows on its own.
        if (owner is { IsDisposed: true }) owner = null;
        // The "not sent" title is used only when an upload was asked for, was possible, and
        // failed.
        ThemedDialog.Info(owner, sent || !toOneDrive || !OneDrive.IsSignedIn ? "Backup made" : "Backup made, but not sent",
            message);
    }

    /// <summary>Backs up the current list before the list itself is changed. Only asks when it cannot.</summary>
    private static bool SafetyBackup(IWin32Window? owner)
    {
        // Returns true without asking when there is no file to back up yet, or when the backup
        // gave a path.
        if (!Store.HasFileToBackUp || Store.BackupNow(manual: false) is not null) return true;
        // Otherwise the user decides whether the change goes ahead without a backup.
        return ThemedDialog.Confirm(owner, "Couldn't make a backup",
            $"Orbit Launcher couldn't back up your current list first.\n\n{Store.LastBackupError}\n\nContinue anyway, without a backup?",
            "Continue without a backup");
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Colour scheme and accent only.
        if (e.Category != UserPreferenceCategory.Color && e.Category != UserPreferenceCategory.General) return;
        // Only matters when the chosen theme follows Windows' own colours.
        if (!Theme.FollowsWindows(Store.Settings.Theme)) return;

        // Goes through the panel's own thread: pushing the palette to every form is not something a
        // Windows broadcast can safely do from an arbitrary thread.
        _panel.BeginInvoke(() => Theme.Use(Store.Settings.Theme));
    }

    /// <summary>
    /// Closes the open dialogs, trying for up to about five seconds, and then exits.
    /// </summary>
    private void ExitAfterClosingDialogs()
    {
        // Ticks every 100 ms, for up to 50 tries, which is about five seconds.
        int tries = 0;
        var wait = new System.Windows.Forms.Timer { Interval = 100 };
        wait.Tick += (_, _) =>
        {
            var open = Application.OpenForms.Cast<Form>().Where(f => f != _panel && f.Modal).ToList();
            // Each tick sets Abort on every open modal form except the panel. For example, a
            // dialog that closes after the first tick is gone on the second, and the app exits
            // after about 200 ms.
            if (open.Count > 0 && ++tries <= 50)
            {
                foreach (var f in open) f.DialogResult = DialogResult.Abort; // Ends the modal loop they are in.
                return;
            }
            // When no dialogs remain, or after the 50th try, the timer is disposed and the app
            // exits anyway.
            wait.Dispose();
            Exit(force: true);
        };
        wait.Start();
    }

    /// <summary>
    /// The public, non-forced exit used by the tray menu. It gives way to open dialogs and to a
    /// running drive backup.
    /// </summary>
    public void Exit() => Exit(force: false);

    private void Exit(bool force)
    {
        // A second call, such as one queued from the drive backup window, is ignored.
        if (_exiting) return;
        if (!force && BringDialogToFront()) return; // A message box is open. The app does not go away under it.
        if (force) _driveBackup?.StopForExit();     // The eject path. Its own confirmation asked first.
        else if (!DriveBackupAllowsLeaving(true)) return; // A running drive backup has to be stopped first.
        // Set before teardown, so update code that finishes later shows nothing.
        _exiting = true;
        // The window bounds and the list are saved before anything is disposed.
        _panel.RememberBounds();
        Store.Save();
        // SystemEvents is static, so the handler is removed explicitly.
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        _updateTimer.Dispose();
        _backupTimer.Dispose();
        _hotkey.Dispose();
        // Hiding the icon before disposing it takes it out of the tray straight away.
        _tray.Visible = false;
        _tray.Dispose();
        _trayMenu.Dispose();
        _panel.Dispose();
        // Ends the message loop that runs this application context.
        ExitThread();
    }
}

/*
 * Shows the saved launch items in a searchable list, with a header, a search box and a footer, and
 * changes Store.Items directly. Most edits save through Store.Save, then rebuild or reselect the
 * list and refresh the footer. ShowPanel and HidePanel restore and remember the window bounds,
 * rescaled when the DPI has changed. Minimizing and the close button are turned into hiding, or
 * into exiting. Keyboard shortcuts and three menus lead to the same actions. InsertTarget decides
 * where new entries go, and InsideSet keeps groups, sets and separators out of launch sets.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OrbitLauncher;

// The pop-up panel: a small window showing everything you added.
sealed class PanelForm : ThemedForm
{
    /// <summary>
    /// The owning tray app, used for exit, settings, import, backup, update, about and eject
    /// actions.
    /// </summary>
    readonly TrayApp _app;
    /// <summary>
    /// Shows Store.Items. Its selection decides what the run, edit, remove and move actions apply
    /// to and where new items are inserted.
    /// </summary>
    readonly ItemListView _list = new();
    readonly ThemedTextBox _search = new();
    readonly FooterBar _footer = new();
    readonly ThemedButton _addButton = new("", ButtonKind.Ghost) { Glyph = "\uE710" };
    readonly ThemedButton _moreButton = new("", ButtonKind.Ghost) { Glyph = "\uE712" };
    /// <summary>
    /// One context menu shared by the item menu, the add menu and the more menu. Each clears it
    /// with Menus.Clear before refilling it.
    /// </summary>
    readonly ContextMenuStrip _menu = new();

    public PanelForm(TrayApp app)
    {
        _app = app;

        AutoPosition = false;      // the panel remembers where you put it
        Text = "Orbit Launcher";
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        // Scaled through S, so the minimum is the same physical size at any display scale.
        MinimumSize = new Size(S(240), S(320));
        ShowInTaskbar = true;

        Menus.Prepare(_menu);

        // Title bar with add / more buttons.
        var header = new Panel { Dock = DockStyle.Top, Height = S(50) };
        var title = new ThemedLabel("Orbit Launcher", LabelKind.Title) { Location = new Point(S(16), S(15)) };
        // Both buttons get one size, and the header's Layout handler positions them from the right
        // edge.
        _moreButton.Size = _addButton.Size = new Size(S(34), S(30));
        _addButton.AccessibleName = "Add";
        _moreButton.AccessibleName = "More";
        header.Controls.Add(title);
        header.Controls.Add(_addButton);
        header.Controls.Add(_moreButton);
        // Runs on every header layout, so the buttons stay right-aligned as the panel is resized.
        // At scale 1.0 with a header 320 wide, More goes to x = 320 - 12 - 34 = 274 and Add to x =
        // 274 - 2 - 34 = 238.
        header.Layout += (_, _) =>
        {
            _moreButton.Location = new Point(header.Width - S(12) - _moreButton.Width, S(11));
            _addButton.Location = new Point(_moreButton.Left - S(2) - _addButton.Width, S(11));
        };

        // Search box.
        var searchBox = new Panel { Dock = DockStyle.Top, Height = S(46), Padding = new Padding(S(12), S(2), S(12), S(10)) };
        _search.Dock = DockStyle.Fill;
        _search.PlaceholderText = "Search   (Ctrl+F)";
        searchBox.Controls.Add(_search);

        _footer.Dock = DockStyle.Bottom;
        _footer.Height = S(28);

        _list.Dock = DockStyle.Fill;

        // Add in reverse dock order so the list fills what is left between header, search and footer.
        Controls.Add(_list);
        Controls.Add(_footer);
        Controls.Add(searchBox);
        Controls.Add(header);

        // Each change sets the list filter to the whole current text.
        _search.TextChanged += (_, _) => _list.Filter = _search.Text;
        _search.Box.KeyDown += OnSearchKeyDown;

        // Activating a row always runs it normally. Running as administrator is only reached
        // through Ctrl+Shift+Enter or the item menu.
        _list.ItemActivated += (_, item) => RunItem(item, asAdmin: false);
        _list.SelectionChanged += (_, _) => UpdateFooter();
        _list.MenuRequested += (_, pt) => ShowItemMenu(_list, pt);
        // Dropped paths go into the list and position the list reports, without the details
        // dialog, even when a single file is dropped.
        _list.FilesDropped += (_, e) => AddPaths(e.Paths, e.Owner, e.Index, askDetails: false);
        // Changes the list makes to the items itself are saved at once.
        _list.ListChanged += (_, _) => Store.Save();
        // Typing while the list has focus moves focus to the search box and appends the character,
        // so a search starts without clicking the box first.
        _list.TypeToSearch += (_, ch) =>
        {
            _search.Box.Focus();
            _search.Box.AppendText(ch.ToString());
        };

        _addButton.Click += (_, _) => ShowAddMenu();
        _moreButton.Click += (_, _) => ShowMoreMenu();

        // Items are bound first, then ApplySettings sets the click mode and icon size and rebuilds
        // the list from them.
        ReloadItems();
        ApplySettings();
    }

    // ------------------------------------------------------------------ Show / hide

    public void ShowPanel()
    {
        // Refresh icons once before showing, so the rows show current icons.
        IconCache.Refresh();

        var settings = Store.Settings;
        // Saved or default bounds are used only when the panel is hidden. A panel that is already
        // visible keeps its place.
        if (!Visible)
        {
            // Saved bounds win when they have a positive width and height. Otherwise a 320 × 640
            // panel, scaled, is placed by WindowFit.DefaultPanel.
            var bounds = SavedBounds(settings.PanelBounds) is { Width: > 0, Height: > 0 } saved
                ? saved
                : WindowFit.DefaultPanel(new Size(S(320), S(640)));
            Bounds = WindowFit.Fit(bounds);   // set before Show, so the one show lands
            Show();
        }
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Bounds = WindowFit.Fit(Bounds);   // resolution changed since it was last shown

        // Stay-on-top is applied on each show. ApplySettings sets TopMost only while the panel is
        // visible.
        TopMost = settings.StayOnTop;
        Activate();
        // Both Activate and the native call are used to bring the window to the front.
        Native.SetForegroundWindow(Handle);
        // Focus lands in the search box with its old text selected, so typing replaces the
        // previous query.
        _search.Box.Focus();
        _search.Box.SelectAll();
        _list.Invalidate();    // repaint with the freshly re-fetched icons
    }

    public void HidePanel()
    {
        // RememberBounds returns early when the form is not visible, so it must run before Hide or
        // the position would be lost.
        RememberBounds();
        Hide();
        // Saves after the bounds are stored, so the position persists.
        Store.Save();
    }

    public void TogglePanel()
    {
        // Hides only a panel that is visible, not minimized and active. A panel that is minimized
        // or behind other windows is brought forward instead.
        if (Visible && WindowState != FormWindowState.Minimized && Form.ActiveForm == this)
            HidePanel();
        else
            ShowPanel();
    }

    /// <summary>The current DPI, derived from Ui.Scale. 96 dpi is 1.0 in the sizes above.</summary>
    static int CurrentDpi => (int)Math.Round(96f * Ui.Scale);

    /// The saved bounds, scaled so the window keeps its relative size when
    /// moved to a screen at a different scale. Nothing when none are saved.
    static Rectangle? SavedBounds(WindowBounds? saved)
    {
        // Null when no bounds were saved.
        if (saved is not { } b) return null;
        var rect = b.ToRectangle();
        // Bounds saved without a DPI, or at the current DPI, are used unchanged. Otherwise only
        // the size is scaled and the position is kept. For example, 320 × 640 saved at 96 dpi, now
        // at 144 dpi: f = 1.5, giving 480 × 960.
        if (b.Dpi > 0 && b.Dpi != CurrentDpi)
        {
            double f = (double)CurrentDpi / b.Dpi;
            rect.Size = new Size((int)Math.Round(rect.Width * f), (int)Math.Round(rect.Height * f));
        }
        return rect;
    }

    /// <summary>Stores the current size and position in settings, so the panel
    /// appears in the same place next time. Persisted by the caller.</summary>
    public void RememberBounds()
    {
        // Nothing is stored while the panel is hidden.
        if (!Visible) return;
        // When the panel is minimized or maximized, RestoreBounds gives its normal-state
        // rectangle, and that is what gets kept.
        var rect = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        if (rect.Width > 0 && rect.Height > 0)
        {
            var bounds = WindowBounds.From(rect);
            // The DPI is saved with the rectangle so SavedBounds can rescale it later.
            bounds.Dpi = CurrentDpi;
            Store.Settings.PanelBounds = bounds;
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Reacts only to a visible panel becoming minimized.
        if (WindowState != FormWindowState.Minimized || !Visible) return;
        // Hide instead of staying minimized, so only the tray icon represents the app.
        BeginInvoke(new Action(() =>
        {
            // Runs after the resize handling has finished. Once the state is back to Normal and
            // the form is hidden, the early return above ignores the resize this causes, and the
            // next show starts in the normal state. The bounds are kept first, as in HidePanel.
            RememberBounds();
            Hide();
            WindowState = FormWindowState.Normal;
            Store.Save();
        }));
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (!Visible) MemoryTrim.Schedule();   // hidden to the tray: release the rest
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The close button cancels the close. Depending on the CloseButton setting, it then exits
        // the app on a later message or just hides the panel.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            if (Store.Settings.CloseButton == CloseAction.Exit)
                BeginInvoke(new Action(_app.Exit));
            else
                HidePanel();
            return;
        }
        // Any other close reason goes ahead, after saving the bounds and the store.
        RememberBounds();
        Store.Save();
        base.OnFormClosing(e);
    }

    // ------------------------------------------------------------------ State

    public void ApplySettings()
    {
        var s = Store.Settings;
        // Stay-on-top takes effect only while the panel is visible. ShowPanel applies it when the
        // panel is shown.
        TopMost = Visible && s.StayOnTop;
        _list.SingleClick = s.SingleClickRun;
        _list.LargeIcons = s.LargeIcons;
        // Rebuilds so the new click mode and icon size take effect.
        _list.Rebuild();
        UpdateFooter();
    }

    /// <summary>Selects the given item in the list.</summary>
    public void Select(LaunchItem item) => _list.SelectItem(item);

    public void ReloadItems()
    {
        // Points the list at the current Store.Items.
        _list.SetItems(Store.Items);
        UpdateFooter();
    }

    // ------------------------------------------------------------------ Keyboard

    void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            // Enter runs the selection only when it is an app or a launch set. Groups and
            // separators are ignored. Alt+Enter is left out here.
            case Keys.Enter when !e.Alt:
                if (_list.SelectedItem is { } item && (item.IsApp || item.IsSet))
                    RunItem(item, e.Control && e.Shift && item.IsApp);
                // Stops the text box from acting on the Enter itself.
                e.Handled = e.SuppressKeyPress = true;
                break;
            case Keys.Down:                       // move from the box into the list
                _list.Focus();
                // Down with nothing selected selects the row nearest index 0.
                if (_list.SelectedItem is null) _list.SelectNear(0);
                e.Handled = e.SuppressKeyPress = true;
                break;
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // These shortcuts are checked before the focused control handles the key, so they work
        // from both the search box and the list.
        switch (keyData)
        {
            case Keys.Control | Keys.F:
                _search.Box.Focus();
                _search.Box.SelectAll();
                return true;

            case Keys.Escape:
                // The first Escape clears a search. Escape with an empty box hides the panel.
                if (_search.Text.Length > 0)
                {
                    _search.Text = "";
                    _search.Box.Focus();
                }
                else HidePanel();
                return true;

            case Keys.F2 or (Keys.Alt | Keys.Enter):
                EditSelected();
                return true;

            case Keys.Control | Keys.Shift | Keys.Enter:
                // Only apps run as administrator. The key is consumed either way.
                if (_list.SelectedItem is { IsApp: true } adminItem) RunItem(adminItem, true);
                return true;

            case Keys.Control | Keys.N:
                AddFiles();
                return true;

            case Keys.Control | Keys.G:
                AddGroup();
                return true;
        }

        // These keys only act on the list while it has focus.
        if (_list.Focused)
        {
            switch (keyData)
            {
                // Limited to list focus so that Delete and Ctrl+Up/Down keep their editing meaning
                // in the search box.
                case Keys.Delete:
                    RemoveSelected();
                    return true;
                case Keys.Control | Keys.Up:
                    MoveSelected(-1);
                    return true;
                case Keys.Control | Keys.Down:
                    MoveSelected(1);
                    return true;
            }
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ------------------------------------------------------------------ Menus

    void ShowItemMenu(Control source, Point at)
    {
        // The menu is rebuilt from the current selection each time. Entries that do not apply are
        // disabled rather than left out, and the add and separator entries are shared with the add
        // menu.
        var sel = _list.SelectedItem;
        bool isApp = sel is { IsApp: true };
        // Only checked for apps. Folders are never offered running as administrator.
        bool isFolder = isApp && Launcher.IsFolder(sel!);
        // Moving needs a selection and an unfiltered list, because filtered rows do not show the
        // real order.
        bool canMove = sel is not null && !_list.IsFiltering;

        Menus.Clear(_menu.Items);
        // A set gets "Run all", enabled when it holds at least one app. Anything else gets "Run",
        // enabled only for apps.
        if (sel is { IsSet: true })
            _menu.Items.Add(Menus.Item("Run all", () => RunItem(sel, false),
                sel.Children.Any(c => c.IsApp), "Enter", true));
        else
            _menu.Items.Add(Menus.Item("Run", () => RunItem(sel!, false), isApp, "Enter", true));
        // Groups also offer running every app inside them, counted through LaunchItem.AllApps and
        // disabled when there are none.
        if (sel is { IsGroup: true })
        {
            int count = LaunchItem.AllApps(sel.Children).Count();
            _menu.Items.Add(Menus.Item($"Run everything in “{sel.DisplayName}”",
                () => RunGroup(sel),
                count > 0));
        }
        // The short-circuit means sel is an app, and not null, before its resolved path is
        // checked.
        bool canAdmin = isApp && !isFolder && Launcher.CanRunAsAdmin(Launcher.Resolve(sel!.Path));
        _menu.Items.Add(Menus.Item("Run as administrator", () => RunItem(sel!, true), canAdmin, "Ctrl+Shift+Enter"));
        _menu.Items.Add(Menus.Item("Open containing folder", () => Launcher.OpenContainingFolder(sel!, this), isApp));
        _menu.Items.Add(new ToolStripSeparator());

        AddAddItems(_menu.Items);

        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(Menus.Item("Edit…", EditSelected, sel is not null && !sel.IsSeparator, "F2"));
        _menu.Items.Add(Menus.Item("Remove", RemoveSelected, sel is not null, "Del"));
        _menu.Items.Add(Menus.Item("Move up", () => MoveSelected(-1), canMove, "Ctrl+Up"));
        _menu.Items.Add(Menus.Item("Move down", () => MoveSelected(1), canMove, "Ctrl+Down"));

        _menu.Items.Add(new ToolStripSeparator());
        if (sel is { IsGroup: true })
            _menu.Items.Add(Menus.Item("Sort “" + sel.DisplayName + "” A–Z",
                () => SortList(sel.Children), !_list.IsFiltering));
        // The sort entry targets the list holding the selection, or the top level when nothing is
        // selected. ContainerOf finds the item owning that list, so that lists inside a set are
        // not offered sorting.
        var owner = _list.SelectedLocation?.List ?? Store.Items;
        var parent = LaunchItem.ContainerOf(Store.Items, owner);
        if (parent is not { IsSet: true })   // launch sets run in order: no sorting
            _menu.Items.Add(Menus.Item(owner == Store.Items ? "Sort list A–Z" : "Sort this group A–Z",
                () => SortList(owner), !_list.IsFiltering));

        _menu.Show(source, at);
    }

    void AddAddItems(ToolStripItemCollection items)
    {
        items.Add(Menus.Item("Add program or file…", AddFiles, true, "Ctrl+N"));
        items.Add(Menus.Item("Add folder…", AddFolder));
        // While the selection is a set or sits inside one, groups, sets and separators are
        // disabled, so a set only receives programs, files and folders.
        bool nested = InsideSet;
        items.Add(Menus.Item("Add group…", AddGroup, !nested, "Ctrl+G"));
        // The launch set entry appears only when the LaunchSets setting is on.
        if (Store.Settings.LaunchSets)
            items.Add(Menus.Item("Add launch set…", AddSet, !nested));
        items.Add(Menus.Item("Add separator", AddSeparator, !nested));
    }

    void ShowAddMenu()
    {
        Menus.Clear(_menu.Items);
        AddAddItems(_menu.Items);
        // Drops the menu just below the button, 2 scaled pixels under it.
        _menu.Show(_addButton, new Point(0, _addButton.Height + S(2)));
    }

    void ShowMoreMenu()
    {
        Menus.Clear(_menu.Items);
        _menu.Items.Add(Menus.Item("Settings…", () => _app.ShowSettings()));
        _menu.Items.Add(Menus.Item("Find my apps…", () => _app.FindApps(this)));
        _menu.Items.Add(Menus.Item("Import PStart.xml…", () => _app.ImportPStart(this, null)));
        // With per-PC items on, this toggles whether other PCs' items are listed and rebuilds. The
        // check mark shows the state when the menu opened.
        if (Store.Settings.PerPcItems)
        {
            var showOthers = Menus.Item("Show items for other PCs", () =>
            {
                _list.ShowOtherPcs = !_list.ShowOtherPcs;
                _list.Rebuild();
            });
            showOthers.Checked = _list.ShowOtherPcs;
            _menu.Items.Add(showOthers);
        }
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(Menus.Item("Open Orbit Launcher's folder", () => Launcher.OpenFolder(Store.BaseDir, this, false)));
        // Passes the configured backup folder and options to the app's backup routine.
        _menu.Items.Add(Menus.Item("Back up now", async () => await _app.BackUpNow(this,
            Store.Settings.BackupFolder, Store.Settings.SendBackupsToOneDrive, null)));
        _menu.Items.Add(Menus.Item("Open backups folder", () => Launcher.OpenFolder(Store.BackupDir, this, Store.UsesDefaultBackupDir)));
        _menu.Items.Add(Menus.Item("Restore a backup…", () => _app.RestoreBackup(this)));
        _menu.Items.Add(Menus.Item("Back up drive…", () => _app.BackUpDrive(this)));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(Menus.Item("Check for updates…", () => _app.CheckForUpdatesNow(this)));
        var coffee = Menus.Item("Buy me a coffee", () => Launcher.OpenUrl(TrayApp.CoffeeUrl));
        coffee.ToolTipText = "Your support helps keep Orbit Launcher alive and pays for new updates.";
        _menu.Items.Add(coffee);
        _menu.Items.Add(Menus.Item("About Orbit Launcher", () => _app.ShowAbout(this)));
        // Offered only when TrayApp.EjectDrive has a value.
        if (TrayApp.EjectDrive is { } drive)
            _menu.Items.Add(Menus.Item($"Eject drive ({drive})", () => _app.Eject(this)));
        _menu.Items.Add(Menus.Item("Exit", _app.Exit));
        // The negative x lines up the menu's right edge with the button's right edge. For a
        // 34-wide button and a 200-wide menu, x = 34 - 200 = -166.
        _menu.Show(_moreButton,
            new Point(_moreButton.Width - _menu.PreferredSize.Width, _moreButton.Height + S(2)));
    }

    // ------------------------------------------------------------------ Actions

    void RunItem(LaunchItem item, bool asAdmin)
    {
        // When Launcher.Run reports failure, nothing is repainted and the panel stays open.
        if (!Launcher.Run(item, asAdmin, this)) return;
        _list.Invalidate();   // run count / recency changed
        UpdateFooter();
        // Hides after a successful run only when the AfterRun setting asks for it.
        if (Store.Settings.AfterRun == AfterRunAction.HidePanel)
            HidePanel();
    }

    void RunGroup(LaunchItem group)
    {
        // The apps are collected first so the confirmation can state their count, and an empty
        // group does nothing.
        var apps = LaunchItem.AllApps(group.Children).ToList();
        if (apps.Count == 0) return;
        if (!ThemedDialog.Confirm(this, "Run everything",
            $"Start all {apps.Count} item{(apps.Count == 1 ? "" : "s")} in “{group.DisplayName}”, one after another?\n\n" +
            "To start the same programs often, make a launch set: + > Add launch set…",
            "Run all")) return;
        // Called without awaiting, so the panel can repaint and hide while the items start.
        Launcher.RunAllAsync(apps, 1, group.DisplayName, this);
        _list.Invalidate();
        if (Store.Settings.AfterRun == AfterRunAction.HidePanel)
            HidePanel();
    }

    /// <summary>True when new items will be added to a launch set rather than
    /// being items of their own.</summary>
    bool InsideSet
    {
        get
        {
            // A selected set counts itself. Otherwise the owner of the list holding the selection
            // decides. With no selection, the result is false.
            var parent = _list.SelectedItem is { IsSet: true } set
                ? set
                : _list.SelectedLocation is { } l ? LaunchItem.ContainerOf(Store.Items, l.List) : null;
            return parent is { IsSet: true };
        }
    }

    // Where new items go: into the selected group or set, else at the selection.
    (List<LaunchItem> List, int Index) InsertTarget()
    {
        // A selected group or set receives new items at its end. Otherwise they go right after the
        // selection, so a selection at index 2 inserts at 3. With no selection, they go to the end
        // of the top level.
        if (_list.SelectedItem is { IsContainer: true } container)
            return (container.Children, container.Children.Count);
        if (_list.SelectedLocation is { Index: >= 0 } at)
            return (at.List, at.Index + 1);
        return (Store.Items, Store.Items.Count);
    }

    void Insert(IReadOnlyList<LaunchItem> items, List<LaunchItem> owner, int index)
    {
        // An empty batch changes nothing and saves nothing.
        if (items.Count == 0) return;
        // The clamp keeps the index valid. Index 5 into a list of 3 inserts at 3, and a negative
        // index inserts at 0.
        owner.InsertRange(Math.Clamp(index, 0, owner.Count), items);
        Store.Save();
        // Selects the last inserted item and moves focus to the list.
        _list.SelectItem(items[^1]);
        _list.Focus();
    }

    void AddFiles()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Add programs or files",
            Multiselect = true,
            Filter = "Programs and shortcuts|*.exe;*.lnk;*.bat;*.cmd;*.ps1;*.url;*.msc|All files|*.*",
            InitialDirectory = Store.BaseDir,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var (owner, index) = InsertTarget();
        // The details dialog opens only when exactly one file was picked. The target is read after
        // the dialog, from the selection at that time.
        AddPaths(dlg.FileNames, owner, index, askDetails: dlg.FileNames.Length == 1);
    }

    void AddFolder()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Choose a folder to add",
            UseDescriptionForTitle = true,
            InitialDirectory = Store.BaseDir,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var (owner, index) = InsertTarget();
        // A folder is added without the details dialog.
        AddPaths([dlg.SelectedPath], owner, index, askDetails: false);
    }

    void AddPaths(string[] paths, List<LaunchItem> owner, int index, bool askDetails)
    {
        var items = paths.Select(Launcher.ItemFromPath).ToList();
        // Cancelling the details dialog for a single new item adds nothing.
        if (askDetails && items.Count == 1 && !EditItemForm.Edit(this, items[0], isNew: true))
            return;
        Insert(items, owner, index);
    }

    void AddGroup()
    {
        // Repeats the menu's InsideSet check, because Ctrl+G reaches this method directly.
        if (InsideSet) return;
        var group = LaunchItem.NewGroup("New group");
        // The group is edited before a target is chosen. Cancelling adds nothing.
        if (!EditItemForm.Edit(this, group, isNew: true)) return;
        var (owner, index) = InsertTarget();
        Insert([group], owner, index);
    }

    void AddSet()
    {
        // Sets cannot be nested inside a set. The check also covers calls made without the menu.
        if (InsideSet) return;
        var set = LaunchItem.NewSet("New launch set");
        if (!EditItemForm.Edit(this, set, isNew: true)) return;
        var (owner, index) = InsertTarget();
        Insert([set], owner, index);
        // Shown after insertion, so the set is already in the list and saved.
        ThemedDialog.Info(this, "Launch set made",
            $"Now add the programs “{set.DisplayName}” should start: drag them onto it, or select it and click + > Add program or file…\n\nThey start from top to bottom. Double-click the set (or choose it in the tray menu) to start them all.");
    }

    void AddSeparator()
    {
        // Separators are not placed inside launch sets.
        if (InsideSet) return;
        var (owner, index) = InsertTarget();
        Insert([LaunchItem.NewSeparator()], owner, index);
    }

    void EditSelected()
    {
        var item = _list.SelectedItem;
        // Separators have nothing to edit, and nothing happens without a selection.
        if (item is null || item.IsSeparator) return;
        if (!EditItemForm.Edit(this, item, isNew: false)) return;
        // Saves and rebuilds only when the dialog was confirmed.
        Store.Save();
        _list.Rebuild();
        UpdateFooter();
    }

    void RemoveSelected()
    {
        // Needs both the selected item and the list and position holding it.
        if (_list.SelectedItem is not { } item || _list.SelectedLocation is not { } at) return;
        // Apps ask for confirmation here and containers ask below with their contents. Separators
        // are removed without asking.
        if (item.IsApp && !ThemedDialog.Confirm(this, "Remove item",
            $"Remove “{item.DisplayName}” from the list?\n\nOnly the list entry is removed. The file itself stays where it is.",
            "Remove"))
            return;
        if (item.IsContainer)
        {
            // A set counts all its direct children, while a group counts apps through CountApps.
            // For a group holding 3 apps, the dialog says "and the 3 items in it".
            int inside = item.IsSet ? item.Children.Count : LaunchItem.CountApps(item.Children);
            string what = item.IsSet ? "launch set" : "group";
            string detail = inside == 0 ? $"Remove the {what} “{item.DisplayName}”?"
                : $"Remove the {what} “{item.DisplayName}” and the {inside} item{(inside == 1 ? "" : "s")} in it?\n\nOnly list entries are removed. No files are deleted.";
            if (!ThemedDialog.Confirm(this, item.IsSet ? "Remove launch set" : "Remove group", detail, "Remove"))
                return;
        }
        // The row index is taken before removal, so the selection then moves to the neighbouring
        // row.
        int keepIndex = _list.SelectedRowIndex;
        at.List.Remove(item);
        Store.Save();
        _list.Rebuild();
        _list.SelectNear(keepIndex);
    }

    void MoveSelected(int delta)
    {
        if (_list.IsFiltering) return;   // the rows shown are not the order they sit in
        if (_list.SelectedItem is not { } item || _list.SelectedLocation is not { } at) return;
        // For example, with [A, B, H, C] where H is not shown, moving B down skips H and gives
        // target 3. Removing B gives [A, H, C], and inserting at 3 gives [A, H, C, B].
        int target = at.Index + delta;
        // Step over items that are not shown in the list.
        while (target >= 0 && target < at.List.Count && !_list.IsShown(at.List[target]))
            target += delta;
        // Nothing moves when only hidden items, or none, lie in that direction.
        if (target < 0 || target >= at.List.Count) return;
        var moving = at.List[at.Index];
        at.List.RemoveAt(at.Index);
        at.List.Insert(target, moving);
        Store.Save();
        // Reselects the moved item by reference, since its row has changed.
        _list.SelectItem(item);
    }

    void SortList(List<LaunchItem> list)
    {
        // Launcher.SortSections orders the list in place. It is then saved and the list is
        // rebuilt.
        Launcher.SortSections(list);
        Store.Save();
        _list.Rebuild();
    }

    void UpdateFooter()
    {
        // With no selection or a separator, the footer shows the app count across all items and
        // the drive letter.
        if (_list.SelectedItem is not { } item || item.IsSeparator)
        {
            int apps = LaunchItem.CountApps(Store.Items);
            _footer.SetText($"{apps} item{(apps == 1 ? "" : "s")}  ·  {Launcher.DriveLetter}");
            return;
        }
        if (item.IsGroup)
        {
            // A group shows its name and its app count from CountApps.
            int count = LaunchItem.CountApps(item.Children);
            _footer.SetText($"{item.DisplayName}  ·  {count} item{(count == 1 ? "" : "s")}");
            return;
        }
        if (item.IsSet)
        {
            // A set counts only its direct children that are apps. The gap text appears only for a
            // positive delay.
            int count = item.Children.Count(c => c.IsApp);
            string gap = item.DelaySeconds > 0 ? $", {item.DelaySeconds} s apart" : "";
            _footer.SetText($"Launch set  ·  starts {count} item{(count == 1 ? "" : "s")}{gap}");
            return;
        }

        // The path is resolved before the existence check. A missing target shows its resolved
        // path through SetText's second argument.
        string resolved = Launcher.Resolve(item.Path);
        if (!IconCache.Exists(resolved))
        {
            _footer.SetText("Not found: " + resolved, true);
            return;
        }

        // The run count appears only once positive. For example, a RunCount of 3 gives "path  ·
        // run 3×".
        string ran = item.RunCount > 0 ? $"  ·  run {item.RunCount}×" : "";
        _footer.SetText(item.Path + ran);
    }

    protected override void Dispose(bool disposing)
    {
        // The context menu is never added to Controls, so it is disposed here.
        if (disposing) _menu.Dispose();
        base.Dispose(disposing);
    }
}

/*
 * Builds a modal form for a shortcut, a launch set or a group. The constructor lays out controls
 * from top to bottom and adds only the fields that fit the item's kind. The browse buttons and
 * edits to the path keep a status line up to date, showing where the path resolves and whether
 * anything is there. SaveAndClose checks the PC choice, the path and the container name in that
 * order, returning to the form on the first failure. Only after every check passes does it write
 * the fields back into the same LaunchItem and close with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OrbitLauncher;

/// <summary>Adds or changes one row - a shortcut, a launch set, or a group.</summary>
internal sealed class EditItemForm : ThemedForm
{
    /// <returns>True if the item was saved.</returns>
    public static bool Edit(IWin32Window owner, LaunchItem item, bool isNew)
    {
        // The item passed in is changed in place, and only on Save; Cancel, Esc or closing the
        // window leaves it as it was.
        using var form = new EditItemForm(item, isNew);
        // Only SaveAndClose sets OK, so true means the item was written back.
        return form.ShowModal(owner) == DialogResult.OK;
    }

    private readonly LaunchItem _item;
    private readonly ThemedTextBox _name = new();
    private readonly ThemedTextBox _path = new();
    private readonly ThemedTextBox _args = new();
    private readonly ThemedTextBox _startIn = new();
    private readonly ThemedTextBox _description = new();
    private readonly ThemedToggle _admin = new();
    private readonly ThemedChoice _wait = new();
    private readonly CheckList _pcs = new();
    /// <summary>
    /// AutoSize is off so the status line keeps the field's width and long resolved paths end in an
    /// ellipsis instead of widening the form.
    /// </summary>
    private readonly ThemedLabel _pathInfo = new("", LabelKind.Muted) { AutoSize = false };

    /// <summary>The pauses offered for a launch set, shortest first.</summary>
    private static readonly int[] WaitChoices = { 0, 1, 2, 3, 5, 10, 20, 30 };

    private EditItemForm(LaunchItem item, bool isNew)
    {
        _item = item;
        // Group is tested before set, and set before app, so the first kind that matches picks the
        // title.
        Text = item.IsGroup
            ? isNew ? "New group" : "Edit group"
            : item.IsSet ? isNew ? "New launch set" : "Edit launch set"
            : isNew ? "Add item" : "Edit item";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        int pad = S(22);
        const int width = 470;
        // inner is the usable content width, the form width minus padding on both sides; y is the
        // running top edge for the next control and every block below advances it.
        int inner = S(width) - pad * 2;
        int y = S(18);

        Controls.Add(new ThemedLabel(Text, LabelKind.Title) { Location = new Point(pad, y) });
        y += S(40);

        _name.Text = item.Name ?? "";
        Field("Name", _name, null);

        if (item.IsSet)
        {
            _wait.Width = S(180);
            // The starting choice is the offered pause nearest the stored delay, and a tie keeps
            // the shorter one because OrderBy is stable: 7 seconds selects 5 (off by 2, against 3
            // for 10), and 4 seconds selects 3 over 5.
            _wait.SetItems(WaitChoices.Select(WaitText), WaitText(WaitChoices
                .OrderBy(w => Math.Abs(w - item.DelaySeconds)).First()));
            Field("Wait between programs", _wait, null);

            _description.Text = item.Description ?? "";
            Field("Description (optional)", _description, null);

            var setHint = new ThemedLabel(
                "A launch set starts the programs inside it from top to bottom. Add programs " +
                "by dragging them onto the set in the panel. A short wait helps programs that " +
                "take a moment to open.", LabelKind.Muted)
            { AutoSize = false, Location = new Point(pad, y) };
            // With AutoSize off, the height is measured by wrapping the text at the content width,
            // plus a small margin.
            var setSize = TextRenderer.MeasureText(setHint.Text, setHint.Font,
                new Size(inner, int.MaxValue), TextFormatFlags.WordBreak);
            setHint.Size = new Size(inner, setSize.Height + S(2));
            Controls.Add(setHint);
            y += setHint.Height + S(8);
        }

        if (item.IsApp)
        {
            var browse = new ThemedButton("Browse…", ButtonKind.Secondary) { Width = S(88) };
            browse.Click += (_, _) => BrowseFile();
            _path.Text = item.Path ?? "";
            _path.TextChanged += (_, _) => UpdatePathInfo();
            Field("Program, file, folder or web address", _path, browse);

            // Pulls the status line up into the gap the path field left below itself, so it sits
            // just under the box.
            y -= S(8);
            _pathInfo.Location = new Point(pad, y);
            _pathInfo.Size = new Size(inner, S(18));
            _pathInfo.AutoEllipsis = true;
            Controls.Add(_pathInfo);
            y += S(26);

            _args.Text = item.Arguments ?? "";
            Field("Command line options (optional)", _args, null);

            var startBrowse = new ThemedButton("Browse…", ButtonKind.Secondary) { Width = S(88) };
            startBrowse.Click += (_, _) => BrowseStartIn();
            _startIn.Text = item.StartIn ?? "";
            _startIn.PlaceholderText = "the program's own folder";
            Field("Start in (optional)", _startIn, startBrowse);

            _description.Text = item.Description ?? "";
            Field("Description (optional)", _description, null);

            _admin.Checked = item.RunAsAdmin;
            _admin.Location = new Point(pad - S(2), y);
            _admin.Width = S(42);
            Controls.Add(_admin);
            var adminLabel = new ThemedLabel("Always run as administrator", LabelKind.Normal)
                { Location = new Point(pad + S(50), y + S(4)) };
            // Clicking the label flips the toggle as if the toggle itself was clicked.
            adminLabel.Click += (_, _) => _admin.Checked = !_admin.Checked;
            Controls.Add(adminLabel);
            y += S(38);

            var hint = new ThemedLabel(
                "Paths on the same drive as Orbit Launcher are saved relative to it, so they " +
                "keep working when the drive letter changes. You can also type %pdrive% for " +
                "this drive (" + Launcher.DriveLetter + ").", LabelKind.Muted)
            { AutoSize = false, Location = new Point(pad, y) };
            var size = TextRenderer.MeasureText(hint.Text, hint.Font, new Size(inner, int.MaxValue),
                TextFormatFlags.WordBreak);
            hint.Size = new Size(inner, size.Height + S(2));
            Controls.Add(hint);
            y += hint.Height + S(8);

            // The path text was set before the TextChanged handler was attached, so the status
            // line is filled here once for the loaded path.
            UpdatePathInfo();
        }

        if (Store.Settings.PerPcItems && !item.IsSeparator)
        {
            Controls.Add(new ThemedLabel("Show on these PCs", LabelKind.Muted) { Location = new Point(pad, y) });
            y += S(20);
            // Known PCs are joined with any names already stored on the item, so a PC no longer in
            // the settings can still be ticked or unticked. This PC is put first, and Distinct
            // ignores case and keeps the first copy, so this PC heads the list.
            var pcs = (Store.Settings.Pcs ?? new List<KnownPc>()).Select(p => p.Name)
                .Concat(item.OnlyOn ?? new List<string>())
                .Prepend(Launcher.ThisPc)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Everything selected (including nothing recorded at all) is one simple question.
            bool everyPc = item.OnlyOn is not { Count: > 0 };

            // Tag carries the raw PC name that gets saved, while Text shows the friendlier name
            // from Launcher.PcName.
            _pcs.SetEntries(pcs.Select(n => new CheckList.Entry
            {
                Text = Launcher.PcName(n),
                Detail = n.Equals(Launcher.ThisPc, StringComparison.OrdinalIgnoreCase)
                    ? n + "  (this PC)" : n,
                Checked = everyPc || item.OnlyOn.Contains(n, StringComparer.OrdinalIgnoreCase),
                Tag = n,
            }));
            _pcs.Location = new Point(pad, y);
            // The list gets 44 per row plus 10, capped at 150 (before scaling): two PCs give 98,
            // and four would give 186 but stop at 150 and scroll.
            _pcs.Size = new Size(inner, Math.Min(S(44) * pcs.Count + S(10), S(150)));
            Controls.Add(_pcs);
            y = _pcs.Bottom + S(6);

            var pcHint = new ThemedLabel(
                "Untick a PC to hide this item there. With every PC ticked, it also shows on " +
                "PCs Orbit hasn't seen yet.", LabelKind.Muted)
            { AutoSize = false, Location = new Point(pad, y) };
            var pcSize = TextRenderer.MeasureText(pcHint.Text, pcHint.Font,
                new Size(inner, int.MaxValue), TextFormatFlags.WordBreak);
            pcHint.Size = new Size(inner, pcSize.Height + S(2));
            Controls.Add(pcHint);
            y += pcHint.Height + S(8);
        }

        y += S(12);
        var save = new ThemedButton("Save", ButtonKind.Primary);
        var cancel = new ThemedButton("Cancel", ButtonKind.Secondary);
        // Cancel sits against the right padding and Save sits 8 to its left, both on the same row.
        cancel.Location = new Point(S(width) - pad - cancel.Width, y);
        save.Location = new Point(cancel.Left - S(8) - save.Width, y);
        save.Click += (_, _) => SaveAndClose();
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        Controls.Add(save);
        Controls.Add(cancel);

        // Enter presses Save and Esc presses Cancel.
        AcceptButton = save;
        CancelButton = cancel;
        ClientSize = new Size(S(width), y + save.Height + S(20));

        // Captures pad, inner and y. It puts a muted caption above the control and narrows the
        // control to leave room for an optional side button plus an 8 gap at the right edge. Then
        // it moves y past the control and a 12 gap.
        void Field(string label, Control control, Control? side)
        {
            Controls.Add(new ThemedLabel(label, LabelKind.Muted) { Location = new Point(pad, y) });
            y += S(20);
            control.Location = new Point(pad, y);
            control.Width = side == null ? inner : inner - side.Width - S(8);
            Controls.Add(control);
            if (side != null)
            {
                side.Location = new Point(pad + inner - side.Width, y);
                Controls.Add(side);
            }
            y += control.Height + S(12);
        }
    }

    private static string WaitText(int seconds) => seconds switch
    {
        0 => "No wait",
        1 => "1 second",
        _ => seconds + " seconds",
    };

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _name.Box.Focus();
        // Selecting the whole name means typing replaces it straight away.
        _name.Box.SelectAll();
    }

    // ----- Browsing -------------------------------------------------------

    private void UpdatePathInfo()
    {
        string given = _path.Text.Trim();
        // A blank path clears the status line rather than reporting it missing.
        if (given.Length == 0)
        {
            _pathInfo.Kind = LabelKind.Muted;
            _pathInfo.Text = "";
            return;
        }
        string resolved = Launcher.Resolve(given);
        // Network paths return before Launcher.Exists is called, so they are shown as plain text
        // and never marked found or missing.
        if (Launcher.IsNetworkPath(resolved))
        {
            _pathInfo.Kind = LabelKind.Muted;
            _pathInfo.Text = "Network path: " + resolved;
            return;
        }
        bool exists = Launcher.Exists(resolved);
        _pathInfo.Kind = exists ? LabelKind.Good : LabelKind.Warning;
        _pathInfo.Text = exists ? "Found: " + resolved : "Not found right now: " + resolved;
    }

    private void BrowseFile()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose a program or file",
            Filter = "Programs and shortcuts|*.exe;*.lnk;*.bat;*.cmd;*.ps1;*.url;*.msc|All files|*.*",
            FilterIndex = 1,
        };
        string current = Launcher.Resolve(_path.Text);
        // Opens in the current file's folder, in the folder itself if the path is a folder, or
        // else in Store.BaseDir. The ?? covers GetDirectoryName returning null for a root path.
        dialog.InitialDirectory = (File.Exists(current)
            ? Path.GetDirectoryName(current) : Directory.Exists(current) ? current : Store.BaseDir)
            ?? Store.BaseDir;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // The picked file is stored in portable form, and the name is filled from the file only
        // when the user has left it blank.
        _path.Text = Launcher.MakePortable(dialog.FileName);
        if (string.IsNullOrWhiteSpace(_name.Text))
            _name.Text = Launcher.ItemFromPath(dialog.FileName).Name ?? "";
    }

    private void BrowseStartIn()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose the folder the program starts in",
            UseDescriptionForTitle = true,
        };
        string current = Launcher.Resolve(_startIn.Text);
        dialog.InitialDirectory = Directory.Exists(current) ? current : Store.BaseDir;
        if (dialog.ShowDialog(this) == DialogResult.OK)
            _startIn.Text = Launcher.MakePortable(dialog.SelectedPath);
    }

    // ----- Saving --------------------------------------------------------

    private static string? Clean(string text, bool isPath)
    {
        string t = text.Trim();
        // Surrounding quotes are removed after the spaces, so a pasted "C:\My App\app.exe" with
        // quotes becomes a bare path.
        if (isPath) t = t.Trim('"');
        // Blank fields come back as null, so optional values the user left empty are stored as
        // absent rather than as empty strings.
        if (t.Length == 0) return null;
        return isPath ? Launcher.MakePortable(t) : t;
    }

    private void SaveAndClose()
    {
        // Which PCs it's limited to. Only meaningful while per-PC items are on; an item ticked
        // on every PC (or saved with nothing recorded) shows everywhere, as it always did.
        List<string>? onlyOn = null;
        // Uses the same test the constructor used to build the PC list, and it also needs at least
        // one entry to exist.
        bool pickPcs = Store.Settings.PerPcItems && !_item.IsSeparator && _pcs.Entries.Count > 0;
        if (pickPcs)
        {
            onlyOn = _pcs.Entries.Where(e => e.Checked).Select(e => (string)e.Tag).ToList();
            // Unticking every PC is refused, because an empty selection would hide the item
            // everywhere.
            if (onlyOn.Count == 0)
            {
                ThemedDialog.Info(this, "Choose a PC",
                    "Tick at least one PC this should show on.");
                return;
            }
        }

        string? path = null;
        if (_item.IsApp)
        {
            path = Clean(_path.Text, isPath: true);
            if (path == null)
            {
                ThemedDialog.Info(this, "Choose what to open",
                    "Type a path or use Browse… to pick a program, file or folder.");
                _path.Box.Focus();
                return;
            }
        }

        string name = _name.Text.Trim();
        // Only groups and launch sets must have a name; a shortcut may leave it blank.
        if (name.Length == 0 && _item.IsContainer)
        {
            string kind = _item.IsSet ? "launch set" : "group";
            ThemedDialog.Info(this, "Name the " + kind, "Give the " + kind + " a name.");
            _name.Box.Focus();
            return;
        }

        if (pickPcs)
            _item.OnlyOn = onlyOn!.Count == _pcs.Entries.Count ? null : onlyOn;

        if (_item.IsApp)
        {
            _item.Path = path;
            _item.Arguments = Clean(_args.Text, isPath: false);
            _item.StartIn = Clean(_startIn.Text, isPath: true);
            _item.Description = Clean(_description.Text, isPath: false);
            _item.RunAsAdmin = _admin.Checked;
            IconCache.Forget(Launcher.Resolve(path!));
        }
        if (_item.IsSet)
        {
            // SelectedIndex is -1 when nothing is chosen, and Math.Max maps that to the first
            // choice, "No wait".
            _item.DelaySeconds = WaitChoices[Math.Max(0, _wait.SelectedIndex)];
            _item.Description = Clean(_description.Text, isPath: false);
        }
        // An empty name takes the item's default display name.
        if (name.Length == 0)
        {
            // DisplayName is read only after Name has been cleared, and the text it gives is then
            // stored as the item's name.
            _item.Name = null;
            name = _item.DisplayName;
        }
        _item.Name = name;
        // Setting DialogResult closes the modal form and makes Edit return true.
        DialogResult = DialogResult.OK;
    }
}

/*
 * Searches the drive in the background for programs that the launch list doesn't already hold, and
 * shows them as a checklist that the user ticks. The constructor lays out the controls top to
 * bottom with a running y position. OnShown gathers the listed paths and hands them, the search
 * root and the shared cancellation token to the search. It shows progress in the status label,
 * then fills the list. Add turns the ticked entries into Result and closes with OK, while closing
 * by any route cancels the token that OnShown checks after its await.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OrbitLauncher;

/// <summary>
/// "Find me more": walks the drive for runnable Windows programs that aren't already in the list and lets the
/// person tick which ones to add.
///
/// We never run anything from here; the search runs in the background and stops when the dialog closes.
/// </summary>
internal sealed class FindAppsForm : ThemedForm
{
    /// <summary>
    /// Stays null unless Add closes the dialog with at least one entry; AsGroup is true when the
    /// first "where" choice is picked.
    /// </summary>
    public (List<LaunchItem> ToAdd, bool AsGroup)? Result { get; private set; }

    private readonly string _root;
    private readonly CheckList _list = new();
    private readonly ThemedLabel _status = new("", LabelKind.Muted) { AutoSize = false, AutoEllipsis = true };
    private readonly ThemedChoice _where = new();
    private readonly ThemedButton _add = new("Add selected", ButtonKind.Primary);
    private readonly ThemedButton _cancel = new("Cancel", ButtonKind.Secondary);
    private readonly ThemedButton _all = new("Select all", ButtonKind.Ghost);
    private readonly ThemedButton _none = new("Select none", ButtonKind.Ghost);
    /// <summary>
    /// Shared by the background search and OnFormClosing, and disposed only in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    private static readonly string[] WhereChoices = { "A new group, “Found apps”", "The end of the list" };

    public FindAppsForm()
    {
        _root = AppFinder.SearchRoot();

        Text = "Find my apps";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        int width = S(560);
        int margin = S(22);
        int content = width - margin * 2;
        // Running vertical cursor: each row is placed at y, and y then moves past it.
        int y = S(18);

        Controls.Add(new ThemedLabel("Find my apps", LabelKind.Title) { Location = new Point(margin, y) });
        y += S(34);
        _status.Location = new Point(margin, y);
        _status.Size = new Size(content, S(20));
        _status.Text = $"Looking in {_root} …";
        Controls.Add(_status);
        y += S(28);

        _list.Location = new Point(margin, y);
        _list.Size = new Size(content, S(320));
        _list.CheckedChanged += (_, _) => UpdateButtons();
        Controls.Add(_list);
        y = _list.Bottom + S(8);

        foreach (var b in new[] { _all, _none })
            b.Width = TextRenderer.MeasureText(b.Text, b.Font).Width + S(28);
        _all.Location = new Point(margin - S(8), y);
        _none.Location = new Point(_all.Right + S(4), y);
        _all.Click += (_, _) => _list.CheckAll(true);
        _none.Click += (_, _) => _list.CheckAll(false);
        Controls.Add(_all);
        Controls.Add(_none);

        _where.Width = S(220);
        _where.SetItems(WhereChoices, WhereChoices[0]);
        // Right-aligns the choice to the content edge and puts its label 10 units left of it,
        // centred vertically; a 30-high choice and an 18-high label give an offset of 6.
        _where.Location = new Point(margin + content - _where.Width, y);
        var whereLabel = new ThemedLabel("Add them to", LabelKind.Muted);
        whereLabel.Location = new Point(
            _where.Left - S(10) - whereLabel.PreferredWidth,
            y + (_where.Height - whereLabel.PreferredHeight) / 2);
        Controls.Add(whereLabel);
        Controls.Add(_where);
        y += S(52);

        _cancel.Location = new Point(width - margin - _cancel.Width, y);
        // Add gets the larger of a minimum width and its measured text width plus padding, and
        // Cancel sits against the right margin.
        _add.Width = Math.Max(S(110), TextRenderer.MeasureText(_add.Text, _add.Font).Width + S(32));
        _add.Location = new Point(_cancel.Left - S(8) - _add.Width, y);
        _add.Click += (_, _) => AddAndClose();
        _cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        Controls.Add(_add);
        Controls.Add(_cancel);
        AcceptButton = _add;
        CancelButton = _cancel;

        // Height follows from the final y, so moving rows above resizes the dialog.
        ClientSize = new Size(width, y + _add.Height + S(20));
        UpdateButtons();
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);

        // Materialised on the UI thread so the background search gets a fixed list instead of
        // walking Store.Items from another thread.
        var listed = ListedPaths(Store.Items).ToList();
        // Progress created here posts reports back to the UI thread; reports can still arrive
        // after the dialog closes, hence the IsDisposed check.
        var progress = new Progress<string>(dir =>
        {
            if (!IsDisposed) _status.Text = $"Looking in {dir} …";
        });

        List<FoundApp> found;
        try { found = await Task.Run(() => AppFinder.Find(_root, listed, _stop.Token, progress)); }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            _status.Kind = LabelKind.Warning;
            _status.Text = $"Couldn't look through the drive: {ex.Message}";
            return;
        }
        // A search that returns normally may still have been cancelled by closing, so a closing
        // dialog isn't filled.
        if (IsDisposed || _stop.IsCancellationRequested) return;

        _list.SetEntries(found.Select(f => new CheckList.Entry
        {
            Text = f.Name,
            Detail = f.Folder.Length == 0 ? Path.GetFileName(f.Path)
                                  : Path.Combine(f.Folder, Path.GetFileName(f.Path)),
            Icon = Native.GetFileIcon(f.Path, smallIcon: false),
            Tag = f
        }));
        _status.Kind = LabelKind.Muted;
        _status.Text = found.Count switch
        {
            0 => "No new programs found. Everything on the drive may already be in your list.",
            1 => "Found 1 program that isn't in your list yet.",
            _ => $"Found {found.Count} programs that aren't in your list yet. Untick any you don't want."
        };
        UpdateButtons();
    }

    /// <summary>
    /// Everything already in the list that's a program on the drive, so that running this again doesn't put it
    /// in twice. Groups count: a program sitting inside one doesn't need adding a second time.
    /// </summary>
    private static IEnumerable<string> ListedPaths(IEnumerable<LaunchItem> items)
    {
        // Recurses into containers so programs inside groups also count as listed.
        foreach (var item in items)
        {
            // Only app entries with a non-blank, non-URL path count, resolved first so they can be
            // compared with found paths.
            if (item.IsApp && !string.IsNullOrWhiteSpace(item.Path) && !Launcher.IsUrl(item.Path))
                yield return Launcher.Resolve(item.Path);
            else if (item.IsContainer)
                foreach (var p in ListedPaths(item.Children)) yield return p;
        }
    }

    private void UpdateButtons()
    {
        // With 3 entries ticked, Add is enabled and reads "Add 3".
        int ticked = _list.Entries.Count(e => e.Checked);
        _add.Enabled = ticked > 0;
        _add.Text = ticked > 0 ? $"Add {ticked}" : "Add selected";
        _all.Enabled = _none.Enabled = _list.Entries.Count > 0;
        _add.Invalidate();
    }

    private void AddAndClose()
    {
        // The Tag check makes the cast below unable to fail, and the found name replaces the one
        // ItemFromPath set.
        var chosen = _list.Entries.Where(e => e.Checked && e.Tag is FoundApp).Select(e =>
        {
            var f = (FoundApp)e.Tag!;
            var item = Launcher.ItemFromPath(f.Path);
            item.Name = f.Name;
            return item;
        }).ToList();
        // With nothing ticked, the dialog stays open and Result stays null.
        if (chosen.Count == 0) return;

        Result = (chosen, _where.SelectedIndex == 0);
        DialogResult = DialogResult.OK;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancels first so the background search stops however the dialog is closed.
        _stop.Cancel();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _stop.Dispose();
        base.Dispose(disposing);
    }
}

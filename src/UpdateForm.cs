/*
 * Lays out the update offer from top to bottom, adding the required-update warning, the release
 * notes, the notes link and the skip button only when they apply, and reports the user's choice
 * through Result. Update now runs StartInstall, which downloads and installs while the form shows
 * progress and turns Remind me later into a cancel button. A non-null _download marks a download
 * in progress, and the later button, the closing path and StartInstall itself all check it. A
 * failure restores the buttons and offers the download page instead.
 */
using System.Windows.Forms;

namespace OrbitLauncher;

/// <summary>
/// The window that offers an update: what's new, install it now, be reminded later, or skip this version (unless the update is required).
/// </summary>
sealed class UpdateForm : ThemedForm
{
    public enum Outcome { Later, Skip, Installed }
    /// <summary>
    /// Stays at Later unless skip or a finished install changes it, so closing the window any other
    /// way reads as remind me later.
    /// </summary>
    public Outcome Result { get; private set; } = Outcome.Later;

    readonly UpdateOffer _offer;
    readonly ThemedButton _update = new("Update now", ButtonKind.Primary);
    readonly ThemedButton _later = new("Remind me later", ButtonKind.Secondary);
    readonly ThemedButton? _skip;
    readonly ThemedLabel _status = new("", LabelKind.Muted) { AutoSize = false, AutoEllipsis = true };
    CancellationTokenSource? _download;

    public UpdateForm(UpdateOffer offer, bool required)
    {
        _offer = offer;
        Text = "Orbit Launcher update";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        int width = S(480), pad = S(22), inner = width - pad * 2;
        int y = S(18);

        var title = new ThemedLabel(required ? "An update is required" : "An update is available", LabelKind.Title)
        { Location = new Point(pad, y) };
        Controls.Add(title);
        y += S(34);

        // ToString(3) shows three version parts, for example 2.4.1; the date clause is dropped
        // when the offer has none.
        var lead = new ThemedLabel(
            $"You have {Updater.RunningVersion.ToString(3)}. The new version is {offer.Version}" +
            (string.IsNullOrWhiteSpace(offer.ReleaseDate) ? "." : $", from {offer.ReleaseDate}."),
            LabelKind.Normal)
        { Location = new Point(pad, y) };
        Controls.Add(lead);
        y += S(30);

        if (required)
        {
            var why = new ThemedLabel("This update is important, so it can't be skipped.", LabelKind.Warning)
            { Location = new Point(pad, y) };
            Controls.Add(why);
            y += S(26);
        }

        if (offer.ReleaseNotes is { Count: > 0 } notes)
        {
            Controls.Add(new ThemedLabel("What's new", LabelKind.Eyebrow) { Location = new Point(pad, y) });
            y += S(22);

            // Each note becomes its own bullet line, and the joined text is measured at the inner
            // width to size the label.
            var body = string.Join("\n", notes.Select(n => $"•  {n}"));
            var label = new ThemedLabel(body, LabelKind.Normal)
            {
                AutoSize = false,
                Location = new Point(pad, y),
            };
            var measured = TextRenderer.MeasureText(body, label.Font, new Size(inner, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            // Capped so an unusually long changelog can't push the buttons off the window.
            label.Size = new Size(inner, Math.Min(measured.Height + S(4), S(220)));
            Controls.Add(label);
            y = label.Bottom + S(6);
        }

        if (offer.ReleaseNotesUrl is { } notesUrl)
        {
            var link = new ThemedButton("See all changes", ButtonKind.Ghost) { Location = new Point(pad - S(8), y) };
            link.Width = TextRenderer.MeasureText(link.Text, link.Font).Width + S(28);
            link.Click += (_, _) => Launcher.OpenUrl(notesUrl);
            Controls.Add(link);
            y = link.Bottom;
        }

        y += S(8);

        _status.Location = new Point(pad, y);
        _status.Size = new Size(inner, S(20));
        _status.Text = "Your list and settings stay as they are.";
        Controls.Add(_status);
        y += S(34);

        foreach (var button in new[] { _update, _later })
            button.Width = Math.Max(S(110), TextRenderer.MeasureText(button.Text, button.Font).Width + S(32));

        int right = width - pad;
        _update.Location = new Point(right - _update.Width, y);
        // Update now is pinned to the right edge and Remind me later sits 8 scaled pixels to its
        // left; skip, when present, goes on the left margin of the same row.
        _later.Location = new Point(_update.Left - S(8) - _later.Width, y);
        Controls.Add(_update);
        Controls.Add(_later);

        if (!required)
        {
            _skip = new ThemedButton("Skip this version", ButtonKind.Ghost);
            _skip.Width = TextRenderer.MeasureText(_skip.Text, _skip.Font).Width + S(32);
            _skip.Location = new Point(pad - S(8), y);
            _skip.Click += (_, _) => { Result = Outcome.Skip; DialogResult = DialogResult.OK; };
            Controls.Add(_skip);
        }

        _update.Click += (_, _) => StartInstall();
        _later.Click += (_, _) =>
        {
            // During a download this button is relabelled Cancel and only requests cancellation;
            // the window stays open until StartInstall finishes.
            if (_download is not null) { _download.Cancel(); return; }
            DialogResult = DialogResult.Cancel;
        };

        AcceptButton = _update;
        CancelButton = _later;
        ClientSize = new Size(width, y + _update.Height + S(20));
    }

    /// <summary>
    /// This is async void, so only UpdateException is handled here; any other exception escapes to
    /// the UI thread's context.
    /// </summary>
    async void StartInstall()
    {
        if (_download is not null) return;

        // Say why the automatic install can't run before downloading anything.
        if (Updater.WhyCantUpdateInPlace() is { } why) { OfferDownloadPage(why); return; }

        _download = new CancellationTokenSource();
        _update.Enabled = false;
        if (_skip is not null) _skip.Enabled = false;
        _later.Text = "Cancel";
        _status.Kind = LabelKind.Muted;
        _status.Text = "Downloading…";

        // Progress<int> raises its callback on the context it was created on, the UI thread here,
        // so setting the label text from it is allowed.
        var progress = new Progress<int>(p => _status.Text = $"Downloading…  {p}%");
        try
        {
            await Updater.InstallAsync(_offer, progress, _download.Token);
            // _download is left set on success; OnFormClosing lets the close go ahead because
            // Result is now Installed.
            Result = Outcome.Installed;
            _status.Text = "Restarting Orbit Launcher…";
            DialogResult = DialogResult.OK;
        }
        catch (UpdateException ex)
        {
            // The form may already be disposed when the awaited install fails, and touching its
            // controls then would throw.
            if (IsDisposed) return;
            // Read before Dispose: a cancelled download shows a plain note, while any other
            // failure shows a warning and the download page offer.
            bool cancelled = _download.IsCancellationRequested;
            _download.Dispose();
            _download = null;
            _update.Enabled = true;
            if (_skip is not null) _skip.Enabled = true;
            _later.Text = "Remind me later";
            _status.Kind = cancelled ? LabelKind.Muted : LabelKind.Warning;
            _status.Text = cancelled ? "Cancelled. Nothing was changed." : "The update didn't work. Nothing was changed.";
            if (!cancelled) OfferDownloadPage(ex.Message);
        }
    }

    /// <summary>Always available when the automatic install didn't work - the worst outcome is the page you could have opened yourself.</summary>
    void OfferDownloadPage(string reason)
    {
        // Falls back to a fixed site address when the offer carries no page.
        string url = _offer.DownloadPageUrl ?? "https://welrevik.com";
        // Only the first button, index 0, opens the page; Close returns 1 and dismissing the box
        // returns -1.
        bool open = ThemedDialog.Ask(this, "Couldn't update automatically",
            $"{reason}\n\nYou can download the new version from the website and replace OrbitLauncher.exe yourself. Your list and settings stay as they are.",
            "Open download page", "Close") == 0;
        if (open) Launcher.OpenUrl(url);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // While downloading, closing cancels the download and keeps the window open.
        if (_download is not null && Result != Outcome.Installed)
        {
            // Only requests cancellation; resetting the buttons and the status is left to
            // StartInstall once its await ends.
            _download.Cancel();
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }
}

/*
 * Draws a bordered, scrollable list of checkable rows, each with a tick box, an optional icon, a
 * title and a muted detail line, and turns clicks, thumb drags and wheel turns into check toggles
 * and scrolling. One _scroll offset drives painting, hit testing and the scrollbar. OnPaint and
 * HitRow both place row i at a top margin plus i row heights minus _scroll, and Thumb and the drag
 * code map that offset to and from the thumb position. Each path that changes the offset ends in
 * ClampScroll, which holds it between zero and MaxScroll. The control owns the entries' icons and
 * disposes them when entries are replaced or the control is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OrbitLauncher;

/// <summary>Icon-and-text checkbox rows with a detail line and a themed scrollbar.</summary>
internal sealed class CheckList : Control
{
    /// <summary>
    /// One row's data; field changes made in place do not repaint by themselves and show only on
    /// the next paint.
    /// </summary>
    public sealed class Entry
    {
        public required string Text;
        public string? Detail;
        public Image? Icon;
        public object? Tag;
        public bool Checked = true;
    }

    /// <summary>
    /// Index of the row under the pointer, or -1 for none; it only decides which row gets the hover
    /// shade.
    /// </summary>
    int _hover = -1;
    int _scroll;
    /// <summary>
    /// Offset from the thumb's top to the point where the drag began, so the thumb keeps its place
    /// under the pointer while dragging.
    /// </summary>
    int _thumbGrab;
    bool _thumbDragging;

    readonly List<Entry> _entries = [];

    public CheckList()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable | ControlStyles.UserPaint, true);
        TabStop = true;
        Font = Theme.Ui(9.75f);
    }

    public IReadOnlyList<Entry> Entries => _entries;

    /// <summary>
    /// Replaces all rows and resets scrolling to the top; the old icons are disposed first, so each
    /// Icon handed in becomes the list's to free. CheckedChanged is raised because the set of
    /// checked entries is now different.
    /// </summary>
    public void SetEntries(IEnumerable<Entry> entries)
    {
        foreach (var entry in _entries)
        {
            entry.Icon?.Dispose();
        }

        _entries.Clear();
        _entries.AddRange(entries);
        _scroll = 0;
        Invalidate();
        CheckedChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sets every entry to the same state and raises CheckedChanged once, not once per entry.
    /// </summary>
    public void CheckAll(bool on)
    {
        foreach (var entry in _entries)
        {
            entry.Checked = on;
        }

        Invalidate();
        CheckedChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? CheckedChanged;

    static int RowHeight => Ui.S(44);

    /// <summary>
    /// All rows plus the Ui.S(4) margin above the first row and the same below the last.
    /// </summary>
    int ContentHeight => _entries.Count * RowHeight + Ui.S(8);

    /// <summary>
    /// Zero when everything fits, so clamping then pins _scroll to 0.
    /// </summary>
    int MaxScroll => Math.Max(0, ContentHeight - ClientSize.Height);

    bool CanScroll => ContentHeight > ClientSize.Height;

    void ClampScroll() => _scroll = Math.Clamp(_scroll, 0, MaxScroll);

    Rectangle Track => new(ClientSize.Width - Ui.S(12), Ui.S(4), Ui.S(12), Math.Max(0, ClientSize.Height - Ui.S(8)));

    Rectangle Thumb
    {
        get
        {
            var track = Track;
            // The thumb's length is the track length scaled by the visible fraction of the
            // content, kept between a minimum and the full track. For example, content four times
            // the client height gives a quarter-track thumb unless that is below the minimum. The
            // long cast keeps the product from overflowing.
            var height = (int)Math.Min(track.Height, Math.Max(Ui.S(28), (long)track.Height * ClientSize.Height / Math.Max(1, ContentHeight)));
            // The thumb moves over the track's spare length in proportion to _scroll / MaxScroll,
            // so at half of MaxScroll it sits halfway along its travel. A MaxScroll of zero is
            // special-cased to avoid dividing by zero.
            var y = track.Y + (MaxScroll == 0 ? 0 : (int)((long)(track.Height - height) * _scroll / MaxScroll));

            return new Rectangle(track.X, y, track.Width, height);
        }
    }

    /// <summary>
    /// Adds the scroll offset to the client y, removes the top margin and divides by the row
    /// height. The explicit margin check is needed because integer division truncates toward zero,
    /// so a point just inside the top margin would otherwise give row 0.
    /// </summary>
    int HitRow(int y)
    {
        var index = (y + _scroll - Ui.S(4)) / RowHeight;

        return y + _scroll < Ui.S(4) || index < 0 || index >= _entries.Count ? -1 : index;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        var palette = Theme.Current;

        graphics.Clear(palette.Background);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Gfx.Stroke(graphics, palette.Border, 1, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Ui.S(8f));

        // Rows stop short of the scrollbar column only while it is shown.
        var rowWidth = ClientSize.Width - (CanScroll ? Ui.S(16) : Ui.S(8));
        const TextFormatFlags style = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

        for (var index = 0; index < _entries.Count; index++)
        {
            var top = Ui.S(4) + index * RowHeight - _scroll;

            // Rows wholly outside the visible area are skipped, but the index still advances, so
            // the positions stay in step with HitRow.
            if (top + RowHeight < 0 || top > ClientSize.Height)
            {
                continue;
            }

            var entry = _entries[index];
            var row = new Rectangle(Ui.S(4), top, rowWidth - Ui.S(4), RowHeight);

            if (index == _hover)
            {
                Gfx.Fill(graphics, Theme.Mix(palette.Background, palette.Track, 0.65f), new RectangleF(row.X, row.Y + 1, row.Width, row.Height - 2), Ui.S(8f));
            }

            var box = Ui.S(16f);
            var check = new RectangleF(row.X + Ui.S(8), top + (RowHeight - box) / 2f, box, box);

            if (entry.Checked)
            {
                Gfx.FillAccent(graphics, check, Ui.S(4f));
                using var tick = new Pen(palette.OnAccent, Ui.S(2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                // The check mark's points are fractions of the box size, so the mark scales with
                // the box.
                graphics.DrawLines(tick, (PointF[])[
                    new(check.X + box * 0.25f, check.Y + box * 0.52f),
                    new(check.X + box * 0.43f, check.Y + box * 0.7f),
                    new(check.X + box * 0.76f, check.Y + box * 0.32f),
                ]);
            }
            else
            {
                Gfx.Stroke(graphics, palette.Muted, Ui.S(1.4f), check, Ui.S(4f));
            }

            var x = (int)check.Right + Ui.S(12);

            if (entry.Icon is not null)
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(entry.Icon, new Rectangle(x, top + (RowHeight - Ui.S(20)) / 2, Ui.S(20), Ui.S(20)));
            }

            // Text starts at the same x whether or not the row has an icon, so titles in mixed
            // rows line up.
            x += Ui.S(30);
            // The title fills the top half aligned to its bottom and the detail fills the bottom
            // half aligned to its top, so both lines sit close around the row's middle.
            var half = RowHeight / 2;
            TextRenderer.DrawText(graphics, entry.Text, Font, new Rectangle(x, top + Ui.S(3), rowWidth - x, half - Ui.S(2)), palette.Text, style | TextFormatFlags.Bottom);
            TextRenderer.DrawText(graphics, entry.Detail ?? "", Theme.Ui(8.25f), new Rectangle(x, top + half, rowWidth - x, half - Ui.S(4)), palette.Muted, style | TextFormatFlags.Top);
        }

        if (CanScroll)
        {
            var thumb = Thumb;
            var width = _thumbDragging ? Ui.S(8f) : Ui.S(6f);
            Gfx.Fill(graphics, Theme.Alpha(palette.Muted, _thumbDragging ? 0.85f : 0.55f), new RectangleF(thumb.X + (thumb.Width - width) / 2f, thumb.Y, width, thumb.Height), width / 2);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Any button takes focus, but only the left button scrolls or toggles.
        Focus();

        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // Clicks in the scrollbar column are handled here and return before any row can be
        // toggled.
        if (CanScroll && e.X >= Track.X)
        {
            var thumb = Thumb;

            if (thumb.Contains(e.Location))
            {
                _thumbDragging = true;
                _thumbGrab = e.Y - thumb.Y;
                // Capture keeps move and up events arriving when the pointer leaves the control
                // mid-drag.
                Capture = true;
            }
            else
            {
                // A click on the track beside the thumb pages by one client height toward the
                // click.
                _scroll += (e.Y < thumb.Y ? -1 : 1) * ClientSize.Height;
                ClampScroll();
            }

            Invalidate();
            return;
        }

        var hit = HitRow(e.Y);

        if (hit < 0)
        {
            return;
        }

        _entries[hit].Checked = !_entries[hit].Checked;
        Invalidate();
        CheckedChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        if (_thumbDragging)
        {
            // Reverses the Thumb formula: the thumb top's offset within the track, over the spare
            // length, scaled to MaxScroll. Travel is zero when the thumb fills the track, and
            // dragging then does nothing.
            var travel = Track.Height - Thumb.Height;

            if (travel > 0)
            {
                _scroll = (int)((long)(e.Y - _thumbGrab - Track.Y) * MaxScroll / travel);
                ClampScroll();
                Invalidate();
            }

            return;
        }

        // No row counts as hovered over the scrollbar column, and a repaint happens only when the
        // hovered row changes.
        var hit = CanScroll && e.X >= Track.X ? -1 : HitRow(e.Y);

        if (hit != _hover)
        {
            _hover = hit;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);

        if (_thumbDragging)
        {
            _thumbDragging = false;
            Capture = false;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = -1;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One wheel notch (delta 120) scrolls three rows. A positive delta moves toward the start,
        // and a delta of -240 moves six rows toward the end.
        _scroll -= e.Delta * RowHeight * 3 / 120;
        ClampScroll();
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A taller control lowers MaxScroll, so the offset is clamped to avoid a gap below the
        // last row.
        ClampScroll();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var entry in _entries)
            {
                entry.Icon?.Dispose();
            }
        }

        base.Dispose(disposing);
    }
}

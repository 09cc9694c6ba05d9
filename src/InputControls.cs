/*
 * Themed input and status controls: a toggle switch painted over CheckBox, a drop-down choice
 * whose list opens as a context menu, a text field that hosts a borderless TextBox inside a
 * painted rounded frame, a one-line status bar, and event data for dropped file paths. Each
 * painter reads Theme.Current as it draws. The toggle, choice and text field fill their corners
 * with the parent's colour when that colour is opaque. The choice keeps its own items and index,
 * and raises SelectedIndexChanged only from the SelectedIndex setter, which both the menu items
 * and the arrow keys go through.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OrbitLauncher;

/// <summary>
/// On/off toggle switch: accent-filled track with the thumb on the right when on,
/// muted outlined track with the thumb on the left when off.
/// </summary>
internal sealed class ThemedToggle : CheckBox
{
    public ThemedToggle()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        AutoSize = false;
        Size = new Size(Ui.S(40), Ui.S(26));
        Cursor = Cursors.Hand;
        // Text is cleared because OnPaint draws only the switch and never a caption.
        Text = "";
    }

    protected override void OnPaintBackground(PaintEventArgs e) { /* no platform chrome behind the switch */ }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        var palette = Theme.Current;

        graphics.Clear(Parent?.BackColor is { A: 255 } parent ? parent : palette.Background);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        var width = Ui.S(34f);
        var height = Ui.S(19f);
        // The track is right-aligned with a two-pixel gap and centred vertically, so any extra
        // width ends up on the left.
        var track = new RectangleF(Width - width - 2, (Height - height) / 2, width, height);
        // The thumb's diameter is the track height less a margin, which leaves an equal inset
        // above and below it.
        var thumb = height - Ui.S(6f);
        var thumbY = track.Y + (height - thumb) / 2;

        if (Checked)
        {
            // When on, the track is accent-filled with the thumb at its right end; when off, the
            // track is outlined with a muted thumb at its left end.
            Gfx.FillAccent(graphics, track, height / 2);
            using var dot = new SolidBrush(palette.OnAccent);
            graphics.FillEllipse(dot, track.Right - Ui.S(3f) - thumb, thumbY, thumb, thumb);
        }
        else
        {
            Gfx.Fill(graphics, palette.Track, track, height / 2);
            Gfx.Stroke(graphics, palette.Border, 1f, track, height / 2);
            using var dot = new SolidBrush(palette.Muted);
            graphics.FillEllipse(dot, track.X + Ui.S(3f), thumbY, thumb, thumb);
        }

        if (Focused && ShowFocusCues)
        {
            // The focus ring is the track grown on every side, with the radius enlarged to match.
            Gfx.Stroke(graphics, palette.Text, Ui.S(1.5f), RectangleF.Inflate(track, Ui.S(2f), Ui.S(2f)), height / 2 + Ui.S(2f));
        }
    }
}

/// <summary>
/// Themed drop-down choice whose list opens as a context menu below the field.
/// </summary>
internal sealed class ThemedChoice : Control
{
    readonly List<string> _items = [];

    readonly ContextMenuStrip _menu = new();

    /// <summary>
    /// Selected position, -1 until SetItems runs.
    /// </summary>
    int _index = -1;

    bool _hover;

    public ThemedChoice()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable | ControlStyles.UserPaint, true);
        TabStop = true;
        Size = new Size(Ui.S(172), Ui.S(32));
        Cursor = Cursors.Hand;
        Font = Theme.Ui(9.75f);
        Menus.Prepare(_menu);
    }

    public event EventHandler? SelectedIndexChanged;

    /// <summary>
    /// Selects the item equal to selected, ignoring case. With no match or a null selected,
    /// FindIndex gives -1 and the first item is chosen. No SelectedIndexChanged is raised. With an
    /// empty list the index becomes 0, but SelectedItem still returns an empty string.
    /// </summary>
    public void SetItems(IEnumerable<string> items, string? selected)
    {
        _items.Clear();
        _items.AddRange(items);
        _index = Math.Max(0, _items.FindIndex(i => string.Equals(i, selected, StringComparison.OrdinalIgnoreCase)));
        Invalidate();
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectedIndex
    {
        get => _index;
        set
        {
            // Out-of-range and unchanged values are ignored without an event, so Up on the first
            // item or Down on the last does nothing.
            if (value < 0 || value >= _items.Count || value == _index)
            {
                return;
            }

            _index = value;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string SelectedItem => _index < 0 || _index >= _items.Count ? "" : _items[_index];

    void Open()
    {
        // The menu is rebuilt on every open, so it matches the current items and ticks the
        // selected one.
        _menu.Items.Clear();

        for (var i = 0; i < _items.Count; i++)
        {
            // The for-loop variable is shared across iterations, so this copy gives each item's
            // handler its own index.
            var index = i;
            _menu.Items.Add(new ToolStripMenuItem(_items[i], null, (_, _) => SelectedIndex = index) { Checked = i == _index });
        }

        // The menu is at least as wide as the field and opens just below it.
        _menu.MinimumSize = new Size(Width, 0);
        _menu.Show(this, new Point(0, Height + Ui.S(2)));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);

        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        Focus();
        Open();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Up and Down are claimed as input keys so they reach OnKeyDown instead of being used for
        // focus navigation. Modifiers are masked off so Alt+Down also qualifies.
        return (keyData & ~Keys.Modifiers) is Keys.Up or Keys.Down || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        switch (e.KeyCode)
        {
            case Keys.Up:
                SelectedIndex = _index - 1;
                e.Handled = true;

                break;

            case Keys.Down:

                // Alt+Down opens the list, as do Enter, Space and F4; plain Down steps to the next
                // item.
                if (e.Alt)
                {
                    Open();
                }
                else
                {
                    SelectedIndex = _index + 1;
                }

                e.Handled = true;

                break;

            case Keys.Enter or Keys.Space or Keys.F4:
                Open();
                e.Handled = true;

                break;
        }
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Focus changes repaint the control because the border's colour and width depend on Focused.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        var graphics = e.Graphics;
        var palette = Theme.Current;

        graphics.Clear(Parent?.BackColor is { A: 255 } parent ? parent : palette.Background);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        var bounds = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        Gfx.Fill(graphics, _hover ? Theme.Mix(palette.Track, palette.Text, 0.05f) : palette.Track, bounds, Ui.S(8f));
        Gfx.Stroke(graphics, Focused ? palette.AccentB : palette.Border, Focused ? Ui.S(1.5f) : 1f, bounds, Ui.S(8f));

        // The text area stops short of the right edge to leave room for the chevron.
        var text = new Rectangle(Ui.S(10), 0, Width - Ui.S(34), Height);

        TextRenderer.DrawText(graphics, SelectedItem, Font, text, Enabled ? palette.Text : palette.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        Gfx.Chevron(graphics, palette.Muted, new PointF(Width - Ui.S(16), Height / 2f), Ui.S(4f), true, Ui.S(1.5f));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The menu is never added to Controls, so it is disposed here.
            _menu.Dispose();
        }

        base.Dispose(disposing);
    }
}

/// <summary>
/// Owner-drawn single-line field: rounded border in place of the platform's flat 3D edge.
/// </summary>
internal sealed class ThemedTextBox : Control
{
    readonly TextBox _box;

    public ThemedTextBox()
    {
        // The inner TextBox does the editing; this control only paints the rounded frame around
        // it.
        _box = new TextBox { BorderStyle = BorderStyle.None };
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        _box.Font = Theme.Ui(9.75f);
        Controls.Add(_box);
        Size = new Size(Ui.S(200), Ui.S(32));
        Cursor = Cursors.IBeam;

        // The frame's colour follows _box.Focused, so the inner box's focus changes repaint it.
        _box.GotFocus += (_, _) => Invalidate();
        _box.LostFocus += (_, _) => Invalidate();
        // Text reads and writes the inner box, and its changes are re-raised as this control's
        // TextChanged.
        _box.TextChanged += (_, e) => OnTextChanged(e);

        ApplyTheme();
    }

    public TextBox Box => _box;

    public override string Text { get => _box.Text; set => _box.Text = value ?? ""; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string PlaceholderText { get => _box.PlaceholderText; set => _box.PlaceholderText = value; }

    public void ApplyTheme()
    {
        // The inner box uses the same Track colour as the painted fill, so it blends into the
        // frame.
        _box.BackColor = Theme.Current.Track;
        _box.ForeColor = Theme.Current.Text;
        Invalidate();
    }

    // clicking the padding still lands the caret in the box
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); _box.Focus(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); _box.Focus(); }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        var inset = Ui.S(10);
        // The inner box is inset by the same amount on both sides, never narrower than 10, and
        // centred vertically at its own height.
        _box.Width = Math.Max(10, Width - inset * 2);
        _box.Location = new Point(inset, Math.Max(0, (Height - _box.Height) / 2));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        var palette = Theme.Current;

        graphics.Clear(Parent?.BackColor is { A: 255 } parent ? parent : palette.Background);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        var bounds = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        Gfx.Fill(graphics, palette.Track, bounds, Ui.S(7f));
        var focused = _box.Focused;
        Gfx.Stroke(graphics, focused ? palette.AccentB : palette.Border, focused ? Ui.S(1.5f) : 1f, bounds, Ui.S(7f));
    }
}

/// <summary>
/// Status bar along the bottom edge: a hairline on top and one line of status text,
/// muted or warning-coloured.
/// </summary>
internal sealed class FooterBar : Control
{
    bool _warning;

    public FooterBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Font = Theme.Mono(8.25f);
    }

    /// <summary>
    /// Stores the warning flag with the text and repaints; leaving warning out resets the colour to
    /// muted.
    /// </summary>
    public void SetText(string text, bool warning = false)
    {
        Text = text;
        _warning = warning;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        var palette = Theme.Current;

        graphics.Clear(palette.Background);

        // a single hairline above the status text is all the chrome this bar carries
        using (var separator = new Pen(palette.Border))
        {
            graphics.DrawLine(separator, 0, 0, Width, 0);
        }

        // The text sits below the hairline, inset on both sides. PathEllipsis trims from the
        // middle, so the end of a long path stays visible.
        var bounds = new Rectangle(Ui.S(14), 1, Width - Ui.S(28), Height - 1);
        TextRenderer.DrawText(graphics, Text, Font, bounds, _warning ? palette.Warning : palette.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis);
    }
}

/// <summary>
/// Event data that pairs the dropped paths with a list of launch items and a position, storing all
/// three as given.
/// </summary>
internal sealed class FilesDroppedEventArgs(string[] paths, List<LaunchItem> owner, int index) : EventArgs
{
    public string[] Paths { get; } = paths;

    public List<LaunchItem> Owner { get; } = owner;

    public int Index { get; } = index;
}

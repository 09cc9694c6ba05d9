/*
 * Shows a tree of LaunchItem lists as a flat list of Row records and handles painting,
 * hit-testing, scrolling, keyboard navigation and drag-and-drop on that list. Rebuild builds the
 * rows in one of two ways. Without a filter it walks the tree as an indented outline that follows
 * each container's Collapsed flag. With a filter it lists only matching apps and sets, each with a
 * breadcrumb context. Every other part of the control reads that row list and the _scroll offset.
 * Internal drags compute a DropSpot and move the item between owner lists on release, while file
 * drops reuse that computation and only raise FilesDropped.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms.VisualStyles;

namespace OrbitLauncher;

/// <summary>
/// Indices into _rows such as _selected, _hover, _downRow and DropSpot.GroupRow refer only to the
/// current row list and lose their meaning after every Rebuild.
/// </summary>
internal sealed class ItemListView : Control
{
    private readonly List<Row> _rows = new();
    /// <summary>
    /// Held by reference: MoveRow, Toggle and ExpandPathTo change this caller-owned tree in place.
    /// </summary>
    private List<LaunchItem> _roots = [];
    private string _filter = "";
    /// <summary>
    /// -1 means no selection; otherwise an index into _rows.
    /// </summary>
    private int _selected = -1;
    private int _hover = -1;
    /// <summary>
    /// Vertical offset in content pixels; ClampScroll keeps it within 0..MaxScroll.
    /// </summary>
    private int _scroll;
    /// <summary>
    /// Bottom of the last row plus padding, set by Rebuild; it drives MaxScroll, CanScroll and the
    /// thumb size.
    /// </summary>
    private int _contentHeight;
    private bool _largeIcons;

    /// <summary>
    /// State for a left-button press: the row under the press (-1 for none) and the point used to
    /// decide between a click and a drag.
    /// </summary>
    private Point _downPoint;
    private int _downRow = -1;
    private bool _dragging;
    /// <summary>
    /// Set on the second press of a double click, so its mouse-up neither toggles nor activates a
    /// second time.
    /// </summary>
    private bool _skipClick;
    private DropSpot? _drop;

    /// <summary>
    /// _thumbGrab is the pointer's offset inside the thumb at press time, so the thumb does not
    /// jump to the pointer while being dragged.
    /// </summary>
    private bool _thumbDragging;
    private bool _overScrollbar;
    private int _thumbGrab;

    /// <summary>
    /// Cached background bitmap, valid only for the ClientSize and palette it was drawn with.
    /// </summary>
    private Bitmap? _background;
    private Palette _backgroundPalette;

    public event EventHandler<LaunchItem>? ItemActivated;
    public event EventHandler? SelectionChanged;
    public event EventHandler<Point>? MenuRequested;
    public event EventHandler<FilesDroppedEventArgs>? FilesDropped;
    public event EventHandler? ListChanged;
    /// <summary>Fired when the user starts typing a character outside a text box.</summary>
    public event EventHandler<char>? TypeToSearch;

    public ItemListView()
    {
        // Selectable lets the control take focus for keyboard navigation, and user painting with
        // double buffering lets OnPaint draw everything itself.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.Selectable | ControlStyles.StandardClick | ControlStyles.StandardDoubleClick, true);
        TabStop = true;
        AllowDrop = true;
        Font = Theme.Ui(9.75f);
    }

    /// <summary>
    /// The setter rebuilds because row heights and every row's Top depend on the icon size.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool LargeIcons { get => _largeIcons; set { _largeIcons = value; Rebuild(); } }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool SingleClick { get; set; }

    public bool IsFiltering => _filter.Length > 0;

    /// <summary>Show items marked for other PCs.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowOtherPcs { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Filter
    {
        get => _filter;
        set
        {
            // A null value clears the filter, and "  foo " is treated as "foo", so whitespace-only
            // edits do not reset the scroll.
            var next = (value ?? "").Trim();
            if (next == _filter) return;
            _filter = next;
            _scroll = 0;
            Rebuild();
            // When a filter is active the first match is selected. When the filter is cleared,
            // Rebuild keeps the previous selection if that item is still shown.
            if (IsFiltering) SelectIndex(_rows.Count > 0 ? 0 : -1);
        }
    }

    public LaunchItem? SelectedItem => _selected >= 0 && _selected < _rows.Count ? _rows[_selected].Item : null;

    /// <summary>
    /// The index comes from IndexOf on the row's owner list, so it is -1 if the item has since left
    /// that list.
    /// </summary>
    public (List<LaunchItem> List, int Index)? SelectedLocation =>
        _selected >= 0 && _selected < _rows.Count
            ? (_rows[_selected].Owner, _rows[_selected].Owner.IndexOf(_rows[_selected].Item))
            : null;

    public void SetItems(List<LaunchItem> roots)
    {
        _roots = roots;
        Rebuild();
    }

    /// <summary>Recomputes visible rows, keeping the selection when possible.</summary>
    public void Rebuild()
    {
        // The item is captured before clearing because SelectedItem reads _rows.
        var keep = SelectedItem;
        _rows.Clear();

        if (IsFiltering)
        {
            var terms = _filter.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            AddMatches(_roots, null, terms);
        }
        else
        {
            AddTree(_roots, 0);
        }

        // Rows are laid out top to bottom after a top padding. For example, with padding 6 and
        // heights 30, 13 and 30, the tops are 6, 36 and 49, and _contentHeight is 79 + 6 = 85.
        int y = Ui.S(6);
        foreach (var row in _rows)
        {
            row.Top = y;
            row.Height = row.Item.IsSeparator ? SeparatorHeight : RowHeight;
            y += row.Height;
        }
        _contentHeight = y + Ui.S(6);

        // The selection is matched by reference to the same LaunchItem. If that item is no longer
        // visible the selection becomes -1.
        int keepIndex = keep is null ? -1 : _rows.FindIndex(r => ReferenceEquals(r.Item, keep));
        // This is also true whenever nothing was selected before, so SelectionChanged fires on
        // such rebuilds even when the index stays -1.
        bool changed = keepIndex != _selected || keep is null;
        _selected = keepIndex;
        // The hover index may point at a different row after the rebuild, so it is cleared until
        // the next mouse move.
        _hover = -1;
        ClampScroll();
        Invalidate();
        if (changed) SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Outside filter mode the ancestors are expanded so the item gets a row. If the item is still
    /// not shown, FindIndex returns -1 and the selection is cleared.
    /// </summary>
    public void SelectItem(LaunchItem item)
    {
        if (!IsFiltering) ExpandPathTo(_roots, item);
        Rebuild();
        SelectIndex(_rows.FindIndex(r => ReferenceEquals(r.Item, item)));
    }

    /// <summary>
    /// An index past the end selects the last row, for example after deleting the last item.
    /// </summary>
    public void SelectNear(int index) => SelectIndex(Math.Min(index, _rows.Count - 1));

    public int SelectedRowIndex => _selected;

    private int RowHeight => Ui.S(_largeIcons ? 46 : 30);
    private int SeparatorHeight => Ui.S(13);

    /// <summary>
    /// Sets are hidden while Store.Settings.LaunchSets is off, and items not for this PC are hidden
    /// unless ShowOtherPcs is set. A hidden container also hides its whole subtree, because neither
    /// walk descends into it.
    /// </summary>
    public bool IsShown(LaunchItem item) =>
        (!item.IsSet || Store.Settings.LaunchSets) && (ShowOtherPcs || Launcher.IsForThisPc(item));

    /// <summary>
    /// Depth-first walk that adds a container's row and then its children one level deeper, but
    /// only while the container is expanded.
    /// </summary>
    private void AddTree(List<LaunchItem> list, int depth)
    {
        foreach (var item in list)
        {
            if (!IsShown(item)) continue;
            _rows.Add(new Row { Item = item, Owner = list, Depth = depth });
            if (item.IsContainer && !item.Collapsed) AddTree(item.Children, depth + 1);
        }
    }

    /// <summary>
    /// Produces a flat list at depth 0. Only apps and sets become rows, and groups only add their
    /// name to the breadcrumb. A set can match on its own and is still searched inside, so its
    /// matching apps follow it with a context such as "Work › Morning".
    /// </summary>
    private void AddMatches(List<LaunchItem> list, string? context, string[] terms)
    {
        foreach (var item in list)
        {
            if (!IsShown(item)) continue;

            if (item.IsSet && Matches(item, context, terms))
                _rows.Add(new Row { Item = item, Owner = list, Depth = 0, Context = context });

            if (item.IsContainer)
                AddMatches(item.Children, context is null ? item.DisplayName : $"{context} › {item.DisplayName}", terms);
            else if (item.IsApp && Matches(item, context, terms))
                _rows.Add(new Row { Item = item, Owner = list, Depth = 0, Context = context });
        }
    }

    /// <summary>
    /// Every space-separated term must occur, ignoring case, somewhere in the name, path,
    /// description or breadcrumb. For example, "chrome work" matches an app named Chrome inside a
    /// group named Work.
    /// </summary>
    private static bool Matches(LaunchItem item, string? context, string[] terms)
    {
        string haystack = $"{item.DisplayName} {item.Path} {item.Description} {context}";
        return terms.All(t => haystack.Contains(t, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Depth-first search that clears Collapsed on each container on the path to the target and
    /// returns true once the target is found. The target itself is left as it is, and ListChanged
    /// is not raised here.
    /// </summary>
    private static bool ExpandPathTo(List<LaunchItem> list, LaunchItem target)
    {
        foreach (var item in list)
        {
            if (ReferenceEquals(item, target)) return true;
            if (item.IsContainer && ExpandPathTo(item.Children, target))
            {
                item.Collapsed = false;
                return true;
            }
        }
        return false;
    }

    private void SelectIndex(int index)
    {
        // Any value past the end is clamped to the last row, so Down on the last row stays put. -1
        // stays -1 and clears the selection.
        if (_rows.Count == 0) index = -1;
        else if (index >= 0) index = Math.Clamp(index, 0, _rows.Count - 1);

        if (index != _selected)
        {
            _selected = index;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
        // The view is scrolled and repainted even when the index did not change.
        EnsureVisible(index);
        Invalidate();
    }

    private void EnsureVisible(int index)
    {
        if (index < 0 || index >= _rows.Count) return;
        var row = _rows[index];
        // The row is kept Ui.S(4) inside the top or bottom edge. It only scrolls as far as that
        // needs, and ClampScroll stops it going past the content.
        if (row.Top - Ui.S(4) < _scroll) _scroll = row.Top - Ui.S(4);
        else if (row.Top + row.Height + Ui.S(4) > _scroll + ClientSize.Height)
            _scroll = row.Top + row.Height + Ui.S(4) - ClientSize.Height;
        ClampScroll();
    }

    private int MaxScroll => Math.Max(0, _contentHeight - ClientSize.Height);
    private bool CanScroll => _contentHeight > ClientSize.Height;
    private void ClampScroll() => _scroll = Math.Clamp(_scroll, 0, MaxScroll);

    /// <summary>
    /// A strip Ui.S(12) wide at the right edge, inset Ui.S(4) at the top and bottom.
    /// </summary>
    private Rectangle ScrollTrack =>
        new(ClientSize.Width - Ui.S(12), Ui.S(4), Ui.S(12), Math.Max(0, ClientSize.Height - Ui.S(8)));

    private Rectangle ThumbRect
    {
        get
        {
            var track = ScrollTrack;
            // The thumb height is the visible fraction of the content times the track height, with
            // a minimum of Ui.S(28). For example, a 400 track, 408 client and 1632 content give h
            // = 100. The long arithmetic avoids overflow on tall lists.
            int h = (int)Math.Max(Ui.S(28), (long)track.Height * ClientSize.Height / Math.Max(1, _contentHeight));
            h = Math.Min(h, track.Height);
            // The thumb position is _scroll / MaxScroll of the free travel. Continuing the
            // example, MaxScroll is 1224, so _scroll 612 puts the thumb 150 below the track top.
            int y = track.Y + (MaxScroll == 0 ? 0 : (int)((long)(track.Height - h) * _scroll / MaxScroll));
            return new Rectangle(track.X, y, track.Width, h);
        }
    }

    /// <summary>
    /// A wider right margin is reserved while the scrollbar is drawn, so rows never sit under it.
    /// </summary>
    private int ContentRight => ClientSize.Width - (CanScroll ? Ui.S(14) : Ui.S(6));

    /// <summary>Index of the row under a client y coordinate, or -1.</summary>
    private int HitRow(int y)
    {
        // The client y is turned into content space before a linear scan of the row bands.
        int content = y + _scroll;
        for (int i = 0; i < _rows.Count; i++)
            if (content >= _rows[i].Top && content < _rows[i].Top + _rows[i].Height) return i;
        return -1;
    }

    /// <summary>
    /// The chevron zone ends at the same offsets PaintRow uses: row left Ui.S(6), then Ui.S(10),
    /// then Ui.S(18) per depth level, then the chevron slot.
    /// </summary>
    private bool OnChevron(Row row, int x) =>
        x < Ui.S(6) + Ui.S(10) + row.Depth * Ui.S(18) + Ui.S(14);

    private void Toggle(LaunchItem container)
    {
        container.Collapsed = !container.Collapsed;
        Rebuild();
        // Collapsed is stored on the item itself, so listeners are told the list changed.
        ListChanged?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureBackground()
    {
        var palette = Theme.Current;
        // The bitmap is redrawn only when the client size or the palette changes. Otherwise every
        // paint reuses it.
        if (_background is not null && _background.Size == ClientSize && _backgroundPalette == palette) return;
        _background?.Dispose();
        _background = null;
        _backgroundPalette = palette;
        // For a zero-sized client no bitmap is made, and OnPaint falls back to a plain Clear.
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;

        _background = new Bitmap(ClientSize.Width, ClientSize.Height);
        using var g = Graphics.FromImage(_background);
        g.Clear(palette.Background);

        // An empty GlowA means the palette has no glow, so only the flat background is drawn.
        if (palette.GlowA.IsEmpty) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float w = ClientSize.Width, h = ClientSize.Height;
        // One glow is centered on the top-right corner and one on the bottom-left, so only a
        // quarter of each ellipse falls inside the control.
        DrawGlow(g, palette.GlowA, new PointF(w, 0), w * 1.2f, h * 0.6f);
        DrawGlow(g, palette.GlowB, new PointF(0, h), w * 0.9f, h * 0.5f);
    }

    private static void DrawGlow(Graphics g, Color color, PointF center, float rx, float ry)
    {
        using var path = new GraphicsPath();
        path.AddEllipse(center.X - rx, center.Y - ry, rx * 2, ry * 2);
        // The color fades from full at the center to fully transparent at the ellipse edge.
        using var brush = new PathGradientBrush(path)
        {
            CenterPoint = center,
            CenterColor = color,
            SurroundColors = [Color.FromArgb(0, color)]
        };
        g.FillPath(brush, path);
    }

    /// <summary>
    /// Left empty because OnPaint covers the whole client with the cached bitmap or a Clear.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var palette = Theme.Current;
        EnsureBackground();
        if (_background is not null) g.DrawImageUnscaled(_background, 0, 0);
        else g.Clear(palette.Background);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // With no rows, a hint is drawn instead. The row loop below then does nothing, but the
        // scrollbar and drop indicator still paint.
        if (_rows.Count == 0)
        {
            string message = IsFiltering ? "No matches." : "Your list is empty.\n\nDrag programs, files or folders here,\nor click + to add one.";
            var area = Rectangle.Inflate(ClientRectangle, -Ui.S(20), -Ui.S(20));
            TextRenderer.DrawText(g, message, Font, area, palette.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            int top = row.Top - _scroll;
            // Rows above the viewport are skipped. Because tops only increase, the loop stops at
            // the first row below it.
            if (top + row.Height < 0) continue;
            if (top > ClientSize.Height) break;

            var rect = new Rectangle(Ui.S(6), top, ContentRight - Ui.S(6), row.Height);
            // Hover highlighting is suppressed during an internal drag so only the drop indicator
            // marks the target.
            PaintRow(g, row, rect, i == _selected, i == _hover && !_dragging);
        }

        PaintDropIndicator(g);
        PaintScrollbar(g);
    }

    private void PaintRow(Graphics g, Row row, Rectangle rect, bool selected, bool hover)
    {
        var palette = Theme.Current;
        var item = row.Item;
        int x = rect.X + Ui.S(10) + row.Depth * Ui.S(18);
        int mid = rect.Y + rect.Height / 2;

        if (item.IsSeparator)
        {
            if (selected)
            {
                // The accent is mixed into the selection color only while the control has focus,
                // so an unfocused selection looks muted.
                var wash = Focused ? Theme.Mix(palette.Track, palette.AccentB, 0.14f) : palette.Track;
                Gfx.Fill(g, wash, new RectangleF(rect.X, rect.Y + 1, rect.Width, rect.Height - 2), Ui.S(6f));
            }

            using var line = new Pen(palette.Border, 1);
            g.DrawLine(line, x, mid, rect.Right - Ui.S(10), mid);
            return;
        }

        if (selected || hover)
        {
            var band = new RectangleF(rect.X, rect.Y + 1, rect.Width, rect.Height - 2);
            var fill = selected
                ? (Focused ? Theme.Mix(palette.Track, palette.AccentB, 0.14f) : palette.Track)
                : Theme.Mix(palette.Background, palette.Track, 0.65f);
            Gfx.Fill(g, fill, band, Ui.S(8f));

            if (selected)
            {
                // An accent bar at the left edge, at least Ui.S(10) tall, marks the selected row.
                float h = Math.Max(Ui.S(10f), rect.Height - Ui.S(16f));
                Gfx.FillAccent(g, new RectangleF(rect.X + Ui.S(2f), mid - h / 2, Ui.S(3f), h), Ui.S(1.5f));
            }
        }

        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        int right = rect.Right - Ui.S(10);

        if (item.IsContainer)
        {
            Gfx.Chevron(g, palette.Muted, new PointF(x + Ui.S(5), mid), Ui.S(3.5f), !item.Collapsed, Ui.S(1.5f));
            x += Ui.S(16);

            // A set is drawn with a triangle glyph and a group with a round dot.
            if (item.IsSet)
            {
                float s = Ui.S(10f);
                float w = Ui.S(9f);
                var pts = new[]
                {
                    new PointF(x, mid - s / 2),
                    new PointF(x + w, mid),
                    new PointF(x, mid + s / 2)
                };
                using (var brush = Theme.AccentBrush(new RectangleF(x, mid - s / 2, w, s)))
                    g.FillPolygon(brush, pts);
            }
            else
            {
                float d = Ui.S(8f);
                Gfx.FillAccent(g, new RectangleF(x, mid - d / 2, d, d), d / 2);
            }
            x += Ui.S(16);

            // A set shows how many of its direct children are apps. A group shows the number from
            // LaunchItem.CountApps over its children.
            string count = (item.IsSet ? item.Children.Count(c => c.IsApp) : LaunchItem.CountApps(item.Children)).ToString();
            var countFont = Theme.Mono(8.25f);
            int countWidth = TextRenderer.MeasureText(g, count, countFont, Size.Empty, TextFormatFlags.NoPadding).Width;
            TextRenderer.DrawText(g, count, countFont, new Rectangle(right - countWidth, rect.Y, countWidth, rect.Height),
                palette.Muted, flags | TextFormatFlags.NoPadding);

            // Containers meant for other PCs get a dimmed name.
            var tint = Launcher.IsForThisPc(item) ? palette.Text : Theme.Mix(palette.Text, palette.Muted, 0.6f);
            TextRenderer.DrawText(g, item.DisplayName, Theme.UiSemibold(9.75f),
                new Rectangle(x, rect.Y, right - countWidth - Ui.S(8) - x, rect.Height), tint, flags);
            return;
        }

        string resolved = Launcher.Resolve(item.Path);
        bool exists = IconCache.Exists(resolved);
        int iconSize = _largeIcons ? Ui.S(32) : Ui.S(16);
        var iconRect = new Rectangle(x, mid - iconSize / 2, iconSize, iconSize);

        // Missing paths skip the icon lookup and get a warning-colored outline. An existing path
        // with no icon gets a muted outline.
        var icon = exists ? IconCache.Get(resolved, _largeIcons) : null;
        if (icon is not null)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(icon, iconRect);
        }
        else
        {
            var ghost = RectangleF.Inflate(iconRect, -1f, -1f);
            Gfx.Stroke(g, exists ? palette.Muted : palette.Warning, Ui.S(1.2f), ghost, Ui.S(3f));
        }
        x += iconSize + Ui.S(10);

        bool thisPc = Launcher.IsForThisPc(item);
        // Only one note is shown, in this order: "missing", then "other PCs", then the filter
        // breadcrumb.
        string? note = !exists ? "missing" : thisPc ? null : "other PCs";
        note ??= row.Context;
        if (note is not null)
        {
            var noteFont = Theme.Mono(8.25f);
            int noteWidth = TextRenderer.MeasureText(g, note, noteFont, Size.Empty, TextFormatFlags.NoPadding).Width;
            // The note takes at most half the space left after the icon. Its width is then taken
            // from the name's space.
            noteWidth = Math.Min(Math.Max(0, (right - x) / 2), noteWidth);
            TextRenderer.DrawText(g, note, noteFont, new Rectangle(right - noteWidth, rect.Y, noteWidth, rect.Height),
                exists ? palette.Muted : palette.Warning, flags | TextFormatFlags.NoPadding);
            right -= noteWidth + Ui.S(8);
        }

        var text = exists && thisPc ? palette.Text : Theme.Mix(palette.Text, palette.Muted, 0.5f);
        if (_largeIcons)
        {
            int half = rect.Height / 2;
            TextRenderer.DrawText(g, item.DisplayName, Font, new Rectangle(x, rect.Y + Ui.S(3), right - x, half - Ui.S(2)),
                text, flags | TextFormatFlags.EndEllipsis);
            // With large icons a second line shows the description, or the path if the description
            // is blank.
            string sub = string.IsNullOrWhiteSpace(item.Description) ? item.Path ?? "" : item.Description!;
            TextRenderer.DrawText(g, sub, Theme.Ui(8.25f), new Rectangle(x, rect.Y + half, right - x, half - Ui.S(4)),
                palette.Muted, flags);
        }
        else
        {
            TextRenderer.DrawText(g, item.DisplayName, Font, new Rectangle(x, rect.Y, right - x, rect.Height), text, flags);
        }
    }

    private void PaintDropIndicator(Graphics g)
    {
        if (_drop is null) return;

        // An into-group drop outlines the target group row. Any other drop draws a line at LineY,
        // indented to the drop depth, with a dot at its left end.
        if (_drop.GroupRow >= 0 && _drop.GroupRow < _rows.Count)
        {
            var row = _rows[_drop.GroupRow];
            var band = new RectangleF(Ui.S(6), row.Top - _scroll + 1, ContentRight - Ui.S(6), row.Height - 2);
            using var brush = Theme.AccentBrush(band);
            using var pen = new Pen(brush, Ui.S(2f));
            using var path = Gfx.Round(band, Ui.S(8f));
            g.DrawPath(pen, path);
            return;
        }

        int y = _drop.LineY - _scroll;
        float x = Ui.S(14) + _drop.Depth * Ui.S(18);
        float right = ContentRight - Ui.S(8);
        var line = new RectangleF(x, y - Ui.S(1f), right - x, Ui.S(2.5f));
        Gfx.FillAccent(g, line, Ui.S(1.25f));

        float d = Ui.S(7f);
        using var dot = new SolidBrush(Theme.Current.AccentA);
        g.FillEllipse(dot, x - d / 2, y - d / 2 + Ui.S(0.25f), d, d);
    }

    private void PaintScrollbar(Graphics g)
    {
        if (!CanScroll) return;
        var thumb = ThumbRect;
        // The thumb is drawn wider and more opaque while hovered or dragged.
        float width = _overScrollbar || _thumbDragging ? Ui.S(8f) : Ui.S(6f);
        var rect = new RectangleF(thumb.X + (thumb.Width - width) / 2f, thumb.Y, width, thumb.Height);
        var color = Theme.Alpha(Theme.Current.Muted, _overScrollbar || _thumbDragging ? 0.85f : 0.55f);
        Gfx.Fill(g, color, rect, width / 2);
    }

    /// <summary>
    /// Any point from the track's left edge to the right is treated as scrollbar, at any height,
    /// but only while scrolling is possible.
    /// </summary>
    private bool InScrollbar(Point pt) => CanScroll && pt.X >= ScrollTrack.X;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Focus is taken on any press so the arrow keys and type-to-search work afterwards.
        Focus();

        if (InScrollbar(e.Location))
        {
            if (e.Button != MouseButtons.Left) return;
            var thumb = ThumbRect;
            if (thumb.Contains(e.Location))
            {
                _thumbDragging = true;
                _thumbGrab = e.Y - thumb.Y;
                Capture = true;
            }
            else
            {
                // A click on the track above or below the thumb scrolls by one full client height
                // in that direction.
                _scroll += (e.Y < thumb.Y ? -1 : 1) * ClientSize.Height;
                ClampScroll();
            }
            Invalidate();
            return;
        }

        int row = HitRow(e.Y);

        if (e.Button == MouseButtons.Left)
        {
            // The press is only recorded here. Mouse-up decides between a click and a drag by
            // comparing with _downRow.
            _skipClick = e.Clicks > 1;
            if (row >= 0) SelectIndex(row);
            _downRow = row;
            _downPoint = e.Location;
        }
        else if (e.Button == MouseButtons.Right)
        {
            // A right-click on empty space clears the selection, so the menu that follows has no
            // selected item.
            if (row >= 0) SelectIndex(row);
            else if (_selected != -1)
            {
                _selected = -1;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
                Invalidate();
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        if (_thumbDragging)
        {
            var track = ScrollTrack;
            int travel = track.Height - ThumbRect.Height;
            if (travel > 0)
            {
                // This is the inverse of the ThumbRect position formula: the thumb top (pointer
                // minus grab offset) over the free travel, scaled to MaxScroll.
                _scroll = (int)((long)(e.Y - _thumbGrab - track.Y) * MaxScroll / travel);
                ClampScroll();
                Invalidate();
            }
            return;
        }

        bool overBar = InScrollbar(e.Location);
        if (overBar != _overScrollbar) { _overScrollbar = overBar; Invalidate(); }

        // A drag starts only after the pointer leaves the system drag rectangle around the press
        // point. It never starts while filtering, because filtered rows are flat and carry no tree
        // positions.
        if (e.Button == MouseButtons.Left && _downRow >= 0 && !_dragging && !IsFiltering)
        {
            var drag = SystemInformation.DragSize;
            if (Math.Abs(e.X - _downPoint.X) > drag.Width || Math.Abs(e.Y - _downPoint.Y) > drag.Height)
            {
                _dragging = true;
                // Capture keeps mouse moves and the final mouse-up coming here even when the
                // pointer leaves the control.
                Capture = true;
            }
        }

        if (_dragging && _downRow >= 0 && _downRow < _rows.Count)
        {
            ScrollNearEdge(e.Y);
            // The drop spot is recomputed on every move, and a null spot means the current
            // position is not allowed.
            _drop = ComputeDrop(e.Y, _rows[_downRow].Item);
            Invalidate();
            return;
        }

        int row = overBar ? -1 : HitRow(e.Y);
        if (row != _hover)
        {
            _hover = row;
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
            return;
        }

        if (_dragging)
        {
            _dragging = false;
            Capture = false;
            var drop = _drop;
            _drop = null;
            // The move uses the row recorded at press time. A null drop spot ends the drag with no
            // change.
            if (drop is not null && _downRow >= 0 && _downRow < _rows.Count)
                MoveRow(_rows[_downRow], drop);
            _downRow = -1;
            Invalidate();
            return;
        }

        int row = InScrollbar(e.Location) ? -1 : HitRow(e.Y);
        // It counts as a click only on the same row that was pressed, and not as part of a double
        // click.
        if (e.Button == MouseButtons.Left && row >= 0 && row == _downRow && !_skipClick)
        {
            var item = _rows[row].Item;
            // A group toggles wherever it is clicked, while a set toggles only on its chevron, so
            // the rest of a set row can activate.
            if (item.IsGroup || (item.IsSet && OnChevron(_rows[row], e.X)))
            {
                Toggle(item);
            }
            else if ((item.IsApp || item.IsSet) && SingleClick)
            {
                ItemActivated?.Invoke(this, item);
            }
        }
        _downRow = -1;

        // MenuRequested is raised after the selection set on mouse-down, with the client location.
        if (e.Button == MouseButtons.Right) MenuRequested?.Invoke(this, e.Location);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        // Double-click activation is used only when SingleClick is off.
        if (e.Button != MouseButtons.Left || SingleClick || InScrollbar(e.Location)) return;
        int row = HitRow(e.Y);
        // Set chevrons are excluded because a click there already toggles the set.
        if (row >= 0 && (_rows[row].Item.IsApp || (_rows[row].Item.IsSet && !OnChevron(_rows[row], e.X))))
            ItemActivated?.Invoke(this, _rows[row].Item);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each 120-unit wheel step scrolls three normal row heights. For example, Delta +120 with
        // RowHeight 30 moves _scroll up by 90.
        _scroll -= e.Delta * RowHeight * 3 / 120;
        ClampScroll();
        _hover = HitRow(e.Y);
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = -1;
        _overScrollbar = false;
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Resizing can reduce MaxScroll, so the offset is clamped again.
        ClampScroll();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        // Repainted because the selection color depends on Focused.
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    /// <summary>
    /// Within Ui.S(28) of the top or bottom edge, the view scrolls Ui.S(10) for each call from a
    /// drag move or drag-over event.
    /// </summary>
    private void ScrollNearEdge(int y)
    {
        int zone = Ui.S(28);
        if (y < zone) _scroll -= Ui.S(10);
        else if (y > ClientSize.Height - zone) _scroll += Ui.S(10);
        ClampScroll();
    }

    /// <summary>
    /// Where a drop lands: a reorder position (owner + index, with a line at depth) or "into" a group
    /// when hovering the middle of a group row.
    /// </summary>
    private sealed record DropSpot(List<LaunchItem> Owner, int Index, int GroupRow, int LineY, int Depth);

    /// <summary>
    /// Returns null when dropping at that position is not allowed. GroupRow is -1 unless the drop
    /// goes into a group row, and LineY is in content coordinates.
    /// </summary>
    private DropSpot? ComputeDrop(int y, LaunchItem dragged)
    {
        // With an empty list everything is appended to the root list.
        if (_rows.Count == 0) return new DropSpot(_roots, _roots.Count, -1, Ui.S(6), 0);
        int content = y + _scroll;
        int row = HitRow(y);

        DropSpot spot;
        if (row < 0)
        {
            // Below the last row the item is appended to the roots, and in the top padding it is
            // inserted at root index 0.
            spot = content >= _rows[0].Top
                ? new DropSpot(_roots, _roots.Count, -1, _rows[^1].Top + _rows[^1].Height, 0)
                : new DropSpot(_roots, 0, -1, _rows[0].Top, 0);
        }
        else
        {
            var hit = _rows[row];
            int localY = content - hit.Top;
            int index = hit.Owner.IndexOf(hit.Item);

            // A container row is split into zones. For a height of 30, localY 8 to 21 drops into
            // the container (appended at the end), under 15 drops before it, and otherwise after
            // it. An expanded container takes a lower-half drop as its first child.
            if (hit.Item.IsContainer && localY > hit.Height / 4 && localY < hit.Height * 3 / 4)
                spot = new DropSpot(hit.Item.Children, hit.Item.Children.Count, row, 0, hit.Depth + 1);
            else if (localY < hit.Height / 2)
                spot = new DropSpot(hit.Owner, index, -1, hit.Top, hit.Depth);
            else if (hit.Item.IsContainer && !hit.Item.Collapsed)
                spot = new DropSpot(hit.Item.Children, 0, -1, hit.Top + hit.Height, hit.Depth + 1);
            else
                spot = new DropSpot(hit.Owner, index + 1, -1, hit.Top + hit.Height, hit.Depth);
        }

        // A container cannot be dropped into its own child list or any list below it.
        if (dragged.IsContainer && (ReferenceEquals(spot.Owner, dragged.Children) || ContainsList(dragged, spot.Owner)))
            return null;

        // Only apps can go into a set. For file drops the blank LaunchItem passed in decides
        // whether this check runs.
        if (!dragged.IsApp)
        {
            var parent = LaunchItem.ContainerOf(_roots, spot.Owner);
            if (parent is not null && parent.IsSet) return null;
        }
        return spot;
    }

    private static bool ContainsList(LaunchItem container, List<LaunchItem> list)
    {
        foreach (var child in container.Children)
            if (child.IsContainer && (ReferenceEquals(child.Children, list) || ContainsList(child, list))) return true;
        return false;
    }

    private void MoveRow(Row source, DropSpot drop)
    {
        var item = source.Item;
        var from = source.Owner;
        int fromIndex = from.IndexOf(item);
        int to = drop.Index;
        if (fromIndex < 0) return;

        // Within the same list, dropping onto the item's own slot or the slot right after it
        // changes nothing. For an item moving later, the target drops by one because removal
        // shifts the list: from 1 to 4 inserts at 3.
        if (ReferenceEquals(from, drop.Owner))
        {
            if (to == fromIndex || to == fromIndex + 1) return;
            if (fromIndex < to) to--;
        }

        // The target group is expanded so the moved item is visible.
        if (drop.GroupRow >= 0 && drop.GroupRow < _rows.Count) _rows[drop.GroupRow].Item.Collapsed = false;

        from.RemoveAt(fromIndex);
        drop.Owner.Insert(Math.Clamp(to, 0, drop.Owner.Count), item);
        // SelectItem rebuilds the rows and scrolls to the moved item.
        SelectItem(item);
        ListChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        // Only file lists are accepted from outside. Row reordering uses mouse capture, not these
        // events.
        e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) != true)
        {
            e.Effect = DragDropEffects.None;
            return;
        }
        e.Effect = DragDropEffects.Copy;

        var client = PointToClient(new Point(e.X, e.Y));
        ScrollNearEdge(client.Y);
        // Nothing is highlighted while filtering, and OnDragDrop then falls back to the end of the
        // root list.
        _drop = IsFiltering ? null : ComputeDrop(client.Y, new LaunchItem());
        Invalidate();
    }

    protected override void OnDragLeave(EventArgs e)
    {
        base.OnDragLeave(e);
        _drop = null;
        Invalidate();
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        var spot = _drop;
        _drop = null;
        Invalidate();

        // The drop spot is captured and cleared before this check, so the indicator goes away even
        // when the data holds no files.
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;

        if (spot is not null && spot.GroupRow >= 0 && spot.GroupRow < _rows.Count)
            _rows[spot.GroupRow].Item.Collapsed = false;

        // Nothing is inserted here. The handler receives the paths and the target list and index,
        // which default to the end of the roots.
        FilesDropped?.Invoke(this, new FilesDroppedEventArgs(paths, spot?.Owner ?? _roots, spot?.Index ?? _roots.Count));
    }

    protected override bool IsInputKey(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        // Claiming these keys routes them to OnKeyDown instead of the form's focus navigation or
        // default button.
        if (key is Keys.Right or Keys.Left or Keys.Down or Keys.Up or Keys.Enter or Keys.PageDown or Keys.PageUp
            or Keys.Home or Keys.End)
            return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Ctrl and Alt combinations are left alone.
        if (e.Handled || e.Control || e.Alt) return;

        // A page moves by as many normal-height rows as fit the client, and always by at least
        // one.
        int pageStep = Math.Max(1, ClientSize.Height / RowHeight);
        var selected = SelectedItem;

        switch (e.KeyCode)
        {
            case Keys.Up:
                // Up from no selection goes to the first row. Down from -1 also lands on row 0.
                SelectIndex(_selected <= 0 ? 0 : _selected - 1);
                break;
            case Keys.Down:
                SelectIndex(_selected + 1);
                break;
            case Keys.Home:
                SelectIndex(0);
                break;
            case Keys.End:
                SelectIndex(_rows.Count - 1);
                break;
            case Keys.PageUp:
                SelectIndex(Math.Max(0, _selected - pageStep));
                break;
            case Keys.PageDown:
                SelectIndex(_selected + pageStep);
                break;
            case Keys.Left:
                if (selected is not null && selected.IsContainer && !selected.Collapsed) Toggle(selected);
                else if (_selected >= 0 && _rows[_selected].Depth > 0)
                {
                    int want = _rows[_selected].Depth;
                    for (int i = _selected - 1; i >= 0; i--)
                        if (_rows[i].Depth == want - 1) { SelectIndex(i); break; }
                }
                break;
            case Keys.Right:
                if (selected is not null && selected.IsContainer && selected.Collapsed) Toggle(selected);
                break;
            case Keys.Space:
                if (selected is not null && selected.IsContainer) Toggle(selected);
                break;

            case Keys.Enter:
                if (selected is not null && (selected.IsApp || selected.IsSet)) ItemActivated?.Invoke(this, selected);
                else if (selected is not null && selected.IsGroup) Toggle(selected);
                break;
            default:
                // Other keys are not marked handled, so they still reach OnKeyPress for
                // type-to-search.
                return;
        }
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Space is excluded because OnKeyDown uses it to toggle containers.
        if (e.Handled || char.IsControl(e.KeyChar) || e.KeyChar == ' ') return;
        // The typed character is handed to the listener, which can start a search with it.
        TypeToSearch?.Invoke(this, e.KeyChar);
        e.Handled = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _background?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// One visible line. Owner is the list holding Item, which MoveRow and the drop logic change.
    /// Context is set only for filtered rows, and Top and Height are assigned by Rebuild.
    /// </summary>
    private sealed class Row
    {
        public required LaunchItem Item { get; init; }
        public required List<LaunchItem> Owner { get; init; }
        public int Depth { get; set; }
        public string? Context { get; init; }
        public int Top { get; set; }
        public int Height { get; set; }
    }
}

/*
 * Two themed controls: a label whose kind sets its font and text colour, and a button that paints
 * its own rounded face. The label reads Theme.Current only when ApplyTheme runs, and the button
 * reads it on every paint. The button's mouse overrides set hover and pressed flags, and OnPaint
 * uses them with Kind to choose the fill and the text colour.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OrbitLauncher;

/// <summary>Theme-aware label; its kind picks the font and the colour.</summary>
internal sealed class ThemedLabel : Label
{
    LabelKind _kind;

    /// <summary>
    /// Eyebrow text is upper-cased only here, so later Text assignments keep their case.
    /// </summary>
    public ThemedLabel(string text, LabelKind kind = LabelKind.Normal)
    {
        AutoSize = true;
        UseMnemonic = false;
        BackColor = Color.Transparent;
        Text = kind == LabelKind.Eyebrow ? text.ToUpperInvariant() : text;
        Kind = kind;
    }

    /// <summary>
    /// Setting Kind swaps the font and then recolours through ApplyTheme, so a kind change needs no
    /// separate theme call.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public LabelKind Kind { get => _kind; set { _kind = value; Font = value switch
    {
        LabelKind.Title => Theme.Ui(11.5f, FontStyle.Bold),
        LabelKind.Eyebrow => Theme.Mono(7.9f),
        LabelKind.Muted or LabelKind.Warning => Theme.Ui(9f),
        _ => Theme.Ui(9.75f),
    }; ApplyTheme(); } }

    /// <summary>
    /// Muted and Eyebrow share the muted colour, Warning takes the warning colour and every other
    /// kind uses normal text, all taken from the palette current at the time of the call.
    /// </summary>
    public void ApplyTheme()
    {
        var palette = Theme.Current;

        ForeColor = _kind is LabelKind.Muted or LabelKind.Eyebrow ? palette.Muted
            : _kind is LabelKind.Warning ? palette.Warning
            : palette.Text;
    }
}

/// <summary>Owner-drawn rounded button with no platform chrome behind it.</summary>
internal sealed class ThemedButton : Button
{
    bool _hover, _pressed;

    public ThemedButton(string text, ButtonKind kind = ButtonKind.Secondary)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Text = text;
        Kind = kind;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Font = Theme.UiSemibold(9.4f);
        Size = new Size(Ui.S(96), Ui.S(32));
        Cursor = Cursors.Hand;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ButtonKind Kind { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? Glyph { get; set; }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears the pressed flag, so dragging off a held button drops the pressed shade.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnPaintBackground(PaintEventArgs e) { /* no platform chrome behind the button */ }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        var palette = Theme.Current;

        // The parent's colour is used only when it is fully opaque; otherwise the palette
        // background fills the corners outside the rounded shape.
        graphics.Clear(Parent?.BackColor is { A: 255 } parent ? parent : palette.Background);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        var bounds = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        // Ghost buttons get a tighter corner radius than the other kinds.
        var radius = Ui.S(Kind == ButtonKind.Ghost ? 6f : 8f);

        Color fg;

        switch (Kind)
        {
            case ButtonKind.Primary:
                Gfx.FillAccent(graphics, bounds, radius);

                if (_hover || _pressed)
                {
                    // Hover and press lay a translucent wash of the background colour over the
                    // accent, stronger when pressed (0.2 against 0.12).
                    Gfx.Fill(graphics, Theme.Alpha(palette.Background, _pressed ? 0.2f : 0.12f), bounds, radius);
                }

                fg = palette.OnAccent;

                break;

            case ButtonKind.Secondary:
                // Hover tints the track toward the text colour by 6%, or by 12% while also
                // pressed; a press without hover shows the plain track.
                Gfx.Fill(graphics, _hover ? Theme.Mix(palette.Track, palette.Text, _pressed ? 0.12f : 0.06f) : palette.Track, bounds, radius);
                Gfx.Stroke(graphics, palette.Border, 1f, bounds, radius);
                fg = palette.Text;

                break;

            // Ghost and any other kind draw no fill until hovered and show muted text at rest.
            default:
                if (_hover)
                {
                    Gfx.Fill(graphics, _pressed ? Theme.Mix(palette.Track, palette.Text, 0.08f) : palette.Track, bounds, radius);
                }

                fg = _hover ? palette.Text : palette.Muted;

                break;
        }

        if (!Enabled)
        {
            // Disabled text is mixed halfway toward the background instead of using a separate
            // colour.
            fg = Theme.Mix(fg, palette.Background, 0.5f);
        }

        if (Focused && ShowFocusCues)
        {
            Gfx.Stroke(graphics, palette.Text, Ui.S(1.5f), RectangleF.Inflate(bounds, -1.5f, -1.5f), radius - 1f);
        }

        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

        // A non-empty Glyph replaces Text entirely and is drawn with the icon font.
        if (!string.IsNullOrEmpty(Glyph))
        {
            TextRenderer.DrawText(graphics, Glyph, Theme.Icons(10.5f), ClientRectangle, fg, flags);
        }
        else
        {
            TextRenderer.DrawText(graphics, Text, Font, ClientRectangle, fg, flags);
        }
    }
}

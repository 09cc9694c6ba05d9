/*
 * Base window for the program's dialogs: the constructor sets the font, icon and scaling and
 * subscribes to theme changes, OnHandleCreated and ApplyTheme paint the native frame and the
 * controls, and OnLoad then OnShown place the window. ShowModal picks the visible owner to centre
 * over before showing, and OnLoad reads that choice, so a caller that wants centring must show the
 * window through ShowModal rather than ShowDialog. Dispose drops the theme subscription.
 */
using System.ComponentModel;

namespace OrbitLauncher;

/// <summary>A window in Orbit Launcher's own font and colours, which follows theme changes while it is open.</summary>
class ThemedForm : Form
{
    Form? _centerOver; // the owner to centre over; set by ShowModal, used in OnLoad

    /// <summary>When true, OnLoad centres the window over its owner (or the working area when there is none).</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    protected bool AutoPosition { get; set; } = true;

    public ThemedForm()
    {
        AutoScaleMode = AutoScaleMode.None; // we size everything in device pixels ourselves (via Ui.S)
        Font = Theme.Ui(9.75f);
        StartPosition = FormStartPosition.Manual; // OnLoad positions it
        KeyPreview = true;
        Icon = AppIcon.Window;
        // Theme.Changed is reached through the type, so it keeps a reference to this form until
        // Dispose removes the handler.
        Theme.Changed += OnThemeChanged;
    }

    protected static int S(int px) => Ui.S(px);

    /// <summary>Shows it modally over its owner, if that is visible, and returns the result.</summary>
    public DialogResult ShowModal(IWin32Window owner)
    {
        var parent = owner as Form ?? (owner as Control)?.FindForm();
        // A parent that is hidden or minimised counts as no owner, as does an owner that is
        // neither a Form nor inside one.
        _centerOver = parent is { Visible: true, WindowState: not FormWindowState.Minimized } ? parent : null;
        if (_centerOver is null)
        {
            // No visible owner: show it on its own, in the taskbar.
            TopMost = true;          // keep the launcher (also TopMost) from covering us
            ShowInTaskbar = true;
            return ShowDialog();
        }
        if (_centerOver.TopMost) TopMost = true;       // the panel and editor are always-on-top; without matching it the launcher would cover us
        return ShowDialog(_centerOver);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Native.ThemeWindow(Handle);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        ApplyTheme();
        if (AutoPosition) Bounds = WindowFit.CenterOver(Size, _centerOver);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Keep the whole window on screen once it is shown.
        Bounds = WindowFit.Fit(Bounds);
        Activate();
    }

    void OnThemeChanged(object? sender, EventArgs e)
    {
        // The handler can still fire after disposal has begun, hence the check; the native frame
        // is re-themed only once a handle exists.
        if (IsDisposed) return;
        ApplyTheme();
        if (IsHandleCreated) Native.ThemeWindow(Handle);
    }

    /// <summary>Repaint everything using the current palette. Called once up front, and again if the theme changes while this is open.</summary>
    protected virtual void ApplyTheme()
    {
        BackColor = Theme.Current.Background;
        ForeColor = Theme.Current.Text;
        ThemeChildren(Controls);
        Invalidate(true);
    }

    static void ThemeChildren(Control.ControlCollection controls)
    {
        foreach (Control c in controls)
        {
            // A ThemedTextBox uses continue, so its own child controls are not visited; labels and
            // plain panels go on to the recursion below, and any other control is left as is but
            // still searched.
            switch (c)
            {
                case ThemedLabel l: l.ApplyTheme(); break;
                case ThemedTextBox t: t.ApplyTheme(); continue;
                // Only plain panels; derived panels paint themselves.
                case Panel p when p.GetType() == typeof(Panel): p.BackColor = Theme.Current.Background; break;
            }
            if (c.HasChildren) ThemeChildren(c.Controls);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Theme.Changed -= OnThemeChanged;
        base.Dispose(disposing);
    }
}

/*
 * Moves rectangles so they lie wholly inside one monitor's working area. It picks the screen each
 * rectangle overlaps most and shrinks the rectangle only when it is larger than that area.
 */
namespace OrbitLauncher;

internal static class WindowFit
{
    /// <summary>Move a rect fully onto the current working area (the one it overlaps most, else primary); keep the size.</summary>
    public static Rectangle Fit(Rectangle r)
    {
        var screens = Screen.AllScreens;  // one snapshot: ranking + primary must agree even across a monitor hot-plug
        var best = screens.OrderByDescending(s => Area(Rectangle.Intersect(s.WorkingArea, r))).FirstOrDefault();
        // When nothing overlaps, for example a window saved on a monitor that has since been
        // unplugged, the primary screen is used instead.
        if (best is null || Area(Rectangle.Intersect(best.WorkingArea, r)) == 0)
            best = Screen.PrimaryScreen ?? screens[0];
        var b = best.WorkingArea;
        int w = Math.Min(r.Width, b.Width), h = Math.Min(r.Height, b.Height);
        // Shrinking first keeps the clamp range valid. For example, with a working area 0 to 1920
        // wide, X=1800 and width 300, X becomes 1920-300=1620.
        int x = Math.Clamp(r.X, b.Left, b.Right - w), y = Math.Clamp(r.Y, b.Top, b.Bottom - h);
        return new Rectangle(x, y, w, h);
    }

    public static Rectangle DefaultPanel(Size size)
    {
        var wa = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).WorkingArea;
        int m = Ui.S(12);
        return Fit(new Rectangle(wa.Right - size.Width - m, wa.Bottom - size.Height - m, size.Width, size.Height));
    }

    public static Rectangle CenterOver(Size size, Form? owner)
    {
        // A hidden or minimized owner falls back to the working area of the screen under the
        // cursor.
        var anchor = owner is { Visible: true } && owner.WindowState != FormWindowState.Minimized ? owner.Bounds
                   : Screen.FromPoint(Cursor.Position).WorkingArea;
        return Fit(new Rectangle(anchor.X + (anchor.Width - size.Width) / 2, anchor.Y + (anchor.Height - size.Height) / 2, size.Width, size.Height));
    }

    /// <summary>
    /// Using long avoids int overflow for very large rectangles.
    /// </summary>
    private static long Area(Rectangle r) => r.IsEmpty ? 0 : (long)r.Width * r.Height;
}

namespace OrbitLauncher.Tests;

// Paints the accent fill on a list's own window, an X11 surface under Xvfb as the panel's is.
public class AccentFillTests
{
    [Fact]
    public void DropLineLowInAWideListPaints()
    {
        using var list = new ItemListView { Size = new Size(520, 600) };
        using var g = list.CreateGraphics();
        Gfx.FillAccent(g, new RectangleF(14, 560, 492, 2.5f), 1.25f);
    }
}

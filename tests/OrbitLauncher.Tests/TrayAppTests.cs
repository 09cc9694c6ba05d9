/*
 * Builds a saved launch list (a plain item, a separator, a group and a set) in a fresh temporary
 * folder, saves it and loads it back, so TrayApp starts from what was persisted, just as at
 * startup. The tests then check the tray menu, theme repainting, the hotkey and minimizing by
 * reading TrayApp's private fields through reflection. Tests that need X11 open their own display
 * connection to act as another client or as the window manager. Sharing the "Store" collection
 * keeps xUnit from running these tests in parallel with others that use Store's static state.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace OrbitLauncher.Tests;

// Starts TrayApp the way Program does, on a saved list in a temporary folder, under Xvfb.
[Collection("Store")]
public class TrayAppTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "orbit-tray-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly TrayApp _app;

    public TrayAppTests()
    {
        // Pointed at the folder before anything is built, so Save below writes into it.
        Store.UseFolderForTests(_dir);
        var group = LaunchItem.NewGroup("Tools");
        group.Children.Add(new LaunchItem { Name = "Editor", Path = "/bin/true" });
        var set = LaunchItem.NewSet("Morning");
        set.Children.Add(new LaunchItem { Name = "Mail", Path = "/bin/true" });
        Store.Items.AddRange([new LaunchItem { Name = "Shell", Path = "/bin/sh" }, LaunchItem.NewSeparator(), group, set]);
        // The panel starts hidden; the hotkey test relies on that.
        Store.Settings.ShowPanelOnStartup = false;
        Store.Save();
        // Set again after Save, so TrayApp is built from what Load reads back rather than from the
        // objects made above.
        Store.UseFolderForTests(_dir);
        _app = new TrayApp(Store.Load());
    }

    /// <summary>
    /// GetField returns null for a renamed or missing field, so a rename shows up here as a
    /// NullReferenceException.
    /// </summary>
    T Field<T>(string name) => (T)typeof(TrayApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_app)!;

    public void Dispose()
    {
        // TrayApp's hotkey, tray icon and panel are released before the folder is removed; a
        // failed delete is ignored.
        Field<GlobalHotkey>("_hotkey").Dispose();
        Field<NotifyIcon>("_tray").Dispose();
        Field<PanelForm>("_panel").Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void TrayMenuHoldsTheSavedItemsGroupsAndSets()
    {
        var items = Field<ContextMenuStrip>("_trayMenu").Items.Cast<ToolStripItem>().ToList();
        var texts = items.Select(i => i.Text).ToList();
        Assert.Contains("Shell", texts);
        var tools = Assert.IsType<ToolStripMenuItem>(items.Single(i => i.Text == "Tools"));
        Assert.Contains("Editor", tools.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
        // Only containment is checked for the set, so its entry may carry text beside its name.
        Assert.Contains(texts, t => t.Contains("Morning"));
        Assert.Contains("Show panel", texts);
        Assert.Contains("Settings…", texts);
        Assert.Contains("Exit", texts);
    }

    [Fact]
    public void ThemeSwitchRepaintsOpenFormsWithTheNewPalette()
    {
        var panel = Field<PanelForm>("_panel");
        int raised = 0;
        // The handler is removed in finally so the static event does not keep counting in later
        // tests.
        EventHandler count = (_, _) => raised++;
        Theme.Changed += count;
        try
        {
            Theme.Use("Dark");
            // A single Use must raise Changed exactly once.
            Assert.Equal(1, raised);
            Assert.Equal(Theme.Current.Background, panel.BackColor);
            // Dark is kept so the switch to Light is shown to repaint, not merely to match by
            // chance.
            var dark = panel.BackColor;
            Theme.Use("Light");
            Assert.NotEqual(dark, panel.BackColor);
            Assert.Equal(Theme.Current.Background, panel.BackColor);
        }
        finally { Theme.Changed -= count; }
    }

    [Fact]
    public void HotKeyMessageShowsTheHiddenPanel()
    {
        var panel = Field<PanelForm>("_panel");
        var hotkey = Field<GlobalHotkey>("_hotkey");
        // WndProc is called directly, so the message reaches the hotkey without a real key press.
        var press = typeof(GlobalHotkey).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Built on the hotkey's own handle; Invoke takes its arguments as an object array.
        object[] message = [Message.Create(hotkey.Handle, 0x0312, (IntPtr)1, IntPtr.Zero)];
        Assert.False(panel.Visible);
        press.Invoke(hotkey, message);
        Assert.True(panel.Visible);
    }

    [DllImport("libX11")] static extern IntPtr XOpenDisplay(string? name);
    [DllImport("libX11")] static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11")] static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
    [DllImport("libX11")] static extern int XGrabKey(IntPtr display, int keycode, uint modifiers, IntPtr window, bool ownerEvents, int pointerMode, int keyboardMode);
    [DllImport("libX11")] static extern int XSync(IntPtr display, bool discard);
    [DllImport("libX11")] static extern int XCloseDisplay(IntPtr display);

    [Fact]
    public void HotKeyAnotherProgramHoldsIsRefused()
    {
        var other = XOpenDisplay(null);  // another X client, holding Ctrl+Alt+P (ControlMask | Mod1Mask)
        try
        {
            // Grabbing the key on the root window means the app's later registration of the same
            // combination collides with it.
            XGrabKey(other, XKeysymToKeycode(other, (IntPtr)'p'), 4 | 8, XDefaultRootWindow(other), false, 1, 1);
            // Flushes the grab to the X server before ApplySettings tries to register.
            XSync(other, false);
            Store.Settings.Hotkey = "Ctrl+Alt+P";
            Assert.False(_app.ApplySettings());
        }
        finally { XCloseDisplay(other); }
    }

    [DllImport("libX11")] static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
    [DllImport("libX11")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11")] static extern int XChangeProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr type, int format, int mode, IntPtr[] data, int count);

    [Fact]
    public void MinimizingThePanelHidesItAndKeepsWhereItWasMoved()
    {
        var panel = Field<PanelForm>("_panel");
        panel.ShowPanel();
        panel.Location = new Point(123, 77);
        var wm = XOpenDisplay(null);  // the window manager's part: marks the panel's frame minimized (XA_ATOM is 4)
        try
        {
            // The panel's parent in the window tree is taken as the frame the window manager put
            // around it.
            XQueryTree(wm, panel.Handle, out _, out var frame, out _, out _);
            // Replaces _NET_WM_STATE on the frame with the hidden state, as a window manager does
            // on minimize.
            XChangeProperty(wm, frame, XInternAtom(wm, "_NET_WM_STATE", false), (IntPtr)4, 32, 0, [XInternAtom(wm, "_NET_WM_STATE_HIDDEN", false)], 1);
            XSync(wm, false);
            // Polls for up to 80 × 25 ms, about two seconds, pumping messages so the panel can
            // react.
            for (int i = 0; i < 80 && panel.Visible; i++) { Application.DoEvents(); Thread.Sleep(25); }
        }
        finally { XCloseDisplay(wm); }
        Assert.False(panel.Visible);
        // The data file is read and parsed anew, so the moved location is shown to be saved, not
        // just held in memory.
        Assert.Equal(new Point(123, 77), Store.Parse(File.ReadAllText(Store.DataPath)).Settings.PanelBounds!.ToRectangle().Location);
    }
}

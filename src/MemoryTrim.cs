/*
 * Gives memory back while the launcher sits idle in the tray. Schedule (re)starts a short timer; when it
 * fires and neither the panel nor the tray menu is showing, a full collection runs and the process's
 * working set is emptied, so the idle launcher holds little RAM until it is used again.
 */
namespace OrbitLauncher;

static class MemoryTrim
{
    static readonly System.Windows.Forms.Timer Timer = new() { Interval = 5_000 };
    static Func<bool> _inUse = () => false;

    /// <summary>inUse reports whether anything is on screen right now; the trim is skipped while it is.</summary>
    public static void Init(Func<bool> inUse)
    {
        _inUse = inUse;
        Timer.Tick += (_, _) =>
        {
            Timer.Stop();
            if (_inUse()) return;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Native.EmptyWorkingSet(Native.GetCurrentProcess());
        };
    }

    /// <summary>Trim a few seconds from now, once things have settled.</summary>
    public static void Schedule() { Timer.Stop(); Timer.Start(); }
}

/*
 * Registers one chord as a system-wide hotkey on a hidden message-only window and raises Pressed
 * when Windows posts WM_HOTKEY to it. Chord strings such as "Ctrl+Alt+Space" are split on '+' into
 * modifier flags and one Keys value.
 */
namespace OrbitLauncher;

/// <summary>The summon chord is a process-wide hotkey. A chord that is already taken makes
/// <see cref="Register" /> return false.</summary>
internal sealed class GlobalHotkey : NativeWindow, IDisposable
{
    /// <summary>
    /// These are the chord options; Register treats "Off" as success and leaves nothing registered.
    /// </summary>
    public static readonly string[] Choices =
        { "Off", "Win+Alt+O", "Win+Alt+P", "Ctrl+Alt+O", "Ctrl+Alt+Space", "Ctrl+Shift+O" };

    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_WIN = 0x0008, MOD_NOREPEAT = 0x4000;
    private bool _registered;
    public event EventHandler? Pressed;

    /// <summary>A message-only window (parent HWND_MESSAGE) receives the hotkey. Mono's X11 windows
    /// have no message-only kind, so there it is a hidden top-level window.</summary>
    public GlobalHotkey() => CreateHandle(new CreateParams { Caption = "", Parent = Environment.OSVersion.Platform == PlatformID.Unix ? IntPtr.Zero : new IntPtr(-3) });

    public static bool IsOff(string? spec) => string.IsNullOrWhiteSpace(spec) || spec.Trim().Equals("Off", StringComparison.OrdinalIgnoreCase);
    public bool Register(string spec)
    {
        // The previous registration is dropped first, so a new chord replaces the old one and a
        // failed parse leaves no hotkey active.
        Unregister();
        if (IsOff(spec)) return true;
        if (!TryParse(spec, out var mods, out var key)) return false;
        // The id is always 1, and MOD_NOREPEAT keeps a held chord from firing repeatedly.
        return _registered = Native.RegisterHotKey(Handle, 1, mods | MOD_NOREPEAT, (uint)key);
    }
    public void Unregister() { if (_registered) Native.UnregisterHotKey(Handle, 1); _registered = false; }

    public static bool TryParse(string spec, out uint modifiers, out Keys key)
    {
        modifiers = 0; key = 0;
        foreach (var part in spec.Split(['+'], StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()))
        {
            switch (part.ToLowerInvariant())
            {
                case "win" or "windows": modifiers |= MOD_WIN; break;
                case "alt": modifiers |= MOD_ALT; break;
                case "ctrl" or "control": modifiers |= MOD_CONTROL; break;
                case "shift": modifiers |= MOD_SHIFT; break;
                default:  // a digit needs the VK_Dn spelling; anything else is already a Keys member name
                    // For example, "5" becomes "D5" and parses to Keys.D5, while "Space" parses
                    // directly; a later key part overwrites an earlier one.
                    if (!Enum.TryParse(part is [var c] && char.IsDigit(c) ? "D" + part : part, true, out key)) return false; break;
            }
        }
        // A bare key, or a modifiers-only spec such as "Ctrl+Alt", fails here.
        return modifiers != 0 && key != 0;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY) Pressed?.Invoke(this, EventArgs.Empty);
        base.WndProc(ref m);
    }
    // Mono's X11 destroy casts every window to a control's, so there the handle is only let go.
    public void Dispose() { Unregister(); if (Environment.OSVersion.Platform == PlatformID.Unix) ReleaseHandle(); else DestroyHandle(); }
}

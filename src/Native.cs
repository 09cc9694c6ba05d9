/*
 * The Win32 calls the launcher makes: the summon hotkey, bringing a window to the front, the dark
 * title bar, shell icons for files and folders, and trimming the working set. Each is a P/Invoke
 * into the Windows DLL that owns it; the few wrappers turn handles into managed objects.
 */
using System.Runtime.InteropServices;

namespace OrbitLauncher;

static partial class Native
{
    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsWindowEnabled(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern IntPtr GetLastActivePopup(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr hIcon);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);
    [DllImport("kernel32.dll")] public static extern IntPtr GetCurrentProcess();
    [DllImport("psapi.dll")] public static extern bool EmptyWorkingSet(IntPtr process);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DeviceIoControl(IntPtr device, uint code, byte[]? input, int inputSize, IntPtr output, int outputSize, out int returned, IntPtr overlapped);
    [DllImport("kernel32.dll", SetLastError = true)] public static extern bool CloseHandle(IntPtr handle);
    /// <summary>The C library's readlink, for the /proc links DriveEject reads off Windows.</summary>
    [DllImport("libc", SetLastError = true)] public static extern int readlink(string path, byte[] buffer, int size);
    /// <summary>The C library's access, for telling a program (X_OK, 1) from a document off Windows.</summary>
    [DllImport("libc")] public static extern int access(string path, int mode);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    /// <summary>Dark or light title bar to match the current palette (DWMWA_USE_IMMERSIVE_DARK_MODE).</summary>
    public static void ThemeWindow(IntPtr hwnd)
    {
        int dark = Theme.Current.Background.GetBrightness() < 0.5f ? 1 : 0;
        DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));
    }

    /// <summary>The shell's icon for a path, or null. Generic asks by file type only, never touching the path;
    /// smallIcon: false is the same as large: true.</summary>
    public static Bitmap? GetFileIcon(string path, bool large = false, bool selected = false, bool generic = false, bool smallIcon = true)
    {
        const uint SHGFI_ICON = 0x100, SHGFI_SMALLICON = 0x1, SHGFI_SELECTED = 0x10000, SHGFI_USEFILEATTRIBUTES = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;
        var info = new SHFILEINFO();
        uint flags = SHGFI_ICON | (large || !smallIcon ? 0 : SHGFI_SMALLICON) | (selected ? SHGFI_SELECTED : 0) | (generic ? SHGFI_USEFILEATTRIBUTES : 0);
        if (SHGetFileInfo(path, FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf(info), flags) == IntPtr.Zero || info.hIcon == IntPtr.Zero) return null;
        try { using var icon = Icon.FromHandle(info.hIcon); return icon.ToBitmap(); }
        finally { DestroyIcon(info.hIcon); }
    }
}

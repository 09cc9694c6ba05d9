/*
 * Stands in for Windows' user32.dll, shell32.dll, dwmapi.dll, kernel32.dll and psapi.dll when Orbit Launcher
 * runs under Mono on Linux (OrbitLauncher.exe.config maps those names to libwin32.so). Each export answers as
 * Windows does in the plain case: hot keys are kept in a table (an id or a chord already taken fails), windows
 * are always enabled and come to the front, and SHGetFileInfo draws a folder or page icon by what the path is.
 * Under Mono an HICON is a libgdiplus image, which is what Icon.FromHandle reads, so the icons are drawn there.
 */
#include <stdint.h>
#include <sys/stat.h>
#include <fcntl.h>
#include <unistd.h>

typedef void *GpBitmap;
extern int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, void *scan0, GpBitmap *bitmap);
extern int GdipBitmapSetPixel(GpBitmap bitmap, int x, int y, uint32_t argb);
extern int GdipDisposeImage(GpBitmap image);

/* user32: hot keys, one row per registration */
static struct { void *hwnd; int id; unsigned mods, vk; } keys[64];
static int nkeys;

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    mods &= ~0x4000u;  /* MOD_NOREPEAT is not part of the chord */
    for (int i = 0; i < nkeys; i++)
        if ((keys[i].hwnd == hwnd && keys[i].id == id) || (keys[i].mods == mods && keys[i].vk == vk)) return 0;
    if (nkeys == 64) return 0;
    keys[nkeys].hwnd = hwnd; keys[nkeys].id = id; keys[nkeys].mods = mods; keys[nkeys].vk = vk; nkeys++;
    return 1;
}

int UnregisterHotKey(void *hwnd, int id)
{
    for (int i = 0; i < nkeys; i++)
        if (keys[i].hwnd == hwnd && keys[i].id == id) { keys[i] = keys[--nkeys]; return 1; }
    return 0;
}

int SetForegroundWindow(void *hwnd) { return hwnd != 0; }
int IsWindowEnabled(void *hwnd) { return hwnd != 0; }
void *GetLastActivePopup(void *hwnd) { return hwnd; }
int DestroyIcon(void *icon) { return icon && GdipDisposeImage(icon) == 0; }

/* dwmapi */
int DwmSetWindowAttribute(void *hwnd, int attr, const void *value, int size) { return 0; /* S_OK */ }

/* shell32 */
typedef struct { void *hIcon; int iIcon; uint32_t dwAttributes; uint16_t szDisplayName[260], szTypeName[80]; } SHFILEINFOW;

uintptr_t SHGetFileInfoW(const uint16_t *path, uint32_t attrs, SHFILEINFOW *info, uint32_t size, uint32_t flags)
{
    char p[1024]; int n = 0;
    for (; path[n] && n < 1023; n++) p[n] = path[n] == '\\' ? '/' : (char)path[n];  /* ASCII paths; Windows takes either slash */
    p[n] = 0;
    struct stat st;
    int folder;
    if (flags & 0x10) folder = (attrs & 0x10) != 0;  /* SHGFI_USEFILEATTRIBUTES: by the attributes, the path is not touched */
    else if (stat(p, &st) == 0) folder = S_ISDIR(st.st_mode);
    else return 0;                                   /* missing: no info, as on Windows */
    if (!(flags & 0x100)) return 1;                  /* only SHGFI_ICON makes an icon */

    int s = (flags & 0x1) ? 16 : 32;                 /* SHGFI_SMALLICON */
    GpBitmap bmp = 0;
    if (GdipCreateBitmapFromScan0(s, s, 0, 0x26200A /* 32bppARGB */, 0, &bmp) != 0) return 0;
    for (int y = 0; y < s; y++)
        for (int x = 0; x < s; x++) {
            uint32_t c = 0;
            if (folder) { if (y >= s / 4 && (y > s / 3 || x < s / 2)) c = 0xFFE8B84A; }          /* tab and body */
            else if (x >= s / 6 && x < s - s / 6) c = (x == s / 6 || x == s - s / 6 - 1 || y == 0 || y == s - 1) ? 0xFF808080 : 0xFFFFFFFF;
            if (c && (flags & 0x10000)) c = 0xFF000000 | (((c & 0xFEFEFE) >> 1) + 0x194C7F);      /* SHGFI_SELECTED: half highlight blue */
            GdipBitmapSetPixel(bmp, x, y, c);
        }
    info->hIcon = bmp;
    info->iIcon = folder ? 3 : 0;
    info->dwAttributes = 0;
    return 1;
}

/* kernel32, psapi: the working set is the kernel's to manage here */
void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }
int EmptyWorkingSet(void *process) { return 1; }

/* DriveEject's calls: the volume is the stand-in drive folder; the lock, dismount and eject succeed */
void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *tmpl)
{
    char p[1024]; int n = 0;
    for (; name[n] && n < 1023; n++) p[n] = (char)name[n];
    p[n] = 0;
    int fd = open(p, O_RDONLY);
    return fd < 0 ? (void *)(intptr_t)-1 : (void *)(intptr_t)(fd + 1);  /* errno is the last error */
}
int DeviceIoControl(void *dev, uint32_t code, void *in, int inSize, void *out, int outSize, int *returned, void *overlapped)
{
    if (returned) *returned = 0;
    return dev != (void *)(intptr_t)-1;
}
int CloseHandle(void *h) { return close((int)(intptr_t)h - 1) == 0; }

/* user32: DPI awareness, and messages to controls Mono draws itself (the cue banner) */
int SetProcessDPIAware(void) { return 1; }
intptr_t SendMessageW(void *hwnd, int msg, intptr_t wparam, const uint16_t *lparam) { return 0; }

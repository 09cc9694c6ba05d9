/*
 * Stands in for Windows' user32.dll, shell32.dll, dwmapi.dll, kernel32.dll and psapi.dll when Orbit Launcher
 * runs under Mono on Linux (OrbitLauncher.exe.config maps those names to libwin32.so). Each export answers as
 * Windows does in the plain case: windows are always enabled and come to the front, and SHGetFileInfo draws a
 * folder or page icon by what the path is. Hot keys are real: RegisterHotKey grabs the chord on the X root window
 * on the stand-in's own Xlib connection (failing, as Windows does, when another client holds it), and a thread
 * posts WM_HOTKEY for each press as the ClientMessage Mono's X11 driver turns into a posted message. Locking the
 * drive (the stand-in drive folder) is real too: it fails while another process uses the folder.
 * Under Mono an HICON is a libgdiplus image, which is what Icon.FromHandle reads, so the icons are drawn there.
 */
#include <stdint.h>
#include <sys/stat.h>
#include <fcntl.h>
#include <unistd.h>
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <poll.h>
#include <X11/Xlib.h>

typedef void *GpBitmap;
extern int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, void *scan0, GpBitmap *bitmap);
extern int GdipBitmapSetPixel(GpBitmap bitmap, int x, int y, uint32_t argb);
extern int GdipDisposeImage(GpBitmap image);

/* user32: hot keys, one row per registration, each grabbed also with Lock and NumLock (Mod2) held */
static struct { void *hwnd; int id; unsigned mods, vk; int code; } keys[64];
static int nkeys, refused, held;
static Display *dpy;
static Atom post;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler before;
static const unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static int OnError(Display *d, XErrorEvent *e)
{
    if (d != dpy) return before ? before(d, e) : 0;
    if (e->error_code == BadAccess) refused = 1;  /* another client holds the chord */
    return 0;
}

/* MOD_ALT, MOD_CONTROL, MOD_SHIFT, MOD_WIN as X modifiers */
static unsigned XMods(unsigned mods)
{
    return (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
}

/* Reads the grabbed presses. Each lets the keyboard go at once, so the focused window still sees the keys let
 * go, as on Windows; until the key is up again its repeats are not presses (MOD_NOREPEAT). The connection is
 * used under the lock only, by this thread and the callers in turn, so it waits on the socket outside it. */
static void *ReadKeys(void *unused)
{
    char down[32];
    struct pollfd fd = { ConnectionNumber(dpy), POLLIN };
    for (XEvent e;; poll(&fd, 1, 50)) {
        pthread_mutex_lock(&lock);
        if (held && !XPending(dpy)) {  /* repeats sent before the key went up are read before it counts as up */
            XQueryKeymap(dpy, down);
            if (!(down[held / 8] & 1 << held % 8) && !XPending(dpy)) held = 0;
        }
        while (XPending(dpy)) {
            XNextEvent(dpy, &e);
            if (e.type != KeyPress) continue;
            XUngrabKeyboard(dpy, e.xkey.time);
            XFlush(dpy);
            if ((int)e.xkey.keycode == held) continue;
            held = e.xkey.keycode;
            for (int i = 0; i < nkeys; i++)
                if (keys[i].code == held && XMods(keys[i].mods) == (e.xkey.state & (Mod1Mask | ControlMask | ShiftMask | Mod4Mask))) {
                    XEvent m = { .xclient = { .type = ClientMessage, .window = (Window)keys[i].hwnd, .message_type = post, .format = 32 } };
                    m.xclient.data.l[0] = (long)keys[i].hwnd; m.xclient.data.l[1] = 0x0312; m.xclient.data.l[2] = keys[i].id;
                    XSendEvent(dpy, m.xclient.window, False, 0, &m);
                    XFlush(dpy);
                }
        }
        pthread_mutex_unlock(&lock);
    }
    return 0;
}

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    mods &= ~0x4000u;  /* MOD_NOREPEAT is not part of the chord */
    for (int i = 0; i < nkeys; i++)
        if ((keys[i].hwnd == hwnd && keys[i].id == id) || (keys[i].mods == mods && keys[i].vk == vk)) return 0;
    if (nkeys == 64) return 0;
    if (!dpy) {
        if (!(dpy = XOpenDisplay(0))) return 0;
        post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
        pthread_t t;
        pthread_create(&t, 0, ReadKeys, 0);
    }
    pthread_mutex_lock(&lock);
    /* letters, digits and space have their ASCII keysyms as virtual-key codes; F1 to F24 follow XK_F1 */
    KeySym sym = vk == 0x20 || (vk >= 0x30 && vk <= 0x39) || (vk >= 0x41 && vk <= 0x5A) ? vk : vk >= 0x70 && vk <= 0x87 ? 0xFFBE + vk - 0x70 : 0;
    int code = sym ? XKeysymToKeycode(dpy, sym) : 0;
    Window root = DefaultRootWindow(dpy);
    refused = !code;
    before = XSetErrorHandler(OnError);
    for (int i = 0; i < 4 && code; i++) XGrabKey(dpy, code, XMods(mods) | locks[i], root, False, GrabModeAsync, GrabModeAsync);
    XSync(dpy, False);
    if (refused && code)  /* let go of the variants that were granted */
        for (int i = 0; i < 4; i++) XUngrabKey(dpy, code, XMods(mods) | locks[i], root);
    XSync(dpy, False);
    XSetErrorHandler(before);
    if (!refused) { keys[nkeys].hwnd = hwnd; keys[nkeys].id = id; keys[nkeys].mods = mods; keys[nkeys].vk = vk; keys[nkeys].code = code; nkeys++; }
    pthread_mutex_unlock(&lock);
    return !refused;
}

int UnregisterHotKey(void *hwnd, int id)
{
    pthread_mutex_lock(&lock);
    int found = 0;
    for (int i = 0; i < nkeys && !found; i++)
        if (keys[i].hwnd == hwnd && keys[i].id == id) {
            for (int j = 0; j < 4; j++) XUngrabKey(dpy, keys[i].code, XMods(keys[i].mods) | locks[j], DefaultRootWindow(dpy));
            XFlush(dpy);
            keys[i] = keys[--nkeys];
            found = 1;
        }
    pthread_mutex_unlock(&lock);
    return found;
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

/* DriveEject's calls: the volume is the stand-in drive folder. Its lock fails with a sharing violation (32) while
 * another process runs from the folder, works in it or has a file in it open (read from /proc, as DriveEject does
 * here); the dismount and eject succeed. */
void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *tmpl)
{
    char p[1024]; int n = 0;
    for (; name[n] && n < 1023; n++) p[n] = (char)name[n];
    p[n] = 0;
    int fd = open(p, O_RDONLY);
    return fd < 0 ? (void *)(intptr_t)-1 : (void *)(intptr_t)(fd + 1);  /* errno is the last error */
}

/* Whether the /proc link leads into the folder */
static int Under(const char *link, const char *dir)
{
    char to[1024];
    ssize_t len = readlink(link, to, sizeof to - 1);
    size_t n = strlen(dir);
    if (len < 0) return 0;
    to[len] = 0;
    return strncmp(to, dir, n) == 0 && (to[n] == 0 || to[n] == '/');
}

static int InUse(const char *dir)
{
    char path[600];
    int used = 0;
    DIR *procs = opendir("/proc");
    for (struct dirent *p; !used && procs && (p = readdir(procs));) {
        if (atoi(p->d_name) <= 0 || atoi(p->d_name) == getpid()) continue;
        snprintf(path, sizeof path, "/proc/%s/exe", p->d_name);
        used = Under(path, dir);
        snprintf(path, sizeof path, "/proc/%s/cwd", p->d_name);
        used |= Under(path, dir);
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(path);
        for (struct dirent *f; !used && fds && (f = readdir(fds));) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
            used = Under(path, dir);
        }
        if (fds) closedir(fds);
    }
    if (procs) closedir(procs);
    return used;
}

int DeviceIoControl(void *dev, uint32_t code, void *in, int inSize, void *out, int outSize, int *returned, void *overlapped)
{
    if (returned) *returned = 0;
    if (dev == (void *)(intptr_t)-1) return 0;
    char link[64], dir[1024];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)(intptr_t)dev - 1);
    ssize_t len = code == 0x00090018 ? readlink(link, dir, sizeof dir - 1) : -1;  /* FSCTL_LOCK_VOLUME */
    if (len > 0) dir[len] = 0;
    if (len > 0 && InUse(dir)) { errno = 32; return 0; }  /* ERROR_SHARING_VIOLATION, as Mono reads errno */
    return 1;
}
int CloseHandle(void *h) { return close((int)(intptr_t)h - 1) == 0; }

/* user32: DPI awareness, and messages to controls Mono draws itself (the cue banner) */
int SetProcessDPIAware(void) { return 1; }
intptr_t SendMessageW(void *hwnd, int msg, intptr_t wparam, const uint16_t *lparam) { return 0; }

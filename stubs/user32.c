/* Stand-in for user32.dll, the Windows desktop shell, built into libuser32.so when the build is not on Windows.
 * It models just the desktop windows that Desktop, ExplorerWatcher and TrayApp look for; nothing is drawn.
 *   USER32_SHELL       win10 (default): Progman holds the icon view, and 0x052C moves it into a new WorkerW;
 *                      win11: 0x052C adds a WorkerW child to Progman (Windows 11 24H2); none: no Progman.
 *   USER32_FOREGROUND  a file holding "CLASS LEFT TOP RIGHT BOTTOM [maximized|minimized|hidden]": the foreground window.
 *   USER32_WALLPAPER   the wallpaper's path at start.
 * Strings are UTF-16, as the DllImports declare (CharSet.Unicode). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef intptr_t HWND;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef int (*WNDENUMPROC)(HWND, intptr_t);

#define GWL_STYLE -16
#define HWND_BOTTOM 1
#define SWP_NOZORDER 0x0004
#define SPI_SETDESKWALLPAPER 20
#define SPI_GETDESKWALLPAPER 115
#define SPIF_SENDCHANGE 2

/* Windows in Z order, top first; the program's own windows join when they are first named. */
typedef struct { HWND hwnd, parent; char cls[64]; int32_t style; RECT rect; int shell; } Window;
static Window *windows;
static int count, capacity;
static HWND nextHandle = 0x10000;
static char shell[16];
static int spawned;

static HWND add(HWND parent, const char *cls, int at)
{
    if (count == capacity) windows = realloc(windows, (capacity = capacity * 2 + 16) * sizeof(Window));
    memmove(windows + at + 1, windows + at, (count++ - at) * sizeof(Window));
    windows[at] = (Window){ .hwnd = nextHandle += 0x10, .parent = parent, .shell = 1 };
    snprintf(windows[at].cls, sizeof windows[at].cls, "%s", cls);
    return windows[at].hwnd;
}

static int indexOf(HWND hwnd)
{
    for (int i = 0; i < count; i++) if (windows[i].hwnd == hwnd) return i;
    return -1;
}

/* The foreground window stands apart from the desktop's windows, read from its file at each call. */
static Window foreground = { .hwnd = 0xF0000 };
static char state[16];

static Window *get(HWND hwnd)
{
    if (hwnd == foreground.hwnd) return &foreground;
    int i = indexOf(hwnd);
    if (i >= 0) return windows + i;
    add(0, "", count);
    windows[count - 1] = (Window){ .hwnd = hwnd };
    return windows + count - 1;
}

/* The desktop is laid out again whenever USER32_SHELL changes; the program's windows stay. */
static void desktop(void)
{
    const char *s = getenv("USER32_SHELL");
    if (!s || !*s) s = "win10";
    if (!strcmp(s, shell)) return;
    snprintf(shell, sizeof shell, "%s", s);
    for (int i = count - 1; i >= 0; i--)
        if (windows[i].shell) memmove(windows + i, windows + i + 1, (--count - i) * sizeof(Window));
    spawned = 0;
    if (strcmp(shell, "none")) add(add(0, "Progman", 0), "SHELLDLL_DefView", count);
}

static void toUtf8(const WCHAR *s, char *out, size_t max)
{
    size_t n = 0;
    for (; s && *s && n + 4 < max; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* Copies ASCII or UTF-8 text into a UTF-16 buffer of max characters; returns the length. */
static int toUtf16(const char *s, WCHAR *out, int max)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n + 2 < max)
    {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) { out[n++] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)); c = 0xDC00 + (c & 0x3FF); }
        out[n++] = (WCHAR)c;
    }
    if (max > 0) out[n] = 0;
    return n;
}

/* Searches a parent's children (0: the top-level windows) after the given one, by class. */
static HWND find(HWND parent, HWND after, const char *cls)
{
    desktop();
    int i = 0;
    if (after && (i = indexOf(after) + 1) == 0) return 0;
    for (; i < count; i++)
        if (windows[i].parent == parent && !strcmp(windows[i].cls, cls)) return windows[i].hwnd;
    return 0;
}

HWND FindWindowEx(HWND parent, HWND after, const WCHAR *cls, const WCHAR *name)
{
    char c[64];
    toUtf8(cls, c, sizeof c);
    return find(parent, after, c);
}

HWND FindWindow(const WCHAR *cls, const WCHAR *name) { return FindWindowEx(0, 0, cls, name); }

/* 0x052C to Progman makes the layer behind the icons, once: on Windows 10 a WorkerW that takes the
 * icon view and an empty one after it, in front of Progman; on Windows 11 24H2 a WorkerW inside Progman. */
HWND SendMessageTimeout(HWND hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam, uint32_t flags, uint32_t timeout, intptr_t *result)
{
    desktop();
    if (result) *result = 0;
    if (hwnd != find(0, 0, "Progman") || msg != 0x052C || spawned++) return 1;
    if (!strcmp(shell, "win11")) { add(hwnd, "WorkerW", count); return 1; }
    HWND iconHost = add(0, "WorkerW", indexOf(hwnd));
    add(0, "WorkerW", indexOf(iconHost) + 1);
    get(find(hwnd, 0, "SHELLDLL_DefView"))->parent = iconHost;
    return 1;
}

int EnumWindows(WNDENUMPROC proc, intptr_t lParam)
{
    desktop();
    for (int i = 0; i < count; i++)
        if (!windows[i].parent && !proc(windows[i].hwnd, lParam)) return 0;
    return 1;
}

HWND SetParent(HWND child, HWND parent)
{
    Window *w = get(child);
    HWND old = w->parent;
    w->parent = parent;
    return old;
}

int SetWindowPos(HWND hwnd, HWND after, int x, int y, int cx, int cy, uint32_t flags)
{
    Window *w = get(hwnd);
    w->rect = (RECT){ x, y, x + cx, y + cy };
    if (!(flags & SWP_NOZORDER) && after == HWND_BOTTOM)
    {
        Window keep = *w;
        int i = indexOf(hwnd);
        memmove(windows + i, windows + i + 1, (count - i - 1) * sizeof(Window));
        windows[count - 1] = keep;
    }
    return 1;
}

int32_t GetWindowLong(HWND hwnd, int index) { return index == GWL_STYLE ? get(hwnd)->style : 0; }

int32_t SetWindowLong(HWND hwnd, int index, int32_t value)
{
    if (index != GWL_STYLE) return 0;
    Window *w = get(hwnd);
    int32_t old = w->style;
    w->style = value;
    return old;
}

HWND GetForegroundWindow(void)
{
    const char *path = getenv("USER32_FOREGROUND");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return 0;
    state[0] = 0;
    RECT *r = &foreground.rect;
    int n = fscanf(f, "%63s %d %d %d %d %15s", foreground.cls, &r->left, &r->top, &r->right, &r->bottom, state);
    fclose(f);
    return n < 5 ? 0 : foreground.hwnd;
}

int GetClassName(HWND hwnd, WCHAR *name, int max) { return toUtf16(get(hwnd)->cls, name, max); }

int GetWindowRect(HWND hwnd, RECT *rect)
{
    *rect = get(hwnd)->rect;
    return 1;
}

int IsZoomed(HWND hwnd) { return hwnd == foreground.hwnd && !strcmp(state, "maximized"); }
int IsIconic(HWND hwnd) { return hwnd == foreground.hwnd && !strcmp(state, "minimized"); }
int IsWindowVisible(HWND hwnd) { return !(hwnd == foreground.hwnd && !strcmp(state, "hidden")); }

/* The wallpaper: asked for, and set again, which is printed as the stand-in's repaint. */
static char wallpaper[1040];
static int wallpaperRead;

int SystemParametersInfo(uint32_t action, uint32_t param, WCHAR *value, uint32_t winIni)
{
    if (!wallpaperRead++) snprintf(wallpaper, sizeof wallpaper, "%s", getenv("USER32_WALLPAPER") ? getenv("USER32_WALLPAPER") : "");
    if (action == SPI_GETDESKWALLPAPER) { toUtf16(wallpaper, value, (int)param); return 1; }
    if (action != SPI_SETDESKWALLPAPER) return 0;
    toUtf8(value, wallpaper, sizeof wallpaper);
    if (winIni & SPIF_SENDCHANGE) fprintf(stderr, "wallpaper: %s\n", wallpaper);
    return 1;
}

/* The same name gives the same number, from 0xC000 up. */
static char messages[64][64];
static int messageCount;

uint32_t RegisterWindowMessage(const WCHAR *name)
{
    char n[64];
    toUtf8(name, n, sizeof n);
    for (int i = 0; i < messageCount; i++) if (!strcmp(messages[i], n)) return 0xC000 + i;
    if (messageCount == 64) return 0;
    snprintf(messages[messageCount], sizeof messages[0], "%s", n);
    return 0xC000 + messageCount++;
}

int DestroyIcon(HWND icon) { return 1; }

/*
 * Stand-in for the Windows UI calls of FenviZa.Client.Native (user32.dll, dwmapi.dll, shcore.dll)
 * where there is no Windows. Built with gcc only off Windows; the exe's .config maps the three
 * DLL names onto this library for Mono. It is a machine with one 1280x1024 monitor (xvfb-run's
 * default screen) at 96 DPI and no taskbar: window properties are kept in a table, window moves,
 * capture, focus and flashing are no-ops, no key is ever down, and messages sent are dropped.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; } MONITORINFO;
typedef BOOL (*WNDENUMPROC)(void *hwnd, intptr_t lparam);

#define SCREEN_W 1280
#define SCREEN_H 1024
#define DPI 96
#define THE_MONITOR ((void *)(intptr_t)0x10001)
#define MONITORINFOF_PRIMARY 1
#define SM_CXSIZEFRAME 32
#define SM_CXPADDEDBORDER 92

/* ---------------- window properties ---------------- */

struct prop { void *hwnd; WCHAR *name; void *value; struct prop *next; };
static struct prop *props;
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }

static int wsame(const WCHAR *a, const WCHAR *b)
{
    /* Property names compare without regard to case, as atoms do. */
    for (;; a++, b++) {
        WCHAR x = *a, y = *b;
        if (x >= 'a' && x <= 'z') x -= 32;
        if (y >= 'a' && y <= 'z') y -= 32;
        if (x != y) return 0;
        if (!x) return 1;
    }
}

static struct prop **find(void *hwnd, const WCHAR *name)
{
    struct prop **p;
    for (p = &props; *p; p = &(*p)->next)
        if ((*p)->hwnd == hwnd && wsame((*p)->name, name)) return p;
    return NULL;
}

BOOL SetPropW(void *hwnd, const WCHAR *name, void *value)
{
    struct prop **p, *n = NULL;
    BOOL ok = 0;
    if (!hwnd || !name) return 0;
    pthread_mutex_lock(&gate);
    if ((p = find(hwnd, name))) { (*p)->value = value; ok = 1; }
    else if ((n = malloc(sizeof *n)) && (n->name = malloc((wlen(name) + 1) * sizeof(WCHAR)))) {
        memcpy(n->name, name, (wlen(name) + 1) * sizeof(WCHAR));
        n->hwnd = hwnd; n->value = value; n->next = props; props = n;
        ok = 1;
    } else free(n);
    pthread_mutex_unlock(&gate);
    return ok;
}

void *GetPropW(void *hwnd, const WCHAR *name)
{
    struct prop **p;
    void *v = NULL;
    if (!name) return NULL;
    pthread_mutex_lock(&gate);
    if ((p = find(hwnd, name))) v = (*p)->value;
    pthread_mutex_unlock(&gate);
    return v;
}

void *RemovePropW(void *hwnd, const WCHAR *name)
{
    struct prop **p, *gone;
    void *v = NULL;
    if (!name) return NULL;
    pthread_mutex_lock(&gate);
    if ((p = find(hwnd, name))) {
        gone = *p; v = gone->value; *p = gone->next;
        free(gone->name); free(gone);
    }
    pthread_mutex_unlock(&gate);
    return v;
}

/* The only windows known here are those that carry a property. */
BOOL EnumWindows(WNDENUMPROC proc, intptr_t lparam)
{
    void *seen[256];
    int n = 0, i, j;
    struct prop *p;
    pthread_mutex_lock(&gate);
    for (p = props; p && n < 256; p = p->next) {
        for (j = 0; j < n && seen[j] != p->hwnd; j++) ;
        if (j == n) seen[n++] = p->hwnd;
    }
    pthread_mutex_unlock(&gate);
    for (i = 0; i < n; i++)
        if (!proc(seen[i], lparam)) break;
    return 1;
}

/* ---------------- monitor and DPI ---------------- */

void *MonitorFromRect(const RECT *r, uint32_t flags) { (void)r; (void)flags; return THE_MONITOR; }
void *MonitorFromPoint(POINT pt, uint32_t flags) { (void)pt; (void)flags; return THE_MONITOR; }
void *MonitorFromWindow(void *hwnd, uint32_t flags) { (void)hwnd; (void)flags; return THE_MONITOR; }

BOOL GetMonitorInfoW(void *mon, MONITORINFO *mi)
{
    RECT full = { 0, 0, SCREEN_W, SCREEN_H };
    if (mon != THE_MONITOR || !mi || mi->cbSize < (int32_t)sizeof(MONITORINFO)) return 0;
    mi->rcMonitor = full;
    mi->rcWork = full;
    mi->dwFlags = MONITORINFOF_PRIMARY;
    return 1;
}

int32_t GetDpiForMonitor(void *mon, int32_t type, uint32_t *x, uint32_t *y)
{
    (void)type;
    if (mon != THE_MONITOR || !x || !y) return (int32_t)0x80070057; /* E_INVALIDARG */
    *x = *y = DPI;
    return 0;
}

uint32_t GetDpiForWindow(void *hwnd) { return hwnd ? DPI : 0; }

int32_t GetSystemMetricsForDpi(int32_t index, uint32_t dpi)
{
    if (index == SM_CXSIZEFRAME || index == SM_CXPADDEDBORDER) return (int32_t)(4 * dpi / 96);
    return 0;
}

int32_t GetSystemMetrics(int32_t index) { return GetSystemMetricsForDpi(index, DPI); }

BOOL GetCursorPos(POINT *pt)
{
    if (!pt) return 0;
    pt->x = SCREEN_W / 2;
    pt->y = SCREEN_H / 2;
    return 1;
}

/* ---------------- window state, moves, focus ---------------- */

/* The window's place is the toolkit's; it is not known here. */
BOOL GetWindowRect(void *hwnd, RECT *r) { (void)hwnd; if (r) memset(r, 0, sizeof *r); return 0; }
BOOL SetWindowPos(void *hwnd, void *after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags)
{ (void)hwnd; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags; return 1; }
BOOL IsZoomed(void *hwnd) { (void)hwnd; return 0; }
BOOL IsIconic(void *hwnd) { (void)hwnd; return 0; }
BOOL ReleaseCapture(void) { return 1; }
void *GetForegroundWindow(void) { return NULL; }
BOOL SetForegroundWindow(void *hwnd) { (void)hwnd; return 1; }
BOOL AllowSetForegroundWindow(uint32_t pid) { (void)pid; return 1; }
BOOL SetLayeredWindowAttributes(void *hwnd, uint32_t key, uint8_t alpha, uint32_t flags)
{ (void)hwnd; (void)key; (void)alpha; (void)flags; return 1; }
BOOL FlashWindowEx(const void *info) { (void)info; return 0; }
int16_t GetKeyState(int32_t vk) { (void)vk; return 0; }
intptr_t SendMessageW(void *hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam)
{ (void)hwnd; (void)msg; (void)wparam; (void)lparam; return 0; }

/* ---------------- dwmapi ---------------- */

int32_t DwmSetWindowAttribute(void *hwnd, uint32_t attr, const void *value, uint32_t size)
{ (void)hwnd; (void)attr; (void)value; (void)size; return 0; }

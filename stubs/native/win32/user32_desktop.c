/* Plain stand-in for user32.dll, the desktop side (windows are user32.c): one monitor (win32.h); the cursor starts at
   the monitor's centre; keys, mouse buttons and the cursor are as the user's input (keybd_event, mouse_event,
   SetCursorPos) left them, and the keyboard is the standard 101/102-key one; the input desktop is
   open (session unlocked); device contexts are handles; the system cursors and icons exist, icon files load when
   they are .ico files; event hooks are kept and hear the foreground changes; a message box, with no user to answer
   it, returns its default button. */

#include "user32.h"

#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    DWORD cbSize;
    RECT rcMonitor;
    RECT rcWork;
    DWORD dwFlags;
    WCHAR szDevice[32]; /* MONITORINFOEXW only */
} MONITORINFOEXW;

typedef BOOL (*MONITORENUMPROC)(HMONITOR, HDC, RECT *, LPARAM);
typedef void (*WINEVENTPROC)(void *hook, DWORD event, HWND hwnd, LONG idObject, LONG idChild, DWORD thread,
                             DWORD time);

#define MONITORINFOF_PRIMARY 1
#define EVENT_SYSTEM_FOREGROUND 3
#define DC_MAGIC 0x20434455u     /* "UDC " */
#define ICON_MAGIC 0x4E4F4349u   /* "ICON" */
#define HOOK_MAGIC 0x4B4F4F48u   /* "HOOK" */

typedef struct { uint32_t magic; HWND hwnd; } WindowDC;
typedef struct { uint32_t magic; } LoadedIcon;
typedef struct Hook {
    uint32_t magic;
    DWORD min, max;
    WINEVENTPROC proc;
    struct Hook *next;
} Hook;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static POINT cursor = { MONITOR_WIDTH / 2, MONITOR_HEIGHT / 2 };
static HCURSOR currentCursor;
static int desktopToken; /* the input desktop handle points here */
static Hook *hooks;
/* System cursors and icons (IDC_*, IDI_*: ids 32512..32651): one shared handle each, as Windows gives. */
static char systemImages[140];

/* The input desktop can be opened: the session is not locked. */
EXPORT HDESK OpenInputDesktop(DWORD flags, BOOL inherit, DWORD desiredAccess)
{
    (void)flags; (void)inherit; (void)desiredAccess;
    return &desktopToken;
}

EXPORT BOOL CloseDesktop(HDESK desktop)
{
    if (desktop != &desktopToken) {
        set_last_error(ERROR_INVALID_HANDLE);
        return FALSE;
    }
    return TRUE;
}

/* ---- cursor and monitors ---- */

EXPORT BOOL GetCursorPos(POINT *pt)
{
    if (!pt) {
        set_last_error(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    pthread_mutex_lock(&lock);
    *pt = cursor;
    pthread_mutex_unlock(&lock);
    return TRUE;
}

EXPORT BOOL EnumDisplayMonitors(HDC hdc, const RECT *clip, MONITORENUMPROC proc, LPARAM data)
{
    if (!proc) return FALSE;
    RECT r = { 0, 0, MONITOR_WIDTH, MONITOR_HEIGHT };
    if (clip) {
        if (clip->left > r.left) r.left = clip->left;
        if (clip->top > r.top) r.top = clip->top;
        if (clip->right < r.right) r.right = clip->right;
        if (clip->bottom < r.bottom) r.bottom = clip->bottom;
        if (r.left >= r.right || r.top >= r.bottom) return TRUE; /* the clip misses the monitor */
    }
    proc(PRIMARY_MONITOR, hdc, &r, data);
    return TRUE;
}

EXPORT BOOL GetMonitorInfoW(HMONITOR monitor, MONITORINFOEXW *info)
{
    if (monitor != PRIMARY_MONITOR || !info || info->cbSize < offsetof(MONITORINFOEXW, szDevice)) {
        set_last_error(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    RECT r = { 0, 0, MONITOR_WIDTH, MONITOR_HEIGHT };
    info->rcMonitor = r;
    info->rcWork = r;
    info->dwFlags = MONITORINFOF_PRIMARY;
    if (info->cbSize >= sizeof(MONITORINFOEXW)) utf8_to_wide("\\\\.\\DISPLAY1", info->szDevice, 32);
    return TRUE;
}
EXPORT_ALIAS(GetMonitorInfoW, GetMonitorInfo)

/* ---- message box ---- */

/* Nobody is there to click: the box "returns" its default button, as pressing Enter would. */
EXPORT int MessageBoxW(HWND hwnd, LPCWSTR text, LPCWSTR caption, UINT type)
{
    (void)hwnd;
    static const int buttons[7][3] = {
        { 1, 0, 0 },   /* MB_OK: IDOK */
        { 1, 2, 0 },   /* MB_OKCANCEL */
        { 3, 4, 5 },   /* MB_ABORTRETRYIGNORE */
        { 6, 7, 2 },   /* MB_YESNOCANCEL */
        { 6, 7, 0 },   /* MB_YESNO */
        { 4, 2, 0 },   /* MB_RETRYCANCEL */
        { 2, 10, 11 }, /* MB_CANCELTRYCONTINUE */
    };
    UINT kind = type & 0xF, def = (type >> 8) & 0xF;
    if (kind > 6) kind = 0;
    if (def > 2 || buttons[kind][def] == 0) def = 0;

    /* Show it where a host without a screen can: on stderr. */
    char line[1024];
    size_t n = 0;
    for (int part = 0; part < 2; part++) {
        LPCWSTR s = part ? text : caption;
        for (size_t i = 0; s && s[i] && n < sizeof line - 4; i++) line[n++] = s[i] < 0x80 ? (char)s[i] : '?';
        if (!part && n < sizeof line - 4) { line[n++] = ':'; line[n++] = ' '; }
    }
    line[n] = 0;
    fprintf(stderr, "[user32 MessageBox] %s\n", line);
    return buttons[kind][def];
}

/* ---- keyboard and mouse: the state the user's input leaves (keybd_event, mouse_event, SetCursorPos) ---- */

static BYTE keys[256]; /* 0x80 while down, 1 when pressed since the last GetAsyncKeyState of it */

static void set_key(BYTE vk, int down)
{
    pthread_mutex_lock(&lock);
    keys[vk] = down ? 0x81 : keys[vk] & 1;
    pthread_mutex_unlock(&lock);
}

EXPORT short GetAsyncKeyState(int vk)
{
    if (vk < 0 || vk > 255) return 0;
    pthread_mutex_lock(&lock);
    short state = (short)((keys[vk] & 0x80 ? 0x8000 : 0) | (keys[vk] & 1));
    keys[vk] &= 0x80;
    pthread_mutex_unlock(&lock);
    return state;
}

/* KEYEVENTF_KEYUP (2) releases the key. */
EXPORT void keybd_event(BYTE vk, BYTE scan, DWORD flags, uintptr_t extra)
{
    (void)scan; (void)extra;
    set_key(vk, !(flags & 2));
}

/* Kept on the screen, as Windows clips it. */
EXPORT BOOL SetCursorPos(int x, int y)
{
    pthread_mutex_lock(&lock);
    cursor = (POINT){ x < 0 ? 0 : x >= MONITOR_WIDTH ? MONITOR_WIDTH - 1 : x, y < 0 ? 0 : y >= MONITOR_HEIGHT ? MONITOR_HEIGHT - 1 : y };
    pthread_mutex_unlock(&lock);
    return TRUE;
}

/* MOUSEEVENTF_MOVE (1, relative; with ABSOLUTE 0x8000 in 0..65535 across the screen), LEFTDOWN 2, LEFTUP 4,
   RIGHTDOWN 8, RIGHTUP 0x10: the buttons are VK_LBUTTON (1) and VK_RBUTTON (2). */
EXPORT void mouse_event(DWORD flags, DWORD dx, DWORD dy, DWORD data, uintptr_t extra)
{
    (void)data; (void)extra;
    if (flags & 0x8000) SetCursorPos((int)((uint64_t)dx * MONITOR_WIDTH / 65536), (int)((uint64_t)dy * MONITOR_HEIGHT / 65536));
    else if (flags & 1) SetCursorPos(cursor.x + (int)dx, cursor.y + (int)dy);
    for (int b = 0; b < 2; b++)
        if (flags & (6 << 2 * b)) set_key((BYTE)(b + 1), (flags & (2 << 2 * b)) != 0);
}

/* The standard keyboard: type 4 (enhanced 101/102-key), subtype 0, 12 function keys. */
EXPORT int GetKeyboardType(int typeFlag)
{
    switch (typeFlag) {
    case 0: return 4;
    case 1: return 0;
    case 2: return 12;
    default: return 0;
    }
}

/* ---- coordinates, monitors, dpi ---- */

EXPORT BOOL ScreenToClient(HWND hwnd, POINT *pt)
{
    RECT r;
    if (!pt || !window_rect(hwnd, &r)) return FALSE;
    pt->x -= r.left;
    pt->y -= r.top;
    return TRUE;
}

/* MONITOR_DEFAULTTONULL (0) gives no monitor off the screen; the other flags the one monitor. */
static HMONITOR monitor_for(const RECT *r, DWORD flags)
{
    int on = r->left < MONITOR_WIDTH && r->right > 0 && r->top < MONITOR_HEIGHT && r->bottom > 0;
    return on || flags != 0 ? PRIMARY_MONITOR : NULL;
}

EXPORT HMONITOR MonitorFromPoint(POINT pt, DWORD flags)
{
    RECT r = { pt.x, pt.y, pt.x + 1, pt.y + 1 };
    return monitor_for(&r, flags);
}

EXPORT HMONITOR MonitorFromWindow(HWND hwnd, DWORD flags)
{
    RECT r;
    if (!window_rect(hwnd, &r)) return flags ? PRIMARY_MONITOR : NULL;
    if (r.right <= r.left) r.right = r.left + 1; /* a window of no size lies at its corner */
    if (r.bottom <= r.top) r.bottom = r.top + 1;
    return monitor_for(&r, flags);
}

EXPORT UINT GetDpiForWindow(HWND hwnd)
{
    RECT r;
    return window_rect(hwnd, &r) ? MONITOR_DPI : 0;
}

/* ---- device contexts ---- */

/* A window's (or, for NULL, the screen's) device context; GDI draws into it nothing anyone sees. */
EXPORT HDC GetDC(HWND hwnd)
{
    RECT r;
    if (hwnd && !window_rect(hwnd, &r)) return NULL;
    WindowDC *dc = malloc(sizeof(WindowDC));
    dc->magic = DC_MAGIC;
    dc->hwnd = hwnd;
    return dc;
}

EXPORT int ReleaseDC(HWND hwnd, HDC hdc)
{
    WindowDC *dc = hdc;
    if (!dc || dc->magic != DC_MAGIC || dc->hwnd != hwnd) return 0;
    dc->magic = 0;
    free(dc);
    return 1;
}

/* ---- cursors and icons ---- */

static void *system_image(HINSTANCE hInstance, const void *name)
{
    uintptr_t id = (uintptr_t)name;
    if (hInstance || id < 32512 || id >= 32512 + sizeof systemImages) {
        set_last_error(ERROR_RESOURCE_NAME_NOT_FOUND); /* the executable carries no resources */
        return NULL;
    }
    return &systemImages[id - 32512];
}

EXPORT HCURSOR LoadCursorW(HINSTANCE hInstance, LPCWSTR name) { return system_image(hInstance, name); }
EXPORT_ALIAS(LoadCursorW, LoadCursor)

EXPORT HICON LoadIconW(HINSTANCE hInstance, LPCWSTR name) { return system_image(hInstance, name); }
EXPORT_ALIAS(LoadIconW, LoadIcon)

/* Returns the previous cursor. */
EXPORT HCURSOR SetCursor(HCURSOR cursorHandle)
{
    pthread_mutex_lock(&lock);
    HCURSOR previous = currentCursor;
    currentCursor = cursorHandle;
    pthread_mutex_unlock(&lock);
    return previous;
}

/* IMAGE_ICON (1) / IMAGE_CURSOR (2) from a file (LR_LOADFROMFILE 0x10) that is an .ico/.cur; system ones by id. */
EXPORT void *LoadImageW(HINSTANCE hInstance, LPCWSTR name, UINT type, int cx, int cy, UINT flags)
{
    (void)cx; (void)cy;
    if (!(flags & 0x10)) return type == 0 ? NULL : system_image(hInstance, name);
    char path[4096];
    unsigned char header[4] = { 0 };
    wide_to_utf8(name, path, sizeof path);
    FILE *f = fopen(path, "rb");
    size_t n = f ? fread(header, 1, sizeof header, f) : 0;
    if (f) fclose(f);
    if (!f || n < 4 || header[0] || header[1] || header[2] != (type == 2 ? 2 : 1) || header[3] || (type != 1 && type != 2)) {
        set_last_error(f ? ERROR_INVALID_PARAMETER : ERROR_FILE_NOT_FOUND);
        return NULL;
    }
    LoadedIcon *icon = malloc(sizeof(LoadedIcon));
    icon->magic = ICON_MAGIC;
    return icon;
}
EXPORT_ALIAS(LoadImageW, LoadImage)

EXPORT BOOL DestroyIcon(HICON handle)
{
    if ((char *)handle >= systemImages && (char *)handle < systemImages + sizeof systemImages) return TRUE;
    LoadedIcon *icon = handle;
    if (!icon || icon->magic != ICON_MAGIC) {
        set_last_error(ERROR_INVALID_CURSOR_HANDLE);
        return FALSE;
    }
    icon->magic = 0;
    free(icon);
    return TRUE;
}

/* ---- event hooks ---- */

EXPORT void *SetWinEventHook(DWORD min, DWORD max, HMODULE module, WINEVENTPROC proc, DWORD pid, DWORD thread,
                             DWORD flags)
{
    (void)module; (void)pid; (void)thread; (void)flags;
    if (!proc || min > max) {
        set_last_error(ERROR_INVALID_PARAMETER);
        return NULL;
    }
    Hook *h = calloc(1, sizeof(Hook));
    *h = (Hook){ HOOK_MAGIC, min, max, proc, NULL };
    pthread_mutex_lock(&lock);
    h->next = hooks;
    hooks = h;
    pthread_mutex_unlock(&lock);
    return h;
}

EXPORT BOOL UnhookWinEvent(void *hook)
{
    pthread_mutex_lock(&lock);
    Hook **p = &hooks;
    while (*p && *p != hook) p = &(*p)->next;
    Hook *h = *p;
    if (h) *p = h->next;
    pthread_mutex_unlock(&lock);
    if (!h) {
        set_last_error(ERROR_INVALID_HOOK_HANDLE);
        return FALSE;
    }
    h->magic = 0;
    free(h);
    return TRUE;
}

void notify_foreground(HWND hwnd)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    DWORD now = (DWORD)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
    DWORD thread = (DWORD)syscall(SYS_gettid);
    pthread_mutex_lock(&lock);
    WINEVENTPROC procs[32];
    void *handles[32];
    int n = 0;
    for (Hook *h = hooks; h && n < 32; h = h->next)
        if (h->min <= EVENT_SYSTEM_FOREGROUND && EVENT_SYSTEM_FOREGROUND <= h->max) {
            procs[n] = h->proc;
            handles[n++] = h;
        }
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < n; i++) procs[i](handles[i], EVENT_SYSTEM_FOREGROUND, hwnd, 0, 0, thread, now);
}

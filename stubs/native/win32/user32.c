/* Plain stand-in for user32.dll: windows and window classes are kept in memory and their window procedures are
   called as Windows calls them (WM_NCCREATE/WM_CREATE on creation, WM_DESTROY/WM_NCDESTROY on destruction); one
   monitor (win32.h); the cursor rests at the monitor's centre; the input desktop is open (session unlocked);
   a message box, with no user to answer it, returns its default button. */

#include "win32.h"

#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef LRESULT (*WNDPROC)(HWND, UINT, WPARAM, LPARAM);

typedef struct {
    UINT cbSize;
    UINT style;
    WNDPROC lpfnWndProc;
    int cbClsExtra;
    int cbWndExtra;
    HINSTANCE hInstance;
    HICON hIcon;
    HCURSOR hCursor;
    HBRUSH hbrBackground;
    LPCWSTR lpszMenuName;
    LPCWSTR lpszClassName;
    HICON hIconSm;
} WNDCLASSEXW;

typedef struct {
    void *lpCreateParams;
    HINSTANCE hInstance;
    HMENU hMenu;
    HWND hwndParent;
    int cy, cx, y, x;
    LONG style;
    LPCWSTR lpszName;
    LPCWSTR lpszClass;
    DWORD dwExStyle;
} CREATESTRUCTW;

typedef struct {
    DWORD cbSize;
    RECT rcMonitor;
    RECT rcWork;
    DWORD dwFlags;
    WCHAR szDevice[32]; /* MONITORINFOEXW only */
} MONITORINFOEXW;

typedef BOOL (*MONITORENUMPROC)(HMONITOR, HDC, RECT *, LPARAM);

#define WM_CREATE 0x0001
#define WM_DESTROY 0x0002
#define WM_NCCREATE 0x0081
#define WM_NCDESTROY 0x0082
#define WS_VISIBLE 0x10000000
#define WS_MINIMIZE 0x20000000
#define MONITORINFOF_PRIMARY 1
#define MAKEINTATOM_MAX 0xFFFF

typedef struct WndClass {
    ATOM atom;
    WCHAR *name;
    HINSTANCE hInstance;
    WNDPROC proc;
    struct WndClass *next;
} WndClass;

typedef struct Window {
    uint32_t magic;
    WndClass *cls;
    WNDPROC proc;
    WCHAR *title;
    int visible, minimized;
    DWORD threadId;
    struct Window *next;
} Window;

#define WINDOW_MAGIC 0x574E4457u

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static WndClass *classes;
static ATOM nextAtom = 0xC000;
static Window *windows;
static HWND foreground;
static POINT cursor = { MONITOR_WIDTH / 2, MONITOR_HEIGHT / 2 };
static int desktopToken; /* the input desktop handle points here */

static WCHAR *wdup(LPCWSTR s)
{
    size_t n = wlen(s);
    WCHAR *d = malloc((n + 1) * sizeof(WCHAR));
    if (s) memcpy(d, s, n * sizeof(WCHAR));
    d[n] = 0;
    return d;
}

static int is_atom(LPCWSTR name) { return (uintptr_t)name <= MAKEINTATOM_MAX; }

static WndClass *find_class(LPCWSTR name)
{
    for (WndClass *c = classes; c; c = c->next)
        if (is_atom(name) ? c->atom == (ATOM)(uintptr_t)name : wieq(c->name, name)) return c;
    return NULL;
}

static Window *find_window(HWND hwnd)
{
    for (Window *w = windows; w; w = w->next)
        if ((HWND)w == hwnd) return w;
    return NULL;
}

/* ---- window classes and windows ---- */

EXPORT ATOM RegisterClassExW(const WNDCLASSEXW *wc)
{
    if (!wc || !wc->lpszClassName || !wc->lpfnWndProc) {
        set_last_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    pthread_mutex_lock(&lock);
    if (find_class(wc->lpszClassName)) {
        pthread_mutex_unlock(&lock);
        set_last_error(ERROR_CLASS_ALREADY_EXISTS);
        return 0;
    }
    WndClass *c = calloc(1, sizeof(WndClass));
    c->atom = nextAtom++;
    c->name = wdup(wc->lpszClassName);
    c->hInstance = wc->hInstance;
    c->proc = wc->lpfnWndProc;
    c->next = classes;
    classes = c;
    pthread_mutex_unlock(&lock);
    set_last_error(ERROR_SUCCESS);
    return c->atom;
}
EXPORT_ALIAS(RegisterClassExW, RegisterClassEx)

EXPORT BOOL UnregisterClassW(LPCWSTR className, HINSTANCE hInstance)
{
    (void)hInstance;
    pthread_mutex_lock(&lock);
    for (WndClass **p = &classes; *p; p = &(*p)->next) {
        WndClass *c = *p;
        if (is_atom(className) ? c->atom == (ATOM)(uintptr_t)className : wieq(c->name, className)) {
            *p = c->next;
            pthread_mutex_unlock(&lock);
            free(c->name);
            free(c);
            set_last_error(ERROR_SUCCESS);
            return TRUE;
        }
    }
    pthread_mutex_unlock(&lock);
    set_last_error(ERROR_CLASS_DOES_NOT_EXIST);
    return FALSE;
}
EXPORT_ALIAS(UnregisterClassW, UnregisterClass)

static void unlink_window(Window *w)
{
    pthread_mutex_lock(&lock);
    for (Window **p = &windows; *p; p = &(*p)->next)
        if (*p == w) { *p = w->next; break; }
    if (foreground == (HWND)w) foreground = NULL;
    pthread_mutex_unlock(&lock);
    w->magic = 0;
    free(w->title);
    free(w);
}

EXPORT HWND CreateWindowExW(DWORD exStyle, LPCWSTR className, LPCWSTR windowName, DWORD style, int x, int y,
                            int width, int height, HWND parent, HMENU menu, HINSTANCE hInstance, void *param)
{
    pthread_mutex_lock(&lock);
    WndClass *c = find_class(className);
    if (!c) {
        pthread_mutex_unlock(&lock);
        set_last_error(ERROR_CANNOT_FIND_WND_CLASS);
        return NULL;
    }
    Window *w = calloc(1, sizeof(Window));
    w->magic = WINDOW_MAGIC;
    w->cls = c;
    w->proc = c->proc;
    w->title = wdup(windowName);
    w->visible = (style & WS_VISIBLE) != 0;
    w->minimized = (style & WS_MINIMIZE) != 0;
    w->threadId = (DWORD)syscall(SYS_gettid);
    w->next = windows;
    windows = w;
    if (w->visible) foreground = (HWND)w;
    pthread_mutex_unlock(&lock);

    CREATESTRUCTW cs = { param, hInstance, menu, parent, height, width, y, x, (LONG)style, windowName, className,
                         exStyle };
    HWND hwnd = (HWND)w;
    if (!w->proc(hwnd, WM_NCCREATE, 0, (LPARAM)&cs) || w->proc(hwnd, WM_CREATE, 0, (LPARAM)&cs) == -1) {
        w->proc(hwnd, WM_NCDESTROY, 0, 0);
        unlink_window(w);
        return NULL;
    }
    set_last_error(ERROR_SUCCESS);
    return hwnd;
}
EXPORT_ALIAS(CreateWindowExW, CreateWindowEx)

EXPORT BOOL DestroyWindow(HWND hwnd)
{
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    pthread_mutex_unlock(&lock);
    if (!w) {
        set_last_error(ERROR_INVALID_WINDOW_HANDLE);
        return FALSE;
    }
    w->proc(hwnd, WM_DESTROY, 0, 0);
    w->proc(hwnd, WM_NCDESTROY, 0, 0);
    unlink_window(w);
    set_last_error(ERROR_SUCCESS);
    return TRUE;
}

EXPORT LRESULT DefWindowProcW(HWND hwnd, UINT msg, WPARAM wParam, LPARAM lParam)
{
    (void)hwnd; (void)wParam; (void)lParam;
    return msg == WM_NCCREATE ? TRUE : 0;
}
EXPORT_ALIAS(DefWindowProcW, DefWindowProc)

/* Returns whether the window was visible before. */
EXPORT BOOL ShowWindow(HWND hwnd, int cmdShow)
{
    enum { SW_HIDE = 0, SW_SHOWNORMAL = 1, SW_SHOWMINIMIZED = 2, SW_SHOWMAXIMIZED = 3, SW_SHOW = 5,
           SW_MINIMIZE = 6, SW_SHOWMINNOACTIVE = 7, SW_RESTORE = 9, SW_FORCEMINIMIZE = 11 };
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    int was = w ? w->visible : 0;
    if (w) {
        w->visible = cmdShow != SW_HIDE;
        if (cmdShow == SW_SHOWMINIMIZED || cmdShow == SW_MINIMIZE || cmdShow == SW_SHOWMINNOACTIVE
            || cmdShow == SW_FORCEMINIMIZE)
            w->minimized = 1;
        else if (cmdShow == SW_SHOWNORMAL || cmdShow == SW_SHOWMAXIMIZED || cmdShow == SW_RESTORE)
            w->minimized = 0;
        if (cmdShow == SW_SHOWNORMAL || cmdShow == SW_SHOWMAXIMIZED || cmdShow == SW_SHOW || cmdShow == SW_RESTORE)
            foreground = hwnd;
        else if (foreground == hwnd && (cmdShow == SW_HIDE || w->minimized))
            foreground = NULL;
    }
    pthread_mutex_unlock(&lock);
    return was;
}

EXPORT HWND GetForegroundWindow(void) { return foreground; }

EXPORT int GetWindowTextW(HWND hwnd, LPWSTR buf, int maxCount)
{
    if (!buf || maxCount <= 0) return 0;
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    int n = 0;
    if (w) {
        n = (int)wlen(w->title);
        if (n > maxCount - 1) n = maxCount - 1;
        memcpy(buf, w->title, (size_t)n * sizeof(WCHAR));
    } else {
        set_last_error(ERROR_INVALID_WINDOW_HANDLE);
    }
    buf[n] = 0;
    pthread_mutex_unlock(&lock);
    return n;
}
EXPORT_ALIAS(GetWindowTextW, GetWindowText)

EXPORT DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *processId)
{
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    DWORD tid = w ? w->threadId : 0;
    pthread_mutex_unlock(&lock);
    if (!w) {
        set_last_error(ERROR_INVALID_WINDOW_HANDLE);
        return 0;
    }
    if (processId) *processId = (DWORD)getpid();
    return tid;
}

/* ---- desktop ---- */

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

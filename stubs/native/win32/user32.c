/* Plain stand-in for user32.dll (windows; the desktop side is user32_desktop.c): windows and window classes are
   kept in memory with their rectangles, styles and layered attributes, and their window procedures are called as
   Windows calls them (WM_NCCREATE/WM_CREATE on creation, WM_DESTROY/WM_NCDESTROY on destruction, SendMessage,
   DispatchMessage); the host can bring another application's window to the front. Nothing is posted; an
   invalidated window gets WM_PAINT from PeekMessage until it is painted. */

#include "user32.h"

#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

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
    HWND hwnd;
    UINT message;
    WPARAM wParam;
    LPARAM lParam;
    DWORD time;
    POINT pt;
} MSG;

#define WM_CREATE 0x0001
#define WM_DESTROY 0x0002
#define WM_NCCREATE 0x0081
#define WM_NCDESTROY 0x0082
#define WS_VISIBLE 0x10000000
#define WS_MINIMIZE 0x20000000
#define WM_PAINT 0x000F
#define WS_EX_LAYERED 0x00080000
#define CW_USEDEFAULT ((int)0x80000000)
#define HWND_MESSAGE ((HWND)(intptr_t)-3)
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
    int visible, minimized, dirty;
    RECT rect;
    DWORD style, exStyle;
    HWND parent;
    LONG_PTR userData;
    DWORD layeredKey, layeredFlags;
    BYTE layeredAlpha;
    void *region;
    DWORD threadId, processId; /* processId 0: this process */
    struct Window *next;
} Window;

#define WINDOW_MAGIC 0x574E4457u

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static WndClass *classes;
static ATOM nextAtom = 0xC000;
static Window *windows;
static HWND foreground;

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

/* Makes hwnd (or nobody) the foreground window; the hooks hear of a change. */
static void set_foreground(HWND hwnd)
{
    pthread_mutex_lock(&lock);
    int changed = foreground != hwnd;
    foreground = hwnd;
    pthread_mutex_unlock(&lock);
    if (changed && hwnd) notify_foreground(hwnd);
}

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
    if (x == CW_USEDEFAULT) x = y = 0;
    if (width == CW_USEDEFAULT) width = height = 0;
    w->rect = (RECT){ x, y, x + width, y + height };
    w->style = style;
    w->exStyle = exStyle;
    w->parent = parent;
    w->threadId = (DWORD)syscall(SYS_gettid);
    w->next = windows;
    windows = w;
    pthread_mutex_unlock(&lock);
    if (w->visible) set_foreground((HWND)w);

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
    (void)wParam; (void)lParam;
    if (msg == WM_PAINT) { /* painted with nothing: the window is valid again */
        PAINTSTRUCT ps = { 0 };
        EndPaint(hwnd, &ps);
    }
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
    HWND before = foreground;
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
    HWND after = foreground;
    pthread_mutex_unlock(&lock);
    if (after != before && after) notify_foreground(after);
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
    DWORD tid = w ? w->threadId : 0, pid = w && w->processId ? w->processId : (DWORD)getpid();
    pthread_mutex_unlock(&lock);
    if (!w) {
        set_last_error(ERROR_INVALID_WINDOW_HANDLE);
        return 0;
    }
    if (processId) *processId = pid;
    return tid;
}

/* Not in Windows: the host's stand-in for the user bringing another application's window (of process `pid`, the
   screen's size, titled `title`) to the front. Returns the window. */
EXPORT HWND StandInForegroundWindow(LPCWSTR title, DWORD pid)
{
    static const WCHAR name[] = { 'A', 'p', 'p', 0 };
    WNDCLASSEXW wc = { .cbSize = sizeof wc, .lpfnWndProc = DefWindowProcW, .lpszClassName = name };
    RegisterClassExW(&wc); /* fails, harmlessly, after the first */
    HWND hwnd = CreateWindowExW(0, name, title, 0, 0, 0, MONITOR_WIDTH, MONITOR_HEIGHT, NULL, NULL, NULL, NULL);
    pthread_mutex_lock(&lock);
    find_window(hwnd)->processId = pid;
    pthread_mutex_unlock(&lock);
    ShowWindow(hwnd, 5); /* SW_SHOW: it becomes the foreground window */
    return hwnd;
}

/* ---- window state ---- */

typedef BOOL (*WNDENUMPROC)(HWND, LPARAM);

BOOL window_rect(HWND hwnd, RECT *rect)
{
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    if (w) *rect = w->rect;
    pthread_mutex_unlock(&lock);
    if (!w) set_last_error(ERROR_INVALID_WINDOW_HANDLE);
    return w != NULL;
}

/* Top-level windows (not children, not message-only), newest first; stops when the callback returns FALSE. */
EXPORT BOOL EnumWindows(WNDENUMPROC proc, LPARAM lParam)
{
    if (!proc) return FALSE;
    pthread_mutex_lock(&lock);
    size_t n = 0, cap = 16;
    HWND *list = malloc(cap * sizeof(HWND));
    for (Window *w = windows; w; w = w->next) {
        if (w->parent) continue;
        if (n == cap) list = realloc(list, (cap *= 2) * sizeof(HWND));
        list[n++] = (HWND)w;
    }
    pthread_mutex_unlock(&lock);
    for (size_t i = 0; i < n; i++) {
        pthread_mutex_lock(&lock);
        int alive = find_window(list[i]) != NULL;
        pthread_mutex_unlock(&lock);
        if (alive && !proc(list[i], lParam)) break;
    }
    free(list);
    return TRUE;
}

EXPORT int GetClassNameW(HWND hwnd, LPWSTR buf, int maxCount)
{
    if (!buf || maxCount <= 0) return 0;
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    int n = w ? (int)wlen(w->cls->name) : 0;
    if (n > maxCount - 1) n = maxCount - 1;
    if (w) memcpy(buf, w->cls->name, (size_t)n * sizeof(WCHAR));
    buf[n] = 0;
    pthread_mutex_unlock(&lock);
    if (!w) set_last_error(ERROR_INVALID_WINDOW_HANDLE);
    return n;
}
EXPORT_ALIAS(GetClassNameW, GetClassName)

/* GA_PARENT (1) the parent; GA_ROOT (2) / GA_ROOTOWNER (3) the top of the parent chain. */
EXPORT HWND GetAncestor(HWND hwnd, UINT flags)
{
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    HWND result = NULL;
    if (w && flags == 1) result = find_window(w->parent) ? w->parent : NULL;
    else if (w && (flags == 2 || flags == 3)) {
        while (find_window(w->parent)) w = find_window(w->parent);
        result = (HWND)w;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

EXPORT BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    return rect && window_rect(hwnd, rect);
}

/* The client area is the whole window (no non-client frame is drawn here). */
EXPORT BOOL GetClientRect(HWND hwnd, RECT *rect)
{
    RECT r;
    if (!rect || !window_rect(hwnd, &r)) return FALSE;
    *rect = (RECT){ 0, 0, r.right - r.left, r.bottom - r.top };
    return TRUE;
}

EXPORT BOOL SetWindowPos(HWND hwnd, HWND after, int x, int y, int cx, int cy, UINT flags)
{
    enum { SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40, SWP_HIDEWINDOW = 0x80 };
    (void)after;
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    if (w) {
        RECT r = w->rect;
        if (!(flags & SWP_NOMOVE)) r = (RECT){ x, y, x + r.right - r.left, y + r.bottom - r.top };
        if (!(flags & SWP_NOSIZE)) { r.right = r.left + cx; r.bottom = r.top + cy; }
        w->rect = r;
        if (flags & SWP_SHOWWINDOW) w->visible = 1;
        if (flags & SWP_HIDEWINDOW) w->visible = 0;
    }
    int activate = w && (flags & SWP_SHOWWINDOW) && !(flags & SWP_NOACTIVATE);
    pthread_mutex_unlock(&lock);
    if (!w) {
        set_last_error(ERROR_INVALID_WINDOW_HANDLE);
        return FALSE;
    }
    if (activate) set_foreground(hwnd);
    return TRUE;
}

EXPORT BOOL IsWindowVisible(HWND hwnd)
{
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    int visible = w && w->visible;
    pthread_mutex_unlock(&lock);
    return visible;
}

EXPORT BOOL SetForegroundWindow(HWND hwnd)
{
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    pthread_mutex_unlock(&lock);
    if (!w) return FALSE;
    set_foreground(hwnd);
    return TRUE;
}

/* GWLP_WNDPROC (-4), GWL_STYLE (-16), GWL_EXSTYLE (-20), GWLP_USERDATA (-21); the previous value is returned. */
static LONG_PTR *window_long(Window *w, int index, LONG_PTR *scratch)
{
    switch (index) {
    case -4: *scratch = (LONG_PTR)w->proc; return scratch;
    case -16: *scratch = w->style; return scratch;
    case -20: *scratch = w->exStyle; return scratch;
    case -21: return &w->userData;
    default: return NULL;
    }
}

EXPORT LONG_PTR GetWindowLongPtrW(HWND hwnd, int index)
{
    LONG_PTR scratch, value = 0;
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    LONG_PTR *slot = w ? window_long(w, index, &scratch) : NULL;
    if (slot) value = *slot;
    pthread_mutex_unlock(&lock);
    set_last_error(!w ? ERROR_INVALID_WINDOW_HANDLE : !slot ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS);
    return value;
}

EXPORT LONG_PTR SetWindowLongPtrW(HWND hwnd, int index, LONG_PTR value)
{
    LONG_PTR scratch, previous = 0;
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    LONG_PTR *slot = w ? window_long(w, index, &scratch) : NULL;
    if (slot) {
        previous = *slot;
        if (index == -4) w->proc = (WNDPROC)value;
        else if (index == -16) w->style = (DWORD)value;
        else if (index == -20) w->exStyle = (DWORD)value;
        else *slot = value;
    }
    pthread_mutex_unlock(&lock);
    set_last_error(!w ? ERROR_INVALID_WINDOW_HANDLE : !slot ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS);
    return previous;
}

EXPORT BOOL SetLayeredWindowAttributes(HWND hwnd, DWORD key, BYTE alpha, DWORD flags)
{
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    int ok = w && (w->exStyle & WS_EX_LAYERED);
    if (ok) {
        w->layeredKey = key;
        w->layeredAlpha = alpha;
        w->layeredFlags = flags;
    }
    pthread_mutex_unlock(&lock);
    if (!ok) set_last_error(w ? ERROR_INVALID_PARAMETER : ERROR_INVALID_WINDOW_HANDLE);
    return ok;
}

/* As Windows: only a layered window whose attributes were set answers. */
EXPORT BOOL GetLayeredWindowAttributes(HWND hwnd, DWORD *key, BYTE *alpha, DWORD *flags)
{
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    int ok = w && (w->exStyle & WS_EX_LAYERED) && w->layeredFlags;
    if (ok) {
        if (key) *key = w->layeredKey;
        if (alpha) *alpha = w->layeredAlpha;
        if (flags) *flags = w->layeredFlags;
    }
    pthread_mutex_unlock(&lock);
    if (!ok) set_last_error(w ? ERROR_INVALID_PARAMETER : ERROR_INVALID_WINDOW_HANDLE);
    return ok;
}

/* The window keeps the region (the system owns it from here); NULL clears it. */
EXPORT int SetWindowRgn(HWND hwnd, void *region, BOOL redraw)
{
    (void)redraw;
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    if (w) w->region = region;
    pthread_mutex_unlock(&lock);
    return w != NULL;
}

/* ---- messages and painting ---- */

EXPORT LRESULT SendMessageW(HWND hwnd, UINT msg, WPARAM wParam, LPARAM lParam)
{
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    WNDPROC proc = w ? w->proc : NULL;
    pthread_mutex_unlock(&lock);
    if (!proc) {
        set_last_error(ERROR_INVALID_WINDOW_HANDLE);
        return 0;
    }
    return proc(hwnd, msg, wParam, lParam);
}
EXPORT_ALIAS(SendMessageW, SendMessage)

/* Nothing is ever posted; an invalidated visible window (of the filter) gets WM_PAINT until it is painted. */
EXPORT BOOL PeekMessageW(MSG *msg, HWND hwnd, UINT min, UINT max, UINT remove)
{
    (void)remove;
    if (!msg) return FALSE;
    if ((min || max) && (WM_PAINT < min || WM_PAINT > max)) return FALSE;
    pthread_mutex_lock(&lock);
    Window *found = NULL;
    for (Window *w = windows; w && !found; w = w->next)
        if (w->dirty && w->visible && (!hwnd || (HWND)w == hwnd)) found = w;
    pthread_mutex_unlock(&lock);
    if (!found) return FALSE;
    *msg = (MSG){ (HWND)found, WM_PAINT, 0, 0, 0, { 0, 0 } };
    return TRUE;
}
EXPORT_ALIAS(PeekMessageW, PeekMessage)

EXPORT LRESULT DispatchMessageW(const MSG *msg)
{
    return msg ? SendMessageW(msg->hwnd, msg->message, msg->wParam, msg->lParam) : 0;
}
EXPORT_ALIAS(DispatchMessageW, DispatchMessage)

EXPORT BOOL InvalidateRect(HWND hwnd, const RECT *rect, BOOL erase)
{
    (void)rect; (void)erase;
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    if (w) w->dirty = 1;
    pthread_mutex_unlock(&lock);
    return w != NULL;
}

EXPORT HDC BeginPaint(HWND hwnd, PAINTSTRUCT *ps)
{
    RECT r;
    if (!ps || !GetClientRect(hwnd, &r)) return NULL;
    memset(ps, 0, sizeof *ps);
    ps->hdc = GetDC(hwnd);
    ps->rcPaint = r;
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    if (w) w->dirty = 0;
    pthread_mutex_unlock(&lock);
    return ps->hdc;
}

EXPORT BOOL EndPaint(HWND hwnd, const PAINTSTRUCT *ps)
{
    pthread_mutex_lock(&lock);
    Window *w = find_window(hwnd);
    if (w) w->dirty = 0;
    pthread_mutex_unlock(&lock);
    if (ps && ps->hdc) ReleaseDC(hwnd, ps->hdc);
    return TRUE;
}

/* Plain stand-in for WebViewHost (the native WebView2 host). It keeps the callbacks it is given; the environment is
   ready at once; each webview is a window of the user32 stand-in (linked), moved, shown, hidden, focused and made
   click-through as asked, and keeps its page (the name in its URL, .../src/renderer/<page>/index.html). A created
   webview reports ready and its navigation completed. The pages are played by the host: what Unity posts to a page
   goes to the host's page listener (WVH_SetPageListener), and the host posts as a page would
   (window.chrome.webview.postMessage) through WVH_PostAsPage. Focus moving between webviews reports focused/blur.
   Events and messages are called on the caller's thread. */

#include "win32/win32.h"

#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* From the user32 stand-in (user32.dll, next to this library). */
typedef LRESULT (*WNDPROC)(HWND, UINT, WPARAM, LPARAM);
typedef struct { UINT cbSize, style; WNDPROC proc; int clsExtra, wndExtra; HINSTANCE inst; HICON icon; HCURSOR cursor;
                 HBRUSH background; LPCWSTR menuName, className; HICON iconSm; } WNDCLASSEXW;
ATOM RegisterClassExW(const WNDCLASSEXW *wc);
HWND CreateWindowExW(DWORD exStyle, LPCWSTR cls, LPCWSTR name, DWORD style, int x, int y, int w, int h, HWND parent,
                     HMENU menu, HINSTANCE inst, void *param);
BOOL DestroyWindow(HWND hwnd);
LRESULT DefWindowProcW(HWND hwnd, UINT msg, WPARAM wParam, LPARAM lParam);
BOOL ShowWindow(HWND hwnd, int cmd);
BOOL SetWindowPos(HWND hwnd, HWND after, int x, int y, int w, int h, UINT flags);
BOOL SetForegroundWindow(HWND hwnd);
LONG_PTR GetWindowLongPtrW(HWND hwnd, int index);
LONG_PTR SetWindowLongPtrW(HWND hwnd, int index, LONG_PTR value);

typedef void (*WebMessageCallback)(int id, LPCWSTR json);
typedef void (*EventCallback)(int id, int code, LPCWSTR detailJson);
typedef void (*PageListener)(LPCWSTR page, LPCWSTR json);

typedef struct {
    HWND ownerHwnd;
    int x, y, width, height, composition, transparentBackground, framed;
    LPCWSTR title;
    int toolWindow, noActivate, topmost, show, enableDevTools, enableDefaultContextMenus, enableZoom;
    LPCWSTR url, initScript, virtualHostName, virtualHostFolder, profileName;
    int inPrivate;
    LPCWSTR watchResponsesPattern, cancelNavPattern;
} CreateOptions;

enum { V_READY = 1, V_NAVCOMPLETED = 2, V_BLUR = 3, V_FOCUSED = 4 };
#define MAX_WEBVIEWS 64
#define WS_POPUP 0x80000000u
#define WS_OVERLAPPEDWINDOW 0x00CF0000u
#define WS_EX_TOPMOST 0x8u
#define WS_EX_TRANSPARENT 0x20u
#define WS_EX_TOOLWINDOW 0x80u
#define WS_EX_LAYERED 0x80000u
#define WS_EX_NOACTIVATE 0x08000000u

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static WebMessageCallback onMessage;
static EventCallback onEvent;
static PageListener pageListener;
static int initialized, classRegistered, nextId = 1, focused;
static struct { int id; HWND hwnd; WCHAR page[64]; } views[MAX_WEBVIEWS];

static void wcopy(LPWSTR out, int cap, const char *text)
{
    if (out && cap > 0) utf8_to_wide(text, out, (size_t)cap);
}

static void raise_event(int id, int code, const char *detail)
{
    WCHAR wide[64];
    utf8_to_wide(detail, wide, 64);
    EventCallback cb = onEvent;
    if (cb && id) cb(id, code, wide);
}

static int slot_of(int id)
{
    for (int i = 0; i < MAX_WEBVIEWS; i++)
        if (views[i].id == id && id) return i;
    return -1;
}

static HWND hwnd_of(int id)
{
    pthread_mutex_lock(&lock);
    int i = slot_of(id);
    HWND h = i >= 0 ? views[i].hwnd : NULL;
    pthread_mutex_unlock(&lock);
    return h;
}

/* The page's name: the folder of .../src/renderer/<page>/index.html, or the whole URL. */
static void page_of(LPCWSTR url, LPWSTR out, int cap)
{
    static const char marker[] = "/src/renderer/";
    char text[512], *start;
    wide_to_utf8(url, text, sizeof text);
    if ((start = strstr(text, marker))) {
        start += sizeof marker - 1;
        char *end = strchr(start, '/');
        if (end) *end = 0;
    } else {
        start = text;
    }
    utf8_to_wide(start, out, (size_t)cap);
}

EXPORT int WVH_GetRuntimeVersion(LPWSTR buffer, int capacity)
{
    static const char version[] = "stand-in";
    wcopy(buffer, capacity, version);
    return (int)sizeof version - 1;
}

EXPORT HRESULT WVH_Initialize(LPCWSTR userDataFolder, LPCWSTR browserArguments, WebMessageCallback message,
                              EventCallback event)
{
    (void)userDataFolder; (void)browserArguments;
    onMessage = message;
    onEvent = event;
    initialized = 1;
    return S_OK;
}

EXPORT int WVH_GetApartmentInfo(void) { return 0; /* APTTYPE_STA */ }
EXPORT int WVH_GetEnvironmentStatus(void) { return initialized; }

/* Nothing was lost: a forced rebuild rebuilds every webview, otherwise none needs it. */
EXPORT int WVH_RecoverComposition(int force)
{
    int n = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_WEBVIEWS; i++) n += views[i].id != 0;
    pthread_mutex_unlock(&lock);
    return force ? n : 0;
}

EXPORT int WVH_GetCompositionDiagnostics(LPWSTR buffer, int capacity)
{
    char text[64];
    int n = 0;
    for (int i = 0; i < MAX_WEBVIEWS; i++) n += views[i].id != 0;
    int len = snprintf(text, sizeof text, "{\"webviews\":%d,\"visualsLost\":0}", n);
    wcopy(buffer, capacity, text);
    return len;
}

EXPORT int WVH_KillGpuProcess(void) { return 0; /* no GPU process runs */ }

EXPORT int WVH_CreateWebView(const CreateOptions *o)
{
    static const WCHAR className[] = { 'W', 'V', 'H', 'S', 't', 'a', 'n', 'd', 'I', 'n', 0 };
    if (!initialized) return E_FAIL;
    if (!o) return E_INVALIDARG;
    pthread_mutex_lock(&lock);
    if (!classRegistered) {
        WNDCLASSEXW wc = { sizeof wc, 0, DefWindowProcW, 0, 0, NULL, NULL, NULL, NULL, NULL, className, NULL };
        classRegistered = RegisterClassExW(&wc) != 0;
    }
    int i = 0;
    while (i < MAX_WEBVIEWS && views[i].id) i++;
    pthread_mutex_unlock(&lock);
    if (i == MAX_WEBVIEWS) return E_OUTOFMEMORY;
    DWORD ex = (o->toolWindow ? WS_EX_TOOLWINDOW : 0) | (o->noActivate ? WS_EX_NOACTIVATE : 0)
               | (o->topmost ? WS_EX_TOPMOST : 0);
    HWND hwnd = CreateWindowExW(ex, className, o->title, o->framed ? WS_OVERLAPPEDWINDOW : WS_POPUP, o->x, o->y,
                                o->width, o->height, NULL, NULL, NULL, NULL);
    if (!hwnd) return E_FAIL;
    pthread_mutex_lock(&lock);
    int id = nextId++;
    views[i].id = id;
    views[i].hwnd = hwnd;
    page_of(o->url, views[i].page, 64);
    pthread_mutex_unlock(&lock);
    raise_event(id, V_READY, "{}");
    if (o->show) ShowWindow(hwnd, o->noActivate ? 4 /* SW_SHOWNOACTIVATE */ : 5 /* SW_SHOW */);
    raise_event(id, V_NAVCOMPLETED, "{\"success\":true}");
    return id;
}

EXPORT void WVH_Destroy(int id)
{
    pthread_mutex_lock(&lock);
    int i = slot_of(id);
    HWND hwnd = i >= 0 ? views[i].hwnd : NULL;
    if (i >= 0) views[i].id = 0;
    if (focused == id) focused = 0;
    pthread_mutex_unlock(&lock);
    if (hwnd) DestroyWindow(hwnd);
}

EXPORT void WVH_Shutdown(void)
{
    for (int i = 0; i < MAX_WEBVIEWS; i++)
        if (views[i].id) WVH_Destroy(views[i].id);
    initialized = 0;
    onMessage = NULL;
    onEvent = NULL;
}

EXPORT HWND WVH_GetHwnd(int id) { return hwnd_of(id); }

EXPORT void WVH_Focus(int id)
{
    HWND hwnd = hwnd_of(id);
    if (!hwnd) return;
    SetForegroundWindow(hwnd);
    pthread_mutex_lock(&lock);
    int previous = focused;
    focused = id;
    pthread_mutex_unlock(&lock);
    if (previous == id) return;
    if (previous) raise_event(previous, V_BLUR, "{\"source\":\"window\"}");
    raise_event(id, V_FOCUSED, "{}");
}

EXPORT void WVH_Show(int id, int focus)
{
    HWND hwnd = hwnd_of(id);
    if (!hwnd) return;
    ShowWindow(hwnd, focus ? 5 : 4);
    if (focus) WVH_Focus(id);
}

EXPORT void WVH_Hide(int id)
{
    HWND hwnd = hwnd_of(id);
    if (!hwnd) return;
    ShowWindow(hwnd, 0);
    pthread_mutex_lock(&lock);
    int wasFocused = focused == id;
    if (wasFocused) focused = 0;
    pthread_mutex_unlock(&lock);
    if (wasFocused) raise_event(id, V_BLUR, "{\"source\":\"window\"}");
}

EXPORT void WVH_SetBounds(int id, int x, int y, int width, int height)
{
    HWND hwnd = hwnd_of(id);
    if (hwnd) SetWindowPos(hwnd, NULL, x, y, width, height, 0x4 | 0x10); /* SWP_NOZORDER | SWP_NOACTIVATE */
}

/* The page reads it: handed to the host's page listener with the page's name. */
EXPORT void WVH_PostMessage(int id, LPCWSTR json)
{
    WCHAR page[64] = { 0 };
    pthread_mutex_lock(&lock);
    int i = slot_of(id);
    if (i >= 0) memcpy(page, views[i].page, sizeof page);
    pthread_mutex_unlock(&lock);
    PageListener cb = pageListener;
    if (i >= 0 && json && cb) cb(page, json);
}

/* The host: hears what Unity posts to the pages. */
EXPORT void WVH_SetPageListener(PageListener listener) { pageListener = listener; }

/* The host posts `json` as the page would (window.chrome.webview.postMessage), from that page's newest webview;
   the webview's id, or 0 when no webview shows that page. */
EXPORT int WVH_PostAsPage(LPCWSTR page, LPCWSTR json)
{
    int id = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_WEBVIEWS; i++)
        if (views[i].id > id && wieq(views[i].page, page)) id = views[i].id;
    pthread_mutex_unlock(&lock);
    WebMessageCallback cb = onMessage;
    if (id && cb) cb(id, json);
    return cb ? id : 0;
}

EXPORT void WVH_SetClickThrough(int id, int enabled)
{
    HWND hwnd = hwnd_of(id);
    if (!hwnd) return;
    LONG_PTR ex = GetWindowLongPtrW(hwnd, -20);
    ex = enabled ? ex | WS_EX_LAYERED | WS_EX_TRANSPARENT : ex & ~(LONG_PTR)WS_EX_TRANSPARENT;
    SetWindowLongPtrW(hwnd, -20, ex);
}

/* The page would see the pointer move; none runs. */
EXPORT void WVH_ForwardMouseMove(int id, int x, int y) { (void)id; (void)x; (void)y; }

/* A drag follows the held mouse button; no one holds it, so the drag ends where it began. */
EXPORT void WVH_BeginDrag(int id) { (void)id; }

/* Plain stand-in for shell32.dll: the notification area keeps the icons added to it (by window and id) and
   updates and removes them as asked; the host clicks the newest one, which sends its callback message to its
   window (user32.dll, linked). A window's
   property store keeps the properties set on it (System.AppUserModel.ID, ...) for the life of the process. */

#include "win32.h"

#include <pthread.h>
#include <stdlib.h>
#include <string.h>

typedef struct { DWORD cbSize; HWND hWnd; UINT uID; UINT uFlags; UINT uCallbackMessage; HANDLE hIcon; } NOTIFYICONDATAW;
typedef struct { GUID fmtid; DWORD pid; } PROPERTYKEY;
typedef struct { uint16_t vt, r1, r2, r3; void *p, *p2; } PROPVARIANT;

#define MAX_ITEMS 32
#define VT_LPWSTR 31

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct { HWND hwnd; UINT id, callback; } icons[MAX_ITEMS];
static int iconCount;

/* NIM_ADD 0, NIM_MODIFY 1, NIM_DELETE 2, NIM_SETFOCUS 3, NIM_SETVERSION 4. */
EXPORT BOOL Shell_NotifyIconW(DWORD message, const NOTIFYICONDATAW *data)
{
    if (!data || data->cbSize < sizeof(NOTIFYICONDATAW) || message > 4) return FALSE;
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < iconCount && !(icons[i].hwnd == data->hWnd && icons[i].id == data->uID)) i++;
    int known = i < iconCount, ok = known;
    if (message == 0 && !known && iconCount < MAX_ITEMS) {
        icons[iconCount].hwnd = data->hWnd;
        icons[iconCount].id = data->uID;
        icons[iconCount++].callback = data->uFlags & 1 ? data->uCallbackMessage : 0; /* NIF_MESSAGE */
        ok = 1;
    } else if (message == 0) {
        ok = 0;
    } else if (message == 2 && known) {
        icons[i] = icons[--iconCount];
    }
    pthread_mutex_unlock(&lock);
    return ok;
}
EXPORT_ALIAS(Shell_NotifyIconW, Shell_NotifyIcon)

LRESULT SendMessageW(HWND hwnd, UINT msg, WPARAM wParam, LPARAM lParam);

/* Not in Windows: the host's stand-in for the user clicking the newest icon with the button whose up message is
   given (WM_LBUTTONUP 0x202, WM_RBUTTONUP 0x205): the button's down and up messages reach the icon's window as its
   callback message (wParam the icon's id, lParam the mouse message). FALSE when no icon takes messages. */
EXPORT BOOL StandInClickTrayIcon(UINT buttonUp)
{
    pthread_mutex_lock(&lock);
    int i = iconCount - 1;
    HWND hwnd = i >= 0 ? icons[i].hwnd : NULL;
    UINT id = i >= 0 ? icons[i].id : 0, callback = i >= 0 ? icons[i].callback : 0;
    pthread_mutex_unlock(&lock);
    if (!callback) return FALSE;
    SendMessageW(hwnd, callback, id, buttonUp - 1);
    SendMessageW(hwnd, callback, id, buttonUp);
    return TRUE;
}

/* ---- window property stores: IPropertyStore in C ---- */

typedef struct Store Store;
typedef struct {
    HRESULT (*QueryInterface)(Store *, const GUID *, void **);
    uint32_t (*AddRef)(Store *);
    uint32_t (*Release)(Store *);
    HRESULT (*GetCount)(Store *, DWORD *);
    HRESULT (*GetAt)(Store *, DWORD, PROPERTYKEY *);
    HRESULT (*GetValue)(Store *, const PROPERTYKEY *, PROPVARIANT *);
    HRESULT (*SetValue)(Store *, const PROPERTYKEY *, const PROPVARIANT *);
    HRESULT (*Commit)(Store *);
} StoreVtbl;

struct Store {
    const StoreVtbl *lpVtbl;
    HWND hwnd;
    int count;
    PROPERTYKEY keys[MAX_ITEMS];
    PROPVARIANT values[MAX_ITEMS];
    Store *next;
};

static Store *stores; /* one per window, kept: the window's properties outlive the interface */

static int find_key(Store *s, const PROPERTYKEY *key)
{
    for (int i = 0; i < s->count; i++)
        if (!memcmp(&s->keys[i], key, sizeof *key)) return i;
    return -1;
}

static HRESULT st_query(Store *s, const GUID *iid, void **out) { (void)iid; *out = s; return S_OK; }
static uint32_t st_ref(Store *s) { (void)s; return 1; }
static HRESULT st_count(Store *s, DWORD *n) { *n = (DWORD)s->count; return S_OK; }
static HRESULT st_commit(Store *s) { (void)s; return S_OK; }

static HRESULT st_at(Store *s, DWORD i, PROPERTYKEY *key)
{
    if ((int)i >= s->count) return E_INVALIDARG;
    *key = s->keys[i];
    return S_OK;
}

/* Strings are handed out as the store's own copy (a caller that frees a PROPVARIANT must copy it). */
static HRESULT st_get(Store *s, const PROPERTYKEY *key, PROPVARIANT *value)
{
    pthread_mutex_lock(&lock);
    int i = find_key(s, key);
    if (i >= 0) *value = s->values[i];
    else memset(value, 0, sizeof *value); /* VT_EMPTY */
    pthread_mutex_unlock(&lock);
    return S_OK;
}

static HRESULT st_set(Store *s, const PROPERTYKEY *key, const PROPVARIANT *value)
{
    pthread_mutex_lock(&lock);
    int i = find_key(s, key);
    if (i < 0 && s->count == MAX_ITEMS) {
        pthread_mutex_unlock(&lock);
        return E_OUTOFMEMORY;
    }
    if (i < 0) i = s->count++;
    else if (s->values[i].vt == VT_LPWSTR) free(s->values[i].p);
    s->keys[i] = *key;
    s->values[i] = *value;
    if (value->vt == VT_LPWSTR && value->p) {
        size_t n = (wlen(value->p) + 1) * sizeof(WCHAR);
        s->values[i].p = memcpy(malloc(n), value->p, n);
    }
    pthread_mutex_unlock(&lock);
    return S_OK;
}

static const StoreVtbl storeVtbl = { st_query, st_ref, st_ref, st_count, st_at, st_get, st_set, st_commit };

EXPORT HRESULT SHGetPropertyStoreForWindow(HWND hwnd, const GUID *iid, void **store)
{
    (void)iid;
    if (!store) return E_POINTER;
    *store = NULL;
    if (!hwnd) return E_INVALIDARG;
    pthread_mutex_lock(&lock);
    Store *s = stores;
    while (s && s->hwnd != hwnd) s = s->next;
    if (!s) {
        s = calloc(1, sizeof(Store));
        s->lpVtbl = &storeVtbl;
        s->hwnd = hwnd;
        s->next = stores;
        stores = s;
    }
    pthread_mutex_unlock(&lock);
    *store = s;
    return S_OK;
}

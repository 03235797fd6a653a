/* Plain stand-in for advapi32.dll: the registry, held in memory for the life of the process and empty at start.
   Keys and values are created, read, overwritten and deleted as Windows does it (case-insensitive names, the
   Win32 error codes), under the predefined roots (HKEY_CURRENT_USER, HKEY_LOCAL_MACHINE, ...). */

#include "win32.h"

#include <pthread.h>
#include <stdlib.h>
#include <string.h>

#define REG_NONE 0
#define REG_SZ 1
#define REG_EXPAND_SZ 2
#define REG_BINARY 3
#define REG_DWORD 4
#define REG_MULTI_SZ 7
#define REG_QWORD 11
#define REG_CREATED_NEW_KEY 1
#define REG_OPENED_EXISTING_KEY 2
#define RRF_RT_ANY 0x0000FFFF

typedef struct Value {
    WCHAR *name; /* "" is the key's default value */
    DWORD type;
    BYTE *data;
    DWORD size;
    struct Value *next;
} Value;

typedef struct Key {
    WCHAR *path; /* "<root id>\sub\key", e.g. "1\Software\Microsoft" for HKEY_CURRENT_USER */
    Value *values;
    struct Key *next;
} Key;

typedef struct {
    uint32_t magic;
    Key *key;
} KeyHandle;

#define KEY_MAGIC 0x4B474552u

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Key *keys;
static const WCHAR noName[1] = { 0 };

/* A predefined root (0x80000000..0x80000006, sign-extended or not) as its low digit, -1 when not one. */
static int root_id(HKEY h)
{
    uint64_t v = (uint64_t)(uintptr_t)h;
    uint64_t high = v >> 32, low = v & 0xFFFFFFFFu;
    if ((high == 0 || high == 0xFFFFFFFFu) && low >= 0x80000000u && low <= 0x80000006u) return (int)(low - 0x80000000u);
    return -1;
}

/* The full path of parent + sub, empty segments dropped; NULL for an invalid handle. */
static WCHAR *full_path(HKEY parent, LPCWSTR sub)
{
    LPCWSTR base;
    WCHAR rootPath[2];
    int root = root_id(parent);
    if (root >= 0) {
        rootPath[0] = (WCHAR)('0' + root);
        rootPath[1] = 0;
        base = rootPath;
    } else {
        KeyHandle *kh = parent;
        if (!kh || kh->magic != KEY_MAGIC) return NULL;
        base = kh->key->path;
    }
    size_t nb = wlen(base), ns = wlen(sub), n = nb;
    WCHAR *p = malloc((nb + ns + 2) * sizeof(WCHAR));
    memcpy(p, base, nb * sizeof(WCHAR));
    for (size_t i = 0; i < ns; i++) {
        if (sub[i] == '\\') continue;
        if (i == 0 || sub[i - 1] == '\\') p[n++] = '\\'; /* a segment starts */
        p[n++] = sub[i];
    }
    p[n] = 0;
    return p;
}

static Key *find_key(LPCWSTR path)
{
    for (Key *k = keys; k; k = k->next)
        if (wieq(k->path, path)) return k;
    return NULL;
}

static Key *add_key(const WCHAR *path, size_t len)
{
    Key *k = calloc(1, sizeof(Key));
    k->path = malloc((len + 1) * sizeof(WCHAR));
    memcpy(k->path, path, len * sizeof(WCHAR));
    k->path[len] = 0;
    k->next = keys;
    keys = k;
    return k;
}

/* Finds the key, creating it and every missing ancestor when `create`. The roots always exist. */
static Key *open_key(LPCWSTR path, int create, int *created)
{
    Key *k = find_key(path);
    if (created) *created = 0;
    if (k || !create) {
        if (!k && wlen(path) == 1) return add_key(path, 1); /* a root, on first use */
        return k;
    }
    size_t n = wlen(path);
    for (size_t i = 1; i <= n; i++) {
        if (i < n && path[i] != '\\') continue;
        WCHAR *prefix = malloc((i + 1) * sizeof(WCHAR));
        memcpy(prefix, path, i * sizeof(WCHAR));
        prefix[i] = 0;
        if (!find_key(prefix)) k = add_key(prefix, i);
        free(prefix);
    }
    if (created) *created = 1;
    return find_key(path);
}

static KeyHandle *new_handle(Key *k)
{
    KeyHandle *h = malloc(sizeof(KeyHandle));
    h->magic = KEY_MAGIC;
    h->key = k;
    return h;
}

static Key *handle_key(HKEY h)
{
    if (root_id(h) >= 0) {
        WCHAR *p = full_path(h, NULL);
        Key *k = open_key(p, 1, NULL);
        free(p);
        return k;
    }
    KeyHandle *kh = h;
    return kh && kh->magic == KEY_MAGIC ? kh->key : NULL;
}

static Value *find_value(Key *k, LPCWSTR name)
{
    for (Value *v = k->values; v; v = v->next)
        if (wieq(v->name, name ? name : noName)) return v;
    return NULL;
}

static LSTATUS open_or_create(HKEY hKey, LPCWSTR subKey, int create, HKEY *result, DWORD *disposition)
{
    if (!result) return ERROR_INVALID_PARAMETER;
    *result = NULL;
    WCHAR *path = full_path(hKey, subKey);
    if (!path) return ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    int created;
    Key *k = open_key(path, create, &created);
    pthread_mutex_unlock(&lock);
    free(path);
    if (!k) return ERROR_FILE_NOT_FOUND;
    *result = new_handle(k);
    if (disposition) *disposition = created ? REG_CREATED_NEW_KEY : REG_OPENED_EXISTING_KEY;
    return ERROR_SUCCESS;
}

EXPORT LSTATUS RegOpenKeyExW(HKEY hKey, LPCWSTR subKey, DWORD options, DWORD samDesired, HKEY *result)
{
    (void)options; (void)samDesired;
    return open_or_create(hKey, subKey, 0, result, NULL);
}

EXPORT LSTATUS RegCreateKeyExW(HKEY hKey, LPCWSTR subKey, DWORD reserved, LPWSTR keyClass, DWORD options,
                               DWORD samDesired, void *securityAttributes, HKEY *result, DWORD *disposition)
{
    (void)reserved; (void)keyClass; (void)options; (void)samDesired; (void)securityAttributes;
    return open_or_create(hKey, subKey, 1, result, disposition);
}

EXPORT LSTATUS RegCloseKey(HKEY hKey)
{
    if (root_id(hKey) >= 0) return ERROR_SUCCESS;
    KeyHandle *kh = hKey;
    if (!kh || kh->magic != KEY_MAGIC) return ERROR_INVALID_HANDLE;
    kh->magic = 0;
    free(kh);
    return ERROR_SUCCESS;
}

EXPORT LSTATUS RegQueryValueExW(HKEY hKey, LPCWSTR valueName, DWORD *reserved, DWORD *type, BYTE *data,
                                DWORD *dataSize)
{
    (void)reserved;
    if (data && !dataSize) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    Key *k = handle_key(hKey);
    Value *v = k ? find_value(k, valueName) : NULL;
    LSTATUS rc = !k ? ERROR_INVALID_HANDLE : !v ? ERROR_FILE_NOT_FOUND : ERROR_SUCCESS;
    if (v) {
        if (type) *type = v->type;
        if (data && *dataSize < v->size) rc = ERROR_MORE_DATA;
        else if (data) memcpy(data, v->data, v->size);
        if (dataSize) *dataSize = v->size;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT LSTATUS RegSetValueExW(HKEY hKey, LPCWSTR valueName, DWORD reserved, DWORD type, const BYTE *data,
                              DWORD dataSize)
{
    (void)reserved;
    if (dataSize && !data) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    Key *k = handle_key(hKey);
    if (!k) {
        pthread_mutex_unlock(&lock);
        return ERROR_INVALID_HANDLE;
    }
    Value *v = find_value(k, valueName);
    if (!v) {
        v = calloc(1, sizeof(Value));
        size_t n = wlen(valueName);
        v->name = malloc((n + 1) * sizeof(WCHAR));
        if (n) memcpy(v->name, valueName, n * sizeof(WCHAR));
        v->name[n] = 0;
        v->next = k->values;
        k->values = v;
    }
    free(v->data);
    v->data = malloc(dataSize ? dataSize : 1);
    if (dataSize) memcpy(v->data, data, dataSize);
    v->size = dataSize;
    v->type = type;
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

EXPORT LSTATUS RegDeleteValueW(HKEY hKey, LPCWSTR valueName)
{
    pthread_mutex_lock(&lock);
    Key *k = handle_key(hKey);
    LSTATUS rc = k ? ERROR_FILE_NOT_FOUND : ERROR_INVALID_HANDLE;
    for (Value **p = k ? &k->values : NULL; p && *p; p = &(*p)->next) {
        if (wieq((*p)->name, valueName ? valueName : noName)) {
            Value *v = *p;
            *p = v->next;
            free(v->name);
            free(v->data);
            free(v);
            rc = ERROR_SUCCESS;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

static DWORD rrf_bit(DWORD type)
{
    switch (type) {
    case REG_NONE: return 0x1;
    case REG_SZ: return 0x2;
    case REG_EXPAND_SZ: return 0x4;
    case REG_BINARY: return 0x8;
    case REG_DWORD: return 0x10;
    case REG_MULTI_SZ: return 0x20;
    case REG_QWORD: return 0x40;
    default: return 0;
    }
}

EXPORT LSTATUS RegGetValueW(HKEY hKey, LPCWSTR subKey, LPCWSTR value, DWORD flags, DWORD *type, void *data,
                            DWORD *dataSize)
{
    if (data && !dataSize) return ERROR_INVALID_PARAMETER;
    WCHAR *path = full_path(hKey, subKey);
    if (!path) return ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    Key *k = open_key(path, 0, NULL);
    Value *v = k ? find_value(k, value) : NULL;
    LSTATUS rc = ERROR_SUCCESS;
    if (!v) {
        rc = ERROR_FILE_NOT_FOUND;
    } else if ((flags & RRF_RT_ANY) != RRF_RT_ANY && !(flags & rrf_bit(v->type))) {
        rc = ERROR_UNSUPPORTED_TYPE;
    } else {
        int isString = v->type == REG_SZ || v->type == REG_EXPAND_SZ || v->type == REG_MULTI_SZ;
        /* strings come back NUL-terminated even when stored without the NUL */
        int addNul = isString && (v->size < sizeof(WCHAR) || ((const WCHAR *)v->data)[v->size / 2 - 1] != 0);
        DWORD need = v->size + (addNul ? sizeof(WCHAR) : 0);
        if (type) *type = v->type;
        if (data && *dataSize < need) {
            rc = ERROR_MORE_DATA;
        } else if (data) {
            memcpy(data, v->data, v->size);
            if (addNul) memset((BYTE *)data + v->size, 0, sizeof(WCHAR));
        }
        if (dataSize) *dataSize = need;
    }
    pthread_mutex_unlock(&lock);
    free(path);
    return rc;
}

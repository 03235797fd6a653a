/* Plain stand-in for ole32.dll: CreateStreamOnHGlobal makes a growable memory stream (com.h) that reads, writes,
   seeks and reports its size; released with its last reference. Only new streams (no HGLOBAL handed in): this
   machine has no GlobalAlloc. */

#include "com.h"

#include <stdlib.h>
#include <string.h>

typedef struct {
    IStream iface;
    uint32_t refs;
    uint8_t *data;
    size_t size, cap, pos;
} MemStream;

static HRESULT ms_query(IStream *s, const GUID *iid, void **out)
{
    (void)iid; /* IUnknown, ISequentialStream, IStream: all this object is */
    if (!out) return E_POINTER;
    *out = s;
    s->lpVtbl->AddRef(s);
    return S_OK;
}

static uint32_t ms_addref(IStream *s) { return ++((MemStream *)s)->refs; }

static uint32_t ms_release(IStream *s)
{
    MemStream *m = (MemStream *)s;
    uint32_t left = --m->refs;
    if (!left) {
        free(m->data);
        free(m);
    }
    return left;
}

static HRESULT ms_setsize(IStream *s, ULONGLONG size)
{
    MemStream *m = (MemStream *)s;
    if (size > m->cap) {
        size_t cap = m->cap ? m->cap : 4096;
        while (cap < size) cap *= 2;
        uint8_t *p = realloc(m->data, cap);
        if (!p) return E_OUTOFMEMORY;
        memset(p + m->cap, 0, cap - m->cap);
        m->data = p;
        m->cap = cap;
    }
    m->size = (size_t)size;
    return S_OK;
}

static HRESULT ms_read(IStream *s, void *buf, uint32_t n, uint32_t *done)
{
    MemStream *m = (MemStream *)s;
    size_t left = m->pos < m->size ? m->size - m->pos : 0, k = n < left ? n : left;
    if (k) memcpy(buf, m->data + m->pos, k);
    m->pos += k;
    if (done) *done = (uint32_t)k;
    return k == n ? S_OK : S_FALSE;
}

static HRESULT ms_write(IStream *s, const void *buf, uint32_t n, uint32_t *done)
{
    MemStream *m = (MemStream *)s;
    if (m->pos + n > m->size && ms_setsize(s, m->pos + n) != S_OK) return E_OUTOFMEMORY;
    memcpy(m->data + m->pos, buf, n);
    m->pos += n;
    if (done) *done = n;
    return S_OK;
}

static HRESULT ms_seek(IStream *s, int64_t move, DWORD origin, ULONGLONG *newPos)
{
    MemStream *m = (MemStream *)s;
    int64_t base = origin == 0 ? 0 : origin == 1 ? (int64_t)m->pos : origin == 2 ? (int64_t)m->size : -1;
    if (base < 0 || base + move < 0) return E_INVALIDARG;
    m->pos = (size_t)(base + move);
    if (newPos) *newPos = m->pos;
    return S_OK;
}

static HRESULT ms_copyto(IStream *s, IStream *to, ULONGLONG n, ULONGLONG *read, ULONGLONG *written)
{
    MemStream *m = (MemStream *)s;
    size_t left = m->pos < m->size ? m->size - m->pos : 0, k = n < left ? (size_t)n : left;
    uint32_t w = 0;
    HRESULT hr = to->lpVtbl->Write(to, m->data + m->pos, (uint32_t)k, &w);
    m->pos += k;
    if (read) *read = k;
    if (written) *written = w;
    return hr;
}

static HRESULT ms_nothing(IStream *s, DWORD flags) { (void)s; (void)flags; return S_OK; }
static HRESULT ms_revert(IStream *s) { (void)s; return S_OK; }
static HRESULT ms_lock(IStream *s, ULONGLONG o, ULONGLONG n, DWORD t) { (void)s; (void)o; (void)n; (void)t; return 0x80030001; /* STG_E_INVALIDFUNCTION */ }

static HRESULT ms_stat(IStream *s, STATSTG *st, DWORD flags)
{
    (void)flags; /* no name either way: a memory stream has none */
    if (!st) return E_POINTER;
    memset(st, 0, sizeof *st);
    st->type = 2; /* STGTY_STREAM */
    st->cbSize = ((MemStream *)s)->size;
    return S_OK;
}

static HRESULT ms_clone(IStream *s, IStream **out);

static const IStreamVtbl vtbl = { ms_query, ms_addref, ms_release, ms_read, ms_write, ms_seek, ms_setsize,
                                  ms_copyto, ms_nothing, ms_revert, ms_lock, ms_lock, ms_stat, ms_clone };

static MemStream *new_stream(void)
{
    MemStream *m = calloc(1, sizeof(MemStream));
    m->iface.lpVtbl = &vtbl;
    m->refs = 1;
    return m;
}

/* A copy at the same position (Windows shares the memory; nothing here writes through a clone). */
static HRESULT ms_clone(IStream *s, IStream **out)
{
    MemStream *m = (MemStream *)s, *c = new_stream();
    if (!out) return E_POINTER;
    ms_setsize(&c->iface, m->size);
    if (m->size) memcpy(c->data, m->data, m->size);
    c->pos = m->pos;
    *out = &c->iface;
    return S_OK;
}

EXPORT HRESULT CreateStreamOnHGlobal(HANDLE hGlobal, BOOL deleteOnRelease, IStream **stream)
{
    (void)deleteOnRelease;
    if (!stream) return E_INVALIDARG;
    *stream = NULL;
    if (hGlobal) return E_INVALIDARG;
    *stream = &new_stream()->iface;
    return S_OK;
}

/* Plain stand-in for the COM stream interface, shared by ole32.c (which makes memory streams) and gdiplus.c
   (which reads and writes them): IStream's vtable in Windows order. */

#ifndef ANIMATES_COM_STANDIN_H
#define ANIMATES_COM_STANDIN_H

#include "win32.h"

typedef struct IStream IStream;

typedef struct {
    WCHAR *pwcsName;
    DWORD type;
    ULONGLONG cbSize;
    ULONGLONG mtime, ctime, atime;
    DWORD grfMode, grfLocksSupported;
    GUID clsid;
    DWORD grfStateBits, reserved;
} STATSTG;

typedef struct {
    HRESULT (*QueryInterface)(IStream *, const GUID *, void **);
    uint32_t (*AddRef)(IStream *);
    uint32_t (*Release)(IStream *);
    HRESULT (*Read)(IStream *, void *, uint32_t, uint32_t *);
    HRESULT (*Write)(IStream *, const void *, uint32_t, uint32_t *);
    HRESULT (*Seek)(IStream *, int64_t, DWORD, ULONGLONG *);
    HRESULT (*SetSize)(IStream *, ULONGLONG);
    HRESULT (*CopyTo)(IStream *, IStream *, ULONGLONG, ULONGLONG *, ULONGLONG *);
    HRESULT (*Commit)(IStream *, DWORD);
    HRESULT (*Revert)(IStream *);
    HRESULT (*LockRegion)(IStream *, ULONGLONG, ULONGLONG, DWORD);
    HRESULT (*UnlockRegion)(IStream *, ULONGLONG, ULONGLONG, DWORD);
    HRESULT (*Stat)(IStream *, STATSTG *, DWORD);
    HRESULT (*Clone)(IStream *, IStream **);
} IStreamVtbl;

struct IStream {
    const IStreamVtbl *lpVtbl;
};

#endif

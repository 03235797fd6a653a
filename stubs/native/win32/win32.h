/* Plain stand-in for the Windows API: the types, error codes and the one monitor the Win32 stand-in libraries
   (user32.c, kernel32.c, advapi32.c, ...) share. One C file per DLL; each exports exactly the names the
   project's DllImports ask for. On Linux .NET looks an entry point up by its exact name (no A/W suffix probing),
   so a declaration without the suffix (ExactSpelling false) needs the unsuffixed name: define the real function
   the declaration's CharSet selects (W for CharSet.Unicode, UTF-16 strings; A for none/Ansi, UTF-8 strings on
   Linux) and add EXPORT_ALIAS(RealName, DeclaredName). BOOL parameters are 4 bytes unless [MarshalAs(U1)]. */

#ifndef ANIMATES_WIN32_STANDIN_H
#define ANIMATES_WIN32_STANDIN_H

#include <errno.h>
#include <stddef.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))
#define EXPORT_ALIAS(fn, name) extern __typeof(fn) name __attribute__((alias(#fn), visibility("default")));

typedef int32_t BOOL;
typedef uint8_t BYTE;
typedef uint16_t WORD, ATOM, WCHAR;
typedef uint32_t UINT, DWORD;
typedef int32_t LONG, LSTATUS, HRESULT;
typedef uint64_t ULONGLONG;
typedef intptr_t LRESULT, LPARAM, LONG_PTR;
typedef uintptr_t WPARAM;
typedef void *HANDLE, *HWND, *HINSTANCE, *HMODULE, *HMENU, *HDC, *HMONITOR, *HDESK, *HKEY, *HICON, *HCURSOR,
             *HBRUSH;
typedef WCHAR *LPWSTR;
typedef const WCHAR *LPCWSTR;

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

#define TRUE 1
#define FALSE 0

typedef struct { LONG x, y; } POINT;
typedef struct { LONG left, top, right, bottom; } RECT;

/* Win32 error codes (the DllImports with SetLastError read errno on Linux, so the stand-ins set it). */
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_MORE_DATA 234
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_CANNOT_FIND_WND_CLASS 1407
#define ERROR_CLASS_ALREADY_EXISTS 1410
#define ERROR_CLASS_DOES_NOT_EXIST 1411
#define ERROR_NO_ASSOCIATION 1155
#define ERROR_INVALID_HOOK_HANDLE 1404
#define ERROR_INVALID_CURSOR_HANDLE 1402
#define ERROR_RESOURCE_NAME_NOT_FOUND 1814
#define ERROR_UNSUPPORTED_TYPE 1630

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define HRESULT_FROM_WIN32(e) ((HRESULT)(((e) & 0x0000FFFF) | 0x80070000))

static inline void set_last_error(DWORD code) { errno = (int)code; }

/* The one monitor: 1920 x 1080 at the origin, 96 dpi, primary, no taskbar taken from the work area. */
#define PRIMARY_MONITOR ((HMONITOR)(uintptr_t)0x10001)
#define MONITOR_WIDTH 1920
#define MONITOR_HEIGHT 1080
#define MONITOR_DPI 96

/* UTF-16 helpers (WCHAR strings are UTF-16 on every platform .NET marshals to). */
static inline size_t wlen(LPCWSTR s)
{
    size_t n = 0;
    if (s) while (s[n]) n++;
    return n;
}

static inline WCHAR wfold(WCHAR c) { return c >= 'A' && c <= 'Z' ? (WCHAR)(c + 32) : c; }

/* Case-insensitive (ASCII) comparison, as Windows compares class names and registry paths. */
static inline int wieq(LPCWSTR a, LPCWSTR b)
{
    if (!a || !b) return a == b;
    while (*a && wfold(*a) == wfold(*b)) a++, b++;
    return wfold(*a) == wfold(*b);
}

/* Copies UTF-8 text into a WCHAR buffer of `cap` chars (with the NUL); returns the chars written without it. */
static inline size_t utf8_to_wide(const char *s, LPWSTR out, size_t cap)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n + 1 < cap) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = ((c & 7) << 18) | ((p[0] & 63) << 12) | ((p[1] & 63) << 6) | (p[2] & 63); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 15) << 12) | ((p[0] & 63) << 6) | (p[1] & 63); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 31) << 6) | (p[0] & 63); p += 1; }
        if (c >= 0x10000) {
            if (n + 2 >= cap) break;
            c -= 0x10000;
            out[n++] = (WCHAR)(0xD800 + (c >> 10));
            out[n++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        } else {
            out[n++] = (WCHAR)c;
        }
    }
    if (cap) out[n] = 0;
    return n;
}

/* UTF-16 to UTF-8 into `cap` bytes (with the NUL); returns the bytes written without it. */
static inline size_t wide_to_utf8(LPCWSTR s, char *out, size_t cap)
{
    size_t n = 0;
    for (size_t i = 0; s && s[i] && cap; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        int len = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (n + len + 1 > cap) break;
        if (len == 1) { out[n++] = (char)c; continue; }
        out[n++] = (char)((len == 2 ? 0xC0 : len == 3 ? 0xE0 : 0xF0) | (c >> (6 * (len - 1))));
        for (int k = len - 2; k >= 0; k--) out[n++] = (char)(0x80 | ((c >> (6 * k)) & 63));
    }
    if (cap) out[n] = 0;
    return n;
}

#endif

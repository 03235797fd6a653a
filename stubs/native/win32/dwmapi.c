/* Plain stand-in for dwmapi.dll (the Desktop Window Manager): a composited desktop that takes every window
   attribute and frame extension it is given; nothing is drawn, so nothing shows the difference. */

#include "win32.h"

#define E_HANDLE ((HRESULT)0x80070006)

typedef struct { int left, right, top, bottom; } MARGINS;

EXPORT HRESULT DwmSetWindowAttribute(HWND hwnd, DWORD attribute, const void *value, DWORD size)
{
    if (!hwnd) return E_HANDLE;
    if (!value || size == 0 || attribute == 0) return E_INVALIDARG;
    return S_OK;
}

EXPORT HRESULT DwmExtendFrameIntoClientArea(HWND hwnd, const MARGINS *margins)
{
    if (!hwnd) return E_HANDLE;
    return margins ? S_OK : E_INVALIDARG;
}

/* Plain stand-in for shcore.dll: the one monitor of win32.h runs at 96 dpi (100 % scaling) for every DPI type. */

#include "win32.h"

EXPORT HRESULT GetDpiForMonitor(HMONITOR monitor, int dpiType, UINT *dpiX, UINT *dpiY)
{
    if (monitor != PRIMARY_MONITOR || dpiType < 0 || dpiType > 2 || !dpiX || !dpiY) return E_INVALIDARG;
    *dpiX = *dpiY = MONITOR_DPI;
    return S_OK;
}

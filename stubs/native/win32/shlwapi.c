/* Plain stand-in for shlwapi.dll: no application is associated with anything on this machine (no mail client,
   no handlers), so association queries answer ERROR_NO_ASSOCIATION as Windows does then. */

#include "win32.h"

EXPORT HRESULT AssocQueryStringW(DWORD flags, int str, LPCWSTR assoc, LPCWSTR extra, LPWSTR out, DWORD *outLength)
{
    (void)flags; (void)str; (void)extra;
    if (!assoc || !outLength) return E_INVALIDARG;
    if (out && *outLength > 0) out[0] = 0;
    return HRESULT_FROM_WIN32(ERROR_NO_ASSOCIATION);
}

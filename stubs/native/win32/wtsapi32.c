/* Plain stand-in for wtsapi32.dll: session notifications register and unregister; the session never changes (no
   one locks it), so no WM_WTSSESSION_CHANGE is ever sent to the registered windows. */

#include "win32.h"

#include <pthread.h>

#define MAX_REGISTRATIONS 64

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static HWND registered[MAX_REGISTRATIONS];
static int count;

EXPORT BOOL WTSRegisterSessionNotification(HWND hwnd, DWORD flags)
{
    (void)flags;
    if (!hwnd) {
        set_last_error(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    pthread_mutex_lock(&lock);
    int known = 0;
    for (int i = 0; i < count; i++) known |= registered[i] == hwnd;
    if (!known && count < MAX_REGISTRATIONS) registered[count++] = hwnd;
    pthread_mutex_unlock(&lock);
    return TRUE;
}

EXPORT BOOL WTSUnRegisterSessionNotification(HWND hwnd)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < count; i++)
        if (registered[i] == hwnd) {
            registered[i] = registered[--count];
            break;
        }
    pthread_mutex_unlock(&lock);
    return TRUE;
}

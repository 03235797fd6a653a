/* Plain stand-in for user32.dll, shared between its two files: user32.c (window classes, windows, messages,
   painting) and user32_desktop.c (desktop, cursor, keyboard, monitors, device contexts, icons, event hooks,
   message boxes). Not exported. */

#ifndef ANIMATES_USER32_STANDIN_H
#define ANIMATES_USER32_STANDIN_H

#include "win32.h"

typedef LRESULT (*WNDPROC)(HWND, UINT, WPARAM, LPARAM);

typedef struct {
    HDC hdc;
    BOOL fErase;
    RECT rcPaint;
    BOOL fRestore;
    BOOL fIncUpdate;
    BYTE rgbReserved[32];
} PAINTSTRUCT;

EXPORT HDC GetDC(HWND hwnd);
EXPORT int ReleaseDC(HWND hwnd, HDC dc);
EXPORT BOOL EndPaint(HWND hwnd, const PAINTSTRUCT *ps);

/* The window's rectangle in screen coordinates; FALSE (and ERROR_INVALID_WINDOW_HANDLE) for no such window. */
BOOL window_rect(HWND hwnd, RECT *rect);
/* Called by user32.c after the foreground window changed: the EVENT_SYSTEM_FOREGROUND hooks hear of it. */
void notify_foreground(HWND hwnd);

#endif

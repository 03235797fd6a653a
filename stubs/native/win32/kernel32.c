/* Plain stand-in for kernel32.dll: the process's module is the running executable (/proc/self/exe), tick counts
   come from the monotonic clock, and processes are the machine's processes (/proc): OpenProcess gives a handle
   to one that exists and QueryFullProcessImageName reads its executable, as Windows writes a path (backslashes). */

#include "win32.h"

#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    uint32_t magic;
    DWORD pid;
} ProcessHandle;

#define PROCESS_MAGIC 0x434F5250u

static int moduleToken; /* the executable's module handle points here */

/* The executable's path and its file name, UTF-8. */
static int exe_path(DWORD pid, char *buf, size_t cap)
{
    char link[64];
    if (pid) snprintf(link, sizeof link, "/proc/%u/exe", pid);
    else snprintf(link, sizeof link, "/proc/self/exe");
    ssize_t n = readlink(link, buf, cap - 1);
    if (n < 0) return 0;
    buf[n] = 0;
    return 1;
}

EXPORT HMODULE GetModuleHandleW(LPCWSTR moduleName)
{
    if (!moduleName) return &moduleToken;
    /* Only the executable itself is known by name here. */
    char path[PATH_MAX];
    WCHAR wide[PATH_MAX];
    if (exe_path(0, path, sizeof path)) {
        const char *base = strrchr(path, '/');
        utf8_to_wide(base ? base + 1 : path, wide, PATH_MAX);
        if (wieq(wide, moduleName)) return &moduleToken;
    }
    set_last_error(ERROR_MOD_NOT_FOUND);
    return NULL;
}
EXPORT_ALIAS(GetModuleHandleW, GetModuleHandle)

EXPORT DWORD GetModuleFileNameW(HMODULE module, LPWSTR buf, DWORD size)
{
    if (module && module != &moduleToken) {
        set_last_error(ERROR_MOD_NOT_FOUND);
        return 0;
    }
    char path[PATH_MAX];
    if (!buf || size == 0 || !exe_path(0, path, sizeof path)) {
        set_last_error(ERROR_INSUFFICIENT_BUFFER);
        return 0;
    }
    WCHAR wide[PATH_MAX];
    size_t n = utf8_to_wide(path, wide, PATH_MAX);
    if (n + 1 > size) { /* truncated, as Windows does */
        memcpy(buf, wide, (size - 1) * sizeof(WCHAR));
        buf[size - 1] = 0;
        set_last_error(ERROR_INSUFFICIENT_BUFFER);
        return size;
    }
    memcpy(buf, wide, (n + 1) * sizeof(WCHAR));
    set_last_error(ERROR_SUCCESS);
    return (DWORD)n;
}

EXPORT ULONGLONG GetTickCount64(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_BOOTTIME, &ts);
    return (ULONGLONG)ts.tv_sec * 1000u + (ULONGLONG)(ts.tv_nsec / 1000000);
}

EXPORT HANDLE OpenProcess(DWORD desiredAccess, BOOL inheritHandle, DWORD processId)
{
    (void)desiredAccess; (void)inheritHandle;
    char dir[64];
    struct stat st;
    snprintf(dir, sizeof dir, "/proc/%u", processId);
    if (processId == 0 || stat(dir, &st) != 0) {
        set_last_error(ERROR_INVALID_PARAMETER);
        return NULL;
    }
    ProcessHandle *h = malloc(sizeof(ProcessHandle));
    h->magic = PROCESS_MAGIC;
    h->pid = processId;
    return h;
}

EXPORT BOOL CloseHandle(HANDLE handle)
{
    ProcessHandle *h = handle;
    if (!h || h->magic != PROCESS_MAGIC) {
        set_last_error(ERROR_INVALID_HANDLE);
        return FALSE;
    }
    h->magic = 0;
    free(h);
    return TRUE;
}

/* ActivityForegroundInfo declares it without a CharSet: ANSI, so the A function (UTF-8 on Linux). */
EXPORT BOOL QueryFullProcessImageNameA(HANDLE process, DWORD flags, char *exeName, DWORD *size)
{
    (void)flags;
    ProcessHandle *h = process;
    if (!h || h->magic != PROCESS_MAGIC || !size) {
        set_last_error(ERROR_INVALID_HANDLE);
        return FALSE;
    }
    char path[PATH_MAX];
    if (!exe_path(h->pid, path, sizeof path)) {
        set_last_error(ERROR_INVALID_HANDLE); /* not readable by this user, or gone */
        return FALSE;
    }
    size_t n = strlen(path);
    if (!exeName || n + 1 > *size) {
        set_last_error(ERROR_INSUFFICIENT_BUFFER);
        return FALSE;
    }
    memcpy(exeName, path, n + 1);
    for (char *p = exeName; *p; p++) if (*p == '/') *p = '\\';
    *size = (DWORD)n;
    return TRUE;
}
EXPORT_ALIAS(QueryFullProcessImageNameA, QueryFullProcessImageName)

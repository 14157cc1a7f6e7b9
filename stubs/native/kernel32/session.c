/* Stand-in for the kernel32.dll functions that part 004 imports besides LoadLibrary and
 * GetProcAddress (kernel32.c): the active console session (1, whose user wtsapi32's stand-in
 * gives), CloseHandle for the tokens that stand-in hands out (uids: nothing to free), and
 * FileTimeToSystemTime (UTC). Errors go to errno (Mono's last error). */
#include <errno.h>
#include <stdint.h>
#include <time.h>

#define ERROR_INVALID_PARAMETER 87
#define FILETIME_UNIX_EPOCH 116444736000000000LL  /* 1970-01-01 in 100 ns since 1601-01-01 */

typedef struct {
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

uint32_t WTSGetActiveConsoleSessionId(void)
{
    return 1;
}

int CloseHandle(void *handle)
{
    return 1;
}

int FileTimeToSystemTime(const int64_t *fileTime, SYSTEMTIME *st)
{
    if (!fileTime || !st || *fileTime < 0) { errno = ERROR_INVALID_PARAMETER; return 0; }
    int64_t ticks = *fileTime - FILETIME_UNIX_EPOCH;
    int64_t secs = ticks >= 0 ? ticks / 10000000 : -((-ticks + 9999999) / 10000000);
    time_t t = (time_t)secs;
    struct tm tm;
    if (!gmtime_r(&t, &tm)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    st->wYear = (uint16_t)(tm.tm_year + 1900);
    st->wMonth = (uint16_t)(tm.tm_mon + 1);
    st->wDayOfWeek = (uint16_t)tm.tm_wday;
    st->wDay = (uint16_t)tm.tm_mday;
    st->wHour = (uint16_t)tm.tm_hour;
    st->wMinute = (uint16_t)tm.tm_min;
    st->wSecond = (uint16_t)tm.tm_sec;
    st->wMilliseconds = (uint16_t)((ticks - secs * 10000000) / 10000);
    return 1;
}

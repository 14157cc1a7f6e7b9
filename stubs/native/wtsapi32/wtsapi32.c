/* Stand-in for wtsapi32.dll (Windows Terminal Services), as Impersionator (part 004) uses it:
 * the console session (1, as kernel32's WTSGetActiveConsoleSessionId in session.c says) is
 * this process's user, and its user token is that user's uid, which is what Mono's
 * WindowsIdentity takes as a token off Windows. Errors go to errno (Mono's last error). */
#include <errno.h>
#include <stdint.h>
#include <unistd.h>

#define CONSOLE_SESSION 1
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NO_TOKEN 1008

int WTSQueryUserToken(uint32_t session, void **token)
{
    if (!token) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (session != CONSOLE_SESSION) { errno = ERROR_NO_TOKEN; return 0; }
    *token = (void *)(uintptr_t)getuid();
    return 1;
}

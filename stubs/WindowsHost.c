/* Stand-in for the Windows host calls of the service (014 Service.cs, UserSessionManager.cs): the Terminal
 * Services (wtsapi32), kernel32 and version calls that SongboxService.exe imports, for Mono on Linux, bound through
 * the dllmap in SongboxService.exe.config. It answers as a server with no interactive user session, so the
 * service starts Songbox.exe /AGENT under its own account. Only the calls reached without a session are here. */

#include <stdint.h>
#include <string.h>

/* OSVERSIONINFO as Service.cs marshals it (ANSI, 128-character service pack string). */
struct OsVersionInfo
{
    uint32_t dwOSVersionInfoSize;
    uint32_t dwMajorVersion;
    uint32_t dwMinorVersion;
    uint32_t dwBuildNumber;
    uint32_t dwPlatformId;
    char szCSDVersion[128];
    int16_t wServicePackMajor;
    int16_t wServicePackMinor;
    int16_t wSuiteMask;
    uint8_t wProductType;
    uint8_t wReserved;
};

#define VER_NT_SERVER 3

/* Fails: there are no sessions to list (a zero return means failure, and nothing is to be freed). */
int WTSEnumerateSessions(void* aServer, int32_t aReserved, int32_t aVersion, void** aSessionInfo, int32_t* aCount)
{
    *aSessionInfo = 0;
    *aCount = 0;
    return 0;
}

/* No session is attached to the physical console. */
uint32_t WTSGetActiveConsoleSessionId(void)
{
    return 0xFFFFFFFF;
}

/* Reports a server product type, so the service runs the program as itself. */
int GetVersionEx(struct OsVersionInfo* aInfo)
{
    memset(&aInfo->dwMajorVersion, 0, sizeof(*aInfo) - sizeof(aInfo->dwOSVersionInfoSize));
    aInfo->wProductType = VER_NT_SERVER;
    return 1;
}

/*
 * Stand-in for the Windows DLL functions that the programs P/Invoke (user32, kernel32, advapi32,
 * ntdll, wlanapi, ...). Mono maps each Windows DLL name to libixwin32.so through the dllmap of the
 * assembly that imports it; Windows keeps its real DLLs. Each function does the plain thing that lets
 * the caller go on: success, zeroed or this machine's values in its out parameters.
 */
#include <stdint.h>
#include <string.h>
#include <unistd.h>

/* ---- 008 IXRIVIA.IPC.Contracts (user32) ---- */
/* No other process's window can be found here, so WM_COPYDATA messages are not delivered. */
void *FindWindow(const void *className, const void *windowName) { return 0; }
intptr_t SendMessage(void *hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam) { return 0; }
/* Registered message ids lie in 0xC000..0xFFFF; the same name always gives the same id. */
int RegisterWindowMessage(const char *name)
{
    uint32_t hash = 5381;
    while (name && *name) hash = hash * 33 + (unsigned char)*name++;
    return 0xC000 + (int)(hash % 0x4000);
}
int ChangeWindowMessageFilterEx(void *hWnd, uint32_t msg, uint32_t action, void *changeInfo) { return 1; }


/* ---- 005 IXRIVIA.Uninstall (kernel32, advapi32, wtsapi32) ---- */
void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }
/* Queueing a path for deletion at the next boot: accepted (nothing is deleted here). */
int MoveFileEx(const void *existingFileName, const void *newFileName, uint32_t flags) { return 1; }
/* Token and privilege calls succeed and leave their out parameters zeroed. */
int OpenProcessToken(void *process, int desiredAccess, void *token) { return 1; }
int LookupPrivilegeValue(const char *systemName, const char *name, void *luid) { return 1; }
int AdjustTokenPrivileges(void *token, int disableAll, void *newState, int length, void *previousState, void *returnLength) { return 1; }
/* This stand-in never shuts the machine down: the request is refused. */
int InitiateSystemShutdown(const char *machineName, const char *message, int timeout, int forceAppsClosed, int reboot) { return 0; }
/* LSA: STATUS_SUCCESS with a zero policy handle; secrets are not kept. */
uint32_t LsaOpenPolicy(void *systemName, void *objectAttributes, uint32_t desiredAccess, void **policyHandle) { if (policyHandle) *policyHandle = 0; return 0; }
uint32_t LsaStorePrivateData(void *policyHandle, void *keyName, void *privateData) { return 0; }
uint32_t LsaNtStatusToWinError(uint32_t status) { return status; }
uint32_t LsaClose(void *policyHandle) { return 0; }
int RegLoadKey(uint32_t key, const char *subKey, const char *file) { return 0; }
int RegUnLoadKey(uint32_t key, const char *subKey) { return 0; }
/* No service control manager here: opening it answers a null handle. */
void *OpenSCManagerW(const void *machineName, const void *databaseName, uint32_t desiredAccess) { return 0; }
void *OpenServiceW(void *scManager, const void *serviceName, uint32_t desiredAccess) { return 0; }
int DeleteService(void *service) { return 0; }
int CloseServiceHandle(void *handle) { return 1; }
/* Terminal services: no sessions are listed. */
int WTSEnumerateSessionsW(void *server, int reserved, int version, void **sessionInfo, int *count) { if (sessionInfo) *sessionInfo = 0; if (count) *count = 0; return 1; }
int WTSQuerySessionInformationW(void *server, int sessionId, int infoClass, void **buffer, int *bytesReturned) { if (buffer) *buffer = 0; if (bytesReturned) *bytesReturned = 0; return 0; }
void WTSFreeMemory(void *memory) { }

/* ---- 006 TelvoVio, the RAS service (kernel32) ---- */
/* This machine's clock and time zone are left alone: a request to set them is accepted and not carried out. */
int SetSystemTime(const void *systemTime) { return 1; }
int SetTimeZoneInformation(const void *timeZoneInformation) { return 1; }
int SetDynamicTimeZoneInformation(const void *dynamicTimeZoneInformation) { return 1; }
/* A process handle names no image file here: the query fails and callers go by the process name. */
int QueryFullProcessImageName(void *process, uint32_t flags, char *exeName, uint32_t *size) { return 0; }
int CloseHandle(void *handle) { return 1; }

/* ---- 011 IXRIVIA.Installer (user32, ntdll) ---- */
/* No other window is shown or hidden here; releasing the mouse capture succeeds. */
int ShowWindowAsync(void *hWnd, int cmdShow) { return 0; }
int ReleaseCapture(void) { return 1; }
/* ProcessBasicInformation (class 0) of this process: its own and its parent's process id. */
int32_t NtQueryInformationProcess(void *process, int infoClass, void *info, uint32_t length, uint32_t *returnLength)
{
    intptr_t *pbi = (intptr_t *)info;
    if (infoClass != 0) return (int32_t)0xC0000003; /* STATUS_INVALID_INFO_CLASS */
    if (info == 0 || length < 6 * sizeof(intptr_t)) return (int32_t)0xC0000004; /* STATUS_INFO_LENGTH_MISMATCH */
    memset(info, 0, length);
    pbi[4] = (intptr_t)getpid();
    pbi[5] = (intptr_t)getppid();
    if (returnLength) *returnLength = 6 * sizeof(intptr_t);
    return 0;
}

/* ---- 004 IXRIVIA.Launcher (kernel32, user32, powrprof) ---- */
/* A program started from a shell here always has its parent's terminal, so attaching succeeds. */
int AttachConsole(int processId) { return 1; }
int BaseFlushAppcompatCache(void) { return 1; }
/* No top-level windows of other processes exist here: nothing is enumerated, rectangles are empty. */
int EnumThreadWindows(uint32_t threadId, void *callback, intptr_t lParam) { return 1; }
int GetWindowRect(void *hWnd, int32_t *rect) { if (rect) memset(rect, 0, 4 * sizeof(int32_t)); return 1; }
int PrintWindow(void *hWnd, void *hdc, uint32_t flags) { return 1; }
int PostMessage(void *hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam) { return hWnd != 0; }
/* One power scheme, the zero GUID; writes to it are accepted. */
static unsigned char ix_active_power_scheme[16];
uint32_t PowerGetActiveScheme(void *userRootPowerKey, void **activePolicyGuid) { if (activePolicyGuid) *activePolicyGuid = ix_active_power_scheme; return 0; }
uint32_t PowerWriteACValueIndex(void *rootPowerKey, const void *scheme, const void *subgroup, const void *setting, uint32_t value) { return 0; }
uint32_t PowerWriteDCValueIndex(void *rootPowerKey, const void *scheme, const void *subgroup, const void *setting, uint32_t value) { return 0; }
uint32_t PowerSetActiveScheme(void *userRootPowerKey, const void *scheme) { return 0; }
/* Memory handed out by the stand-ins is static, so freeing it does nothing. */
void *LocalFree(void *memory) { return 0; }

/*
 * Stand-in for the Windows DLL functions that the programs P/Invoke (user32, kernel32, advapi32,
 * ntdll, wlanapi, ...). Mono maps each Windows DLL name to libixwin32.so through the dllmap of the
 * assembly that imports it; Windows keeps its real DLLs. Each function does the plain thing that lets
 * the caller go on: success, zeroed or this machine's values in its out parameters. Window messages
 * that a job waits for (global hot keys, WM_COPYDATA between processes) travel on the X display: see
 * the section at the end.
 */
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>

/* ---- 008 IXRIVIA.IPC.Contracts (user32): FindWindow, SendMessage, ChangeWindowMessageFilterEx at the end ---- */
/* Registered message ids lie in 0xC000..0xFFFF; the same name always gives the same id. */
int RegisterWindowMessage(const char *name)
{
    uint32_t hash = 5381;
    while (name && *name) hash = hash * 33 + (unsigned char)*name++;
    return 0xC000 + (int)(hash % 0x4000);
}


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
/* Every window here answers at once. */
intptr_t SendMessageTimeout(void *hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam, uint32_t flags, uint32_t timeout, intptr_t *result) { if (result) *result = 0; return 1; }

/* ---- 002 IXRIVIA.Presenter device information and statistics (user32, wlanapi, pdh, kernel32) ---- */
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

/* UTF-16 text (as Mono marshals Unicode strings) to and from ASCII. */
static void ix_from_utf16(const uint16_t *src, char *dst, size_t size)
{
    size_t i = 0;
    while (src && src[i] && i + 1 < size) { dst[i] = src[i] < 128 ? (char)src[i] : '?'; i++; }
    dst[i] = 0;
}
static void ix_to_utf16(const char *src, uint16_t *dst, size_t count)
{
    size_t i = 0;
    while (src[i] && i + 1 < count) { dst[i] = (unsigned char)src[i]; i++; }
    dst[i] = 0;
}

/* The X display this process runs on; no display, no adapter. */
static int ix_screen(int *width, int *height, int *depth, char *name, size_t nameSize)
{
    Display *display = XOpenDisplay(0);
    int screen;
    if (!display) return 0;
    screen = DefaultScreen(display);
    *width = DisplayWidth(display, screen);
    *height = DisplayHeight(display, screen);
    *depth = DefaultDepth(display, screen);
    snprintf(name, nameSize, "%s", getenv("DISPLAY") ? getenv("DISPLAY") : ":0");
    XCloseDisplay(display);
    return 1;
}

/* DISPLAY_DEVICEW: cb, DeviceName[32], DeviceString[128], StateFlags, DeviceID[128], DeviceKey[128]. */
int EnumDisplayDevicesW(const uint16_t *device, uint32_t devNum, uint8_t *displayDevice, uint32_t flags)
{
    char deviceName[64], display[64], text[160];
    int width, height, depth;
    ix_from_utf16(device, deviceName, sizeof deviceName);
    if (devNum != 0 || !displayDevice || !ix_screen(&width, &height, &depth, display, sizeof display)) return 0;
    if (device && strcmp(deviceName, "\\\\.\\DISPLAY1") != 0) return 0;
    memset(displayDevice + 4, 0, 836);
    if (!device)
    {
        /* the X screen is the one adapter output */
        ix_to_utf16("\\\\.\\DISPLAY1", (uint16_t *)(displayDevice + 4), 32);
        snprintf(text, sizeof text, "X display %s", display);
        ix_to_utf16(text, (uint16_t *)(displayDevice + 68), 128);
        *(uint32_t *)(displayDevice + 324) = 0x1 | 0x4; /* attached to desktop, primary */
        snprintf(text, sizeof text, "X11\\%s", display);
        ix_to_utf16(text, (uint16_t *)(displayDevice + 328), 128);
    }
    else
    {
        ix_to_utf16("\\\\.\\DISPLAY1\\Monitor0", (uint16_t *)(displayDevice + 4), 32);
        snprintf(text, sizeof text, "X screen %dx%d", width, height);
        ix_to_utf16(text, (uint16_t *)(displayDevice + 68), 128);
        *(uint32_t *)(displayDevice + 324) = 0x1 | 0x2; /* active, attached */
        snprintf(text, sizeof text, "X11\\%s\\Monitor0", display);
        ix_to_utf16(text, (uint16_t *)(displayDevice + 328), 128);
    }
    return 1;
}

/* DEVMODEW: the X screen's size is the current (-1), registry (-2) and only (0) mode. */
int EnumDisplaySettingsW(const uint16_t *deviceName, int32_t modeNum, uint8_t *devMode)
{
    char display[64];
    int width, height, depth;
    if (modeNum < -2 || modeNum > 0 || !devMode || !ix_screen(&width, &height, &depth, display, sizeof display)) return 0;
    *(uint32_t *)(devMode + 72) = 0x40000 | 0x80000 | 0x100000 | 0x400000; /* dmFields */
    *(uint32_t *)(devMode + 168) = (uint32_t)depth;
    *(uint32_t *)(devMode + 172) = (uint32_t)width;
    *(uint32_t *)(devMode + 176) = (uint32_t)height;
    *(uint32_t *)(devMode + 184) = 60;
    return 1;
}

/* No WLAN service: a session opens, but it knows no interface (ERROR_NOT_FOUND). */
uint32_t WlanOpenHandle(uint32_t clientVersion, void *reserved, uint32_t *negotiatedVersion, void **clientHandle)
{
    if (negotiatedVersion) *negotiatedVersion = 2;
    if (clientHandle) *clientHandle = (void *)(intptr_t)1;
    return 0;
}
uint32_t WlanCloseHandle(void *clientHandle, void *reserved) { return 0; }
uint32_t WlanQueryInterface(void *clientHandle, const void *interfaceGuid, int opCode, void *reserved, uint32_t *dataSize, void **data, int *opcodeValueType)
{
    if (dataSize) *dataSize = 0;
    if (data) *data = 0;
    return 1168;
}
void WlanFreeMemory(void *memory) { }

/* MEMORYSTATUSEX from /proc/meminfo. */
static uint64_t ix_meminfo(const char *key)
{
    char line[256];
    unsigned long long kb = 0;
    size_t keyLength = strlen(key);
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, keyLength) == 0 && line[keyLength] == ':') { sscanf(line + keyLength + 1, "%llu", &kb); break; }
    fclose(f);
    return (uint64_t)kb * 1024;
}
int GlobalMemoryStatusEx(uint8_t *status)
{
    uint64_t total = ix_meminfo("MemTotal"), avail = ix_meminfo("MemAvailable");
    uint64_t swapTotal = ix_meminfo("SwapTotal"), swapFree = ix_meminfo("SwapFree");
    if (!status || total == 0) return 0;
    *(uint32_t *)(status + 4) = (uint32_t)(100 - avail * 100 / total);
    *(uint64_t *)(status + 8) = total;
    *(uint64_t *)(status + 16) = avail;
    *(uint64_t *)(status + 24) = total + swapTotal;
    *(uint64_t *)(status + 32) = avail + swapFree;
    *(uint64_t *)(status + 40) = sizeof(void *) == 8 ? 0x7FFFFFFE0000ULL : 0x7FFE0000ULL;
    *(uint64_t *)(status + 48) = *(uint64_t *)(status + 40);
    *(uint64_t *)(status + 56) = 0;
    return 1;
}

/* Performance counters (PDH) from /proc: processor time and queue, a process's private working
   set, and per physical disk the queue length, busy and idle time. Rate counters need two samples. */
#define IX_PDH_MAX_COUNTERS 16
#define IX_PDH_MAX_DISKS 32
enum { IX_CPU_TIME = 1, IX_CPU_QUEUE, IX_PROC_WS, IX_DISK_QUEUE, IX_DISK_TIME, IX_DISK_IDLE };
struct ix_disk { char name[48]; double ioTicks, weighted; };
struct ix_sample { int valid; double a, b, ms; int disks; struct ix_disk disk[IX_PDH_MAX_DISKS]; };
struct ix_counter { int kind; int pid; struct ix_sample prev, cur; };
struct ix_query { int count; struct ix_counter *counters[IX_PDH_MAX_COUNTERS]; };

static double ix_now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}

uint32_t PdhOpenQueryW(const uint16_t *dataSource, intptr_t userData, struct ix_query **query)
{
    *query = calloc(1, sizeof(struct ix_query));
    return *query ? 0 : 0xC0000BBB; /* PDH_MEMORY_ALLOCATION_FAILURE */
}

uint32_t PdhAddEnglishCounterW(struct ix_query *query, const uint16_t *path, intptr_t userData, struct ix_counter **counter)
{
    char text[512], proc[64];
    const char *at;
    int kind = 0, pid = 0;
    ix_from_utf16(path, text, sizeof text);
    if (strcmp(text, "\\Processor(_Total)\\% Processor Time") == 0) kind = IX_CPU_TIME;
    else if (strcmp(text, "\\System\\Processor Queue Length") == 0) kind = IX_CPU_QUEUE;
    else if (strcmp(text, "\\PhysicalDisk(*)\\Avg. Disk Queue Length") == 0) kind = IX_DISK_QUEUE;
    else if (strcmp(text, "\\PhysicalDisk(*)\\% Disk Time") == 0) kind = IX_DISK_TIME;
    else if (strcmp(text, "\\PhysicalDisk(*)\\% Idle Time") == 0) kind = IX_DISK_IDLE;
    else if (strncmp(text, "\\Process V2(", 12) == 0 && strstr(text, ")\\Working Set - Private") && (at = strrchr(text, ':')))
    {
        kind = IX_PROC_WS;
        pid = atoi(at + 1);
        snprintf(proc, sizeof proc, "/proc/%d/status", pid);
        if (access(proc, R_OK) != 0) return 0x800007D1; /* PDH_CSTATUS_NO_INSTANCE */
    }
    if (!kind) return 0xC0000BB9; /* PDH_CSTATUS_NO_COUNTER */
    if (!query || query->count >= IX_PDH_MAX_COUNTERS) return 0xC0000BBC; /* PDH_INVALID_HANDLE */
    *counter = calloc(1, sizeof(struct ix_counter));
    (*counter)->kind = kind;
    (*counter)->pid = pid;
    query->counters[query->count++] = *counter;
    return 0;
}

static void ix_read(struct ix_counter *c, struct ix_sample *s)
{
    char line[512], path[96];
    unsigned long long v[10] = {0};
    FILE *f;
    memset(s, 0, sizeof *s);
    s->ms = ix_now_ms();
    if (c->kind == IX_CPU_TIME || c->kind == IX_CPU_QUEUE)
    {
        if (!(f = fopen("/proc/stat", "r"))) return;
        while (fgets(line, sizeof line, f))
        {
            if (c->kind == IX_CPU_TIME && sscanf(line, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]) == 8)
            {
                s->b = (double)(v[0] + v[1] + v[2] + v[3] + v[4] + v[5] + v[6] + v[7]); /* total */
                s->a = s->b - (double)(v[3] + v[4]);                                   /* busy: not idle, not waiting */
                s->valid = 1;
            }
            if (c->kind == IX_CPU_QUEUE && sscanf(line, "procs_running %llu", &v[0]) == 1)
            {
                long ready = (long)v[0] - sysconf(_SC_NPROCESSORS_ONLN);
                s->a = ready > 0 ? ready : 0;
                s->valid = 1;
            }
        }
        fclose(f);
    }
    else if (c->kind == IX_PROC_WS)
    {
        snprintf(path, sizeof path, "/proc/%d/status", c->pid);
        if (!(f = fopen(path, "r"))) return;
        while (fgets(line, sizeof line, f))
            if (sscanf(line, "RssAnon: %llu", &v[0]) == 1) { s->a = (double)v[0] * 1024; s->valid = 1; }
        fclose(f);
    }
    else
    {
        if (!(f = fopen("/proc/diskstats", "r"))) return;
        while (fgets(line, sizeof line, f) && s->disks < IX_PDH_MAX_DISKS)
        {
            char name[32];
            if (sscanf(line, "%*u %*u %31s %*u %*u %*u %*u %*u %*u %*u %*u %*u %llu %llu", name, &v[8], &v[9]) != 3) continue;
            snprintf(path, sizeof path, "/sys/block/%s/device", name);
            if (access(path, F_OK) != 0 || strncmp(name, "loop", 4) == 0 || strncmp(name, "ram", 3) == 0 || strncmp(name, "zram", 4) == 0) continue;
            snprintf(s->disk[s->disks].name, sizeof s->disk[0].name, "%d %s", s->disks, name);
            s->disk[s->disks].ioTicks = (double)v[8];
            s->disk[s->disks].weighted = (double)v[9];
            s->disks++;
        }
        fclose(f);
        s->valid = 1;
    }
}

uint32_t PdhCollectQueryData(struct ix_query *query)
{
    int i;
    if (!query) return 0xC0000BBC;
    for (i = 0; i < query->count; i++)
    {
        query->counters[i]->prev = query->counters[i]->cur;
        ix_read(query->counters[i], &query->counters[i]->cur);
    }
    return 0;
}

/* PDH_FMT_COUNTERVALUE: CStatus at 0, the value at 8 (long, double or long long by format). */
static void ix_format(uint32_t format, double value, uint8_t *out)
{
    if (format & 0x400) *(int64_t *)(out + 8) = (int64_t)value;
    else if (format & 0x200) *(double *)(out + 8) = value;
    else *(int32_t *)(out + 8) = (int32_t)value;
}

uint32_t PdhGetFormattedCounterValue(struct ix_counter *c, uint32_t format, uint32_t *type, uint8_t *value)
{
    double result;
    if (!c || !value) return 0xC0000BBC;
    memset(value, 0, 16);
    if (type) *type = 0;
    if (!c->cur.valid || (c->kind == IX_CPU_TIME && (!c->prev.valid || c->cur.b <= c->prev.b)))
    {
        *(uint32_t *)value = 0xC0000BBA; /* PDH_CSTATUS_INVALID_DATA */
        return c->kind == IX_PROC_WS ? 0x800007D1 : 0xC0000BC6; /* PDH_CSTATUS_NO_INSTANCE / PDH_INVALID_DATA */
    }
    result = c->kind == IX_CPU_TIME ? 100.0 * (c->cur.a - c->prev.a) / (c->cur.b - c->prev.b) : c->cur.a;
    ix_format(format, result, value);
    return 0;
}

/* PDH_FMT_COUNTERVALUE_ITEM_W array: { name pointer, value } items, then the names. */
uint32_t PdhGetFormattedCounterArrayW(struct ix_counter *c, uint32_t format, uint32_t *bufferSize, uint32_t *itemCount, uint8_t *buffer)
{
    size_t itemSize = sizeof(void *) + 16, need;
    int i, j, n;
    if (!c || !bufferSize || c->kind < IX_DISK_QUEUE) return 0xC0000BBC;
    n = c->cur.disks;
    need = n * itemSize + n * 32 * sizeof(uint16_t);
    if (itemCount) *itemCount = (uint32_t)n;
    if (!buffer || *bufferSize < need) { *bufferSize = (uint32_t)need; return 0x800007D2; /* PDH_MORE_DATA */ }
    memset(buffer, 0, need);
    for (i = 0; i < n; i++)
    {
        uint8_t *item = buffer + i * itemSize;
        uint16_t *name = (uint16_t *)(buffer + n * itemSize + i * 32 * sizeof(uint16_t));
        struct ix_disk *now = &c->cur.disk[i], *before = 0;
        ix_to_utf16(now->name, name, 32);
        *(uint16_t **)item = name;
        for (j = 0; c->prev.valid && j < c->prev.disks; j++)
            if (strcmp(c->prev.disk[j].name, now->name) == 0) before = &c->prev.disk[j];
        if (!before || c->cur.ms <= c->prev.ms)
        {
            *(uint32_t *)(item + sizeof(void *)) = 0xC0000BBA;
            continue;
        }
        {
            double elapsed = c->cur.ms - c->prev.ms;
            double busy = 100.0 * (now->ioTicks - before->ioTicks) / elapsed;
            double value = c->kind == IX_DISK_QUEUE ? (now->weighted - before->weighted) / elapsed
                         : c->kind == IX_DISK_TIME ? busy : (busy > 100 ? 0 : 100 - busy);
            ix_format(format, value, item + sizeof(void *));
        }
    }
    return 0;
}

uint32_t PdhCloseQuery(struct ix_query *query)
{
    int i;
    if (!query) return 0xC0000BBC;
    for (i = 0; i < query->count; i++) free(query->counters[i]);
    free(query);
    return 0;
}

/* ---- 002 IXRIVIA.Presenter window, power and display (kernel32, user32) ---- */
/* The error mode and execution state are kept and the previous one answered, as Windows does. */
static uint32_t ix_error_mode, ix_execution_state = 0x80000000u;
uint32_t SetErrorMode(uint32_t mode) { uint32_t previous = ix_error_mode; ix_error_mode = mode; return previous; }
uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = ix_execution_state;
    ix_execution_state = (flags & 0x80000000u) ? flags : (ix_execution_state | flags);
    return previous;
}
/* This machine's time zone (TIME_ZONE_INFORMATION: bias in minutes west of UTC, names in UTF-16). */
uint32_t GetTimeZoneInformation(uint8_t *tzi)
{
    time_t now = time(0);
    struct tm local;
    if (!tzi) return 0xFFFFFFFFu;
    memset(tzi, 0, 172);
    localtime_r(&now, &local);
    tzset();
    *(int32_t *)tzi = (int32_t)(-local.tm_gmtoff / 60);
    ix_to_utf16(tzname[0], (uint16_t *)(tzi + 4), 32);
    ix_to_utf16(tzname[1], (uint16_t *)(tzi + 88), 32);
    return local.tm_isdst > 0 ? 2 : 1;
}
/* Global hot keys (RegisterHotKey, UnregisterHotKey) are at the end. Other processes' windows are not
   enumerated here, and ordering or focusing succeeds. */
void *GetForegroundWindow(void) { return 0; }
int SetForegroundWindow(void *hWnd) { return hWnd != 0; }
int SetWindowPos(void *hWnd, void *after, int x, int y, int cx, int cy, uint32_t flags) { return hWnd != 0; }
void *GetShellWindow(void) { return 0; }
int EnumWindows(void *callback, intptr_t lParam) { return 1; }
int IsWindowVisible(void *hWnd) { return 0; }
int GetWindowTextLength(void *hWnd) { return 0; }
int GetWindowText(void *hWnd, uint16_t *text, int maxCount) { if (text && maxCount > 0) text[0] = 0; return 0; }
uint32_t GetWindowThreadProcessId(void *hWnd, uint32_t *processId) { if (processId) *processId = (uint32_t)getpid(); return 0; }
/* The display mode can't be changed here: the one it has is accepted, any other is a bad mode. */
int32_t ChangeDisplaySettingsW(const uint8_t *devMode, uint32_t flags)
{
    char display[64];
    int width, height, depth;
    if (!devMode || !ix_screen(&width, &height, &depth, display, sizeof display)) return -1;
    if (*(const uint32_t *)(devMode + 172) == (uint32_t)width && *(const uint32_t *)(devMode + 176) == (uint32_t)height
        && *(const uint32_t *)(devMode + 168) == (uint32_t)depth && *(const uint32_t *)(devMode + 84) == 0) return 0;
    return -2;
}
/* No keyboard device to inject into: the events are taken as sent. */
uint32_t SendInput(uint32_t count, const void *inputs, int size) { return count; }

/* ---- Window messages on the X display (user32): global hot keys and WM_COPYDATA between processes ----
   Mono's WinForms on X11 takes a ClientMessage of type _SWF_PostMessageAtom, whose 32-bit data are
   (hwnd, msg, wParam, lParam), as a message posted to that window and hands it to its WndProc. A form's
   Handle is an X window, a child of the top-level window that carries its title (WM_NAME). Each thread
   of the stand-in talks to the display through a connection of its own. */
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stddef.h>
#include <sys/mman.h>
#include <sys/socket.h>
#include <sys/un.h>

#define IX_WM_COPYDATA 0x004A
#define IX_WM_HOTKEY 0x0312

/* The connection this thread uses; X errors on it (a window gone meanwhile) are noted, not fatal. */
static __thread Display *ix_own;
static __thread int ix_failed;
static int (*ix_previous_error_handler)(Display *, XErrorEvent *);
static pthread_once_t ix_error_handler_once = PTHREAD_ONCE_INIT;

static int ix_error(Display *display, XErrorEvent *error)
{
    if (display == ix_own) { ix_failed = 1; return 0; }
    return ix_previous_error_handler ? ix_previous_error_handler(display, error) : 0;
}
static void ix_install_error_handler(void) { ix_previous_error_handler = XSetErrorHandler(ix_error); }

static Display *ix_open(void)
{
    pthread_once(&ix_error_handler_once, ix_install_error_handler);
    ix_failed = 0;
    return ix_own = XOpenDisplay(0);
}
static void ix_close(void) { if (ix_own) XCloseDisplay(ix_own); ix_own = 0; }

/* Posts a message to a WinForms window of any process on the display. */
static void ix_post(Display *display, Window window, long msg, long wParam, long lParam)
{
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = window;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)window;
    event.xclient.data.l[1] = msg;
    event.xclient.data.l[2] = wParam;
    event.xclient.data.l[3] = lParam;
    XSendEvent(display, window, False, 0, &event);
    XFlush(display);
}

/* The first window, depth first from window, that match accepts. */
static Window ix_walk(Display *display, Window window, int (*match)(Display *, Window, void *), void *arg)
{
    Window root, parent, *children = 0, found = 0;
    unsigned int count, i;
    if (match(display, window, arg)) return window;
    if (!XQueryTree(display, window, &root, &parent, &children, &count)) return 0;
    for (i = 0; i < count && !found; i++) found = ix_walk(display, children[i], match, arg);
    if (children) XFree(children);
    return found;
}

static int ix_has_title(Display *display, Window window, void *title)
{
    char *name = 0;
    int same = XFetchName(display, window, &name) && name && strcmp(name, title) == 0;
    if (name) XFree(name);
    return same;
}

/* The window whose title is windowName; the class name is not looked at. */
void *FindWindow(const char *className, const char *windowName)
{
    Display *display = ix_open();
    Window found = display && windowName ? ix_walk(display, DefaultRootWindow(display), ix_has_title, (void *)windowName) : 0;
    ix_close();
    return (void *)found;
}

/* A window that takes WM_COPYDATA from other processes carries, in this property, the name of the
   socket on which its process receives the data. */
struct ix_copydata { intptr_t dwData; uint32_t cbData; void *lpData; };
struct ix_copydata_header { int64_t wParam, dwData; int32_t cbData; };

static int ix_socket_address(struct sockaddr_un *address, const char *name)
{
    memset(address, 0, sizeof *address);
    address->sun_family = AF_UNIX;
    snprintf(address->sun_path + 1, sizeof address->sun_path - 1, "%s", name); /* abstract name */
    return (int)(offsetof(struct sockaddr_un, sun_path) + 1 + strlen(name));
}

static int ix_has_receiver(Display *display, Window window, void *name)
{
    Atom type;
    int format, found = 0;
    unsigned long count, after;
    unsigned char *value = 0;
    if (XGetWindowProperty(display, window, XInternAtom(display, "_IXWIN32_COPYDATA", False), 0, 32, False, XA_STRING,
                           &type, &format, &count, &after, &value) == Success && value && type == XA_STRING && format == 8)
    {
        snprintf(name, 108, "%.*s", (int)count, (char *)value);
        found = 1;
    }
    if (value) XFree(value);
    return found;
}

static int ix_read_all(int fd, void *buffer, size_t size)
{
    ssize_t n;
    for (; size > 0; size -= (size_t)n, buffer = (char *)buffer + n)
        if ((n = recv(fd, buffer, size, 0)) <= 0) return 0;
    return 1;
}

/* WM_COPYDATA to a window of this or another process: the COPYDATASTRUCT and its bytes go to the
   receiving process, which posts the message to its window. A window that takes none ignores it. */
intptr_t SendMessage(void *hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    const struct ix_copydata *data = (const struct ix_copydata *)lParam;
    struct ix_copydata_header header;
    struct sockaddr_un address;
    char name[108];
    int fd = -1, sent = 0;
    Display *display;
    Window receiver;
    if (msg != IX_WM_COPYDATA || !data || !(display = ix_open())) { ix_close(); errno = 0; return 0; }
    if (!(receiver = ix_walk(display, (Window)hWnd, ix_has_receiver, name)))
        sent = !ix_failed; /* a window that takes no WM_COPYDATA ignores it; a window that is gone fails */
    else if ((fd = socket(AF_UNIX, SOCK_STREAM, 0)) >= 0 && connect(fd, (struct sockaddr *)&address, ix_socket_address(&address, name)) == 0)
    {
        header.wParam = wParam;
        header.dwData = data->dwData;
        header.cbData = (int32_t)data->cbData;
        /* the receiver answers once it has posted the message */
        sent = send(fd, &header, sizeof header, MSG_NOSIGNAL) == (ssize_t)sizeof header
            && send(fd, data->lpData, data->cbData, MSG_NOSIGNAL) == (ssize_t)data->cbData
            && ix_read_all(fd, &header.cbData, sizeof header.cbData);
    }
    if (fd >= 0) close(fd);
    ix_close();
    if (sent) errno = 0; else if (errno == 0) errno = EPIPE;
    return 0;
}

struct ix_receiver { int fd; Window window; };

/* A block below 2^31, since the 32-bit message data carry its address (and are read back signed). Where
   mmap has no MAP_32BIT (aarch64), low addresses are asked for one after another until one is given. */
static void *ix_map_low(size_t size)
{
#ifdef MAP_32BIT
    return mmap(0, size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
#else
    uintptr_t hint;
    void *block;
    for (hint = 0x10000000; hint + size <= 0x80000000u; hint += 0x100000)
    {
        if ((block = mmap((void *)hint, size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0)) == MAP_FAILED) break;
        if ((uintptr_t)block + size <= 0x80000000u) return block;
        munmap(block, size);
    }
    return MAP_FAILED;
#endif
}

static void *ix_receive_copydata(void *arg)
{
    struct ix_receiver *receiver = arg;
    struct ix_copydata_header header;
    struct ix_copydata *copy;
    Display *display = ix_open();
    int client;
    while (display)
    {
        if ((client = accept(receiver->fd, 0, 0)) < 0)
        {
            if (errno == EINTR) continue;
            break;
        }
        if (ix_read_all(client, &header, sizeof header) && header.cbData >= 0)
        {
            /* The window reads the block whenever its message loop gets to the message, so it stays. */
            copy = ix_map_low(sizeof *copy + (size_t)header.cbData);
            if (copy != MAP_FAILED && ix_read_all(client, copy + 1, (size_t)header.cbData))
            {
                copy->dwData = (intptr_t)header.dwData;
                copy->cbData = (uint32_t)header.cbData;
                copy->lpData = copy + 1;
                ix_post(display, receiver->window, IX_WM_COPYDATA, (long)header.wParam, (long)(intptr_t)copy);
                send(client, &header.cbData, sizeof header.cbData, MSG_NOSIGNAL);
            }
            else if (copy != MAP_FAILED) munmap(copy, sizeof *copy + (size_t)header.cbData);
        }
        close(client);
    }
    ix_close();
    return 0;
}

/* Letting WM_COPYDATA through to a window is where its process starts to receive it from others. */
int ChangeWindowMessageFilterEx(void *hWnd, uint32_t msg, uint32_t action, void *changeInfo)
{
    struct ix_receiver *receiver;
    struct sockaddr_un address;
    char name[108];
    pthread_t thread;
    Display *display;
    if (msg == IX_WM_COPYDATA && action == 1 && (receiver = calloc(1, sizeof *receiver)))
    {
        snprintf(name, sizeof name, "ixwin32-copydata-%d-%lx", (int)getpid(), (unsigned long)(uintptr_t)hWnd);
        receiver->window = (Window)hWnd;
        receiver->fd = socket(AF_UNIX, SOCK_STREAM, 0);
        if (receiver->fd >= 0 && bind(receiver->fd, (struct sockaddr *)&address, ix_socket_address(&address, name)) == 0
            && listen(receiver->fd, 8) == 0 && (display = ix_open()))
        {
            XChangeProperty(display, receiver->window, XInternAtom(display, "_IXWIN32_COPYDATA", False), XA_STRING, 8,
                            PropModeReplace, (unsigned char *)name, (int)strlen(name));
            XSync(display, False);
            ix_close();
            if (pthread_create(&thread, 0, ix_receive_copydata, receiver) == 0) { pthread_detach(thread); receiver = 0; }
        }
        if (receiver && receiver->fd >= 0) close(receiver->fd); /* already receiving, or no display */
        free(receiver);
    }
    errno = 0;
    return 1;
}

/* A global hot key: its own connection grabs the key on the root window, freezing the keyboard; a thread
   ends that grab at each press and posts WM_HOTKEY (wParam the id, lParam the modifiers and the virtual key),
   until it is woken to end. */
struct ix_hotkey { Window window; int id; uint32_t modifiers, vk; KeyCode keycode; Display *display; int wake[2]; struct ix_hotkey *next; };
static struct ix_hotkey *ix_hotkeys;
static pthread_mutex_t ix_hotkeys_lock = PTHREAD_MUTEX_INITIALIZER;

static KeySym ix_keysym(uint32_t vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70); /* VK_F1..VK_F24 */
    return NoSymbol;
}

static void *ix_hotkey_thread(void *arg)
{
    struct ix_hotkey *hotkey = arg;
    struct pollfd fds[2] = { { ConnectionNumber(hotkey->display), POLLIN, 0 }, { hotkey->wake[0], POLLIN, 0 } };
    XEvent event;
    ix_own = hotkey->display;
    for (;;)
    {
        while (XPending(hotkey->display))
        {
            XNextEvent(hotkey->display, &event);
            if (event.type == KeyPress && event.xkey.keycode == hotkey->keycode)
            {
                XUngrabKeyboard(hotkey->display, event.xkey.time); /* thaws the keyboard: the modifier releases reach the focused window */
                ix_post(hotkey->display, hotkey->window, IX_WM_HOTKEY, hotkey->id, (long)((hotkey->modifiers & 0xF) | (hotkey->vk << 16)));
            }
        }
        if ((poll(fds, 2, -1) < 0 && errno != EINTR) || fds[1].revents) break;
    }
    ix_close(); /* ends the grab */
    close(hotkey->wake[0]);
    close(hotkey->wake[1]);
    free(hotkey);
    return 0;
}

int RegisterHotKey(void *hWnd, int id, uint32_t modifiers, uint32_t vk)
{
    static const unsigned int locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask }; /* caps and num lock on or off */
    unsigned int mask = ((modifiers & 1) ? Mod1Mask : 0) | ((modifiers & 2) ? ControlMask : 0) | ((modifiers & 4) ? ShiftMask : 0) | ((modifiers & 8) ? Mod4Mask : 0);
    struct ix_hotkey *hotkey = calloc(1, sizeof *hotkey);
    pthread_t thread;
    size_t i;
    if (!hotkey) return 0;
    hotkey->window = (Window)hWnd;
    hotkey->id = id;
    hotkey->modifiers = modifiers;
    hotkey->vk = vk;
    if ((hotkey->display = ix_open()) && (hotkey->keycode = XKeysymToKeycode(hotkey->display, ix_keysym(vk))) && pipe(hotkey->wake) == 0)
    {
        for (i = 0; i < sizeof locks / sizeof locks[0]; i++)
            XGrabKey(hotkey->display, hotkey->keycode, mask | locks[i], DefaultRootWindow(hotkey->display), False, GrabModeAsync, GrabModeSync);
        XSync(hotkey->display, False);
        ix_own = 0; /* the thread takes the connection over */
        if (!ix_failed && pthread_create(&thread, 0, ix_hotkey_thread, hotkey) == 0)
        {
            pthread_detach(thread);
            pthread_mutex_lock(&ix_hotkeys_lock);
            hotkey->next = ix_hotkeys;
            ix_hotkeys = hotkey;
            pthread_mutex_unlock(&ix_hotkeys_lock);
            return 1;
        }
        ix_own = hotkey->display; /* another client holds the key, or no thread */
        close(hotkey->wake[0]);
        close(hotkey->wake[1]);
    }
    ix_close();
    free(hotkey);
    return 0;
}

int UnregisterHotKey(void *hWnd, int id)
{
    struct ix_hotkey **at, *found = 0;
    pthread_mutex_lock(&ix_hotkeys_lock);
    for (at = &ix_hotkeys; *at; at = &(*at)->next)
        if ((*at)->window == (Window)hWnd && (*at)->id == id) { found = *at; *at = found->next; break; }
    pthread_mutex_unlock(&ix_hotkeys_lock);
    return found && write(found->wake[1], "", 1) == 1;
}

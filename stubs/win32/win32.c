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
/* Every window here answers at once. */
intptr_t SendMessageTimeout(void *hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam, uint32_t flags, uint32_t timeout, intptr_t *result) { if (result) *result = 0; return 1; }

/* ---- 002 IXRIVIA.Presenter device information and statistics (user32, wlanapi, pdh, kernel32) ---- */
#include <stdio.h>
#include <stdlib.h>
#include <dlfcn.h>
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

/* The X display this process runs on, read through libX11 when it is there; no display, no adapter. */
static int ix_screen(int *width, int *height, int *depth, char *name, size_t nameSize)
{
    void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
    void *(*openDisplay)(const char *);
    int (*defaultScreen)(void *), (*displayWidth)(void *, int), (*displayHeight)(void *, int), (*defaultDepth)(void *, int), (*closeDisplay)(void *);
    void *display;
    int screen;
    if (!x11) return 0;
    openDisplay = dlsym(x11, "XOpenDisplay");
    defaultScreen = dlsym(x11, "XDefaultScreen");
    displayWidth = dlsym(x11, "XDisplayWidth");
    displayHeight = dlsym(x11, "XDisplayHeight");
    defaultDepth = dlsym(x11, "XDefaultDepth");
    closeDisplay = dlsym(x11, "XCloseDisplay");
    if (!openDisplay || !defaultScreen || !displayWidth || !displayHeight || !defaultDepth || !closeDisplay) return 0;
    display = openDisplay(0);
    if (!display) return 0;
    screen = defaultScreen(display);
    *width = displayWidth(display, screen);
    *height = displayHeight(display, screen);
    *depth = defaultDepth(display, screen);
    snprintf(name, nameSize, "%s", getenv("DISPLAY") ? getenv("DISPLAY") : ":0");
    closeDisplay(display);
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
/* Global hot keys and other processes' windows are Windows-only: registration is accepted, no
   WM_HOTKEY ever comes, no foreign window is enumerated, and ordering or focusing succeeds. */
int RegisterHotKey(void *hWnd, int id, uint32_t modifiers, uint32_t vk) { return 1; }
int UnregisterHotKey(void *hWnd, int id) { return 1; }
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

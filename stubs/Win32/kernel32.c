/*
 * Stand-in for what Windows itself answers (kernel32.dll), for non-Windows builds.
 * Built as kernel32.dll.so: .NET on Linux probes "<name>.so" for [DllImport("kernel32.dll")].
 * Only the calls the agent makes (see TormeZo.Core/Sys/Native.cs), answered from /proc
 * where Linux knows the answer, and as "nothing there" where it does not.
 *
 * On a failure errno is set to the Windows error code, because the caller reads it back
 * with Marshal.GetLastWin32Error() (which is errno on Linux) and reports it as a Win32 code.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87

typedef struct {
    uint32_t dwLength;
    uint32_t dwMemoryLoad;
    uint64_t ullTotalPhys;
    uint64_t ullAvailPhys;
    uint64_t ullTotalPageFile;
    uint64_t ullAvailPageFile;
    uint64_t ullTotalVirtual;
    uint64_t ullAvailVirtual;
    uint64_t ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

typedef struct {
    uint8_t ACLineStatus;
    uint8_t BatteryFlag;
    uint8_t BatteryLifePercent;
    uint8_t SystemStatusFlag;
    int32_t BatteryLifeTime;
    int32_t BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

/* User-mode address space of a 64-bit Windows process (128 TB). */
#define USER_VIRTUAL_BYTES 0x7FFFFFFE0000ULL

/* Reads "<key>: <n> kB" from a /proc file, in bytes; 0 when absent. */
static uint64_t proc_kb(const char *path, const char *key)
{
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    char line[256];
    size_t n = strlen(key);
    uint64_t v = 0;
    while (fgets(line, sizeof line, f)) {
        if (strncmp(line, key, n) == 0 && line[n] == ':') {
            unsigned long long kb = 0;
            sscanf(line + n + 1, "%llu", &kb);
            v = (uint64_t)kb * 1024;
            break;
        }
    }
    fclose(f);
    return v;
}

EXPORT int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    /* Windows refuses a buffer whose dwLength is not set; so do we, so the bug shows here too. */
    if (!m || m->dwLength != sizeof *m) { errno = ERROR_INVALID_PARAMETER; return 0; }

    uint64_t total = proc_kb("/proc/meminfo", "MemTotal");
    uint64_t avail = proc_kb("/proc/meminfo", "MemAvailable");
    if (total == 0) { errno = ERROR_NOT_SUPPORTED; return 0; }
    if (avail > total) avail = total;

    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    /* Windows' "page file" figures are the commit limit: RAM plus page file (swap). */
    m->ullTotalPageFile = total + proc_kb("/proc/meminfo", "SwapTotal");
    m->ullAvailPageFile = avail + proc_kb("/proc/meminfo", "SwapFree");
    uint64_t used_virtual = proc_kb("/proc/self/status", "VmSize");
    m->ullTotalVirtual = USER_VIRTUAL_BYTES;
    m->ullAvailVirtual = used_virtual < USER_VIRTUAL_BYTES ? USER_VIRTUAL_BYTES - used_virtual : 0;
    m->ullAvailExtendedVirtual = 0; /* always 0 on Windows too */
    return 1;
}

/*
 * FILETIMEs in 100 ns ticks, summed over all CPUs like Windows does. Windows' kernel time
 * INCLUDES idle time, and callers compute busy = (kernel + user - idle) / (kernel + user),
 * so idle is folded into kernel here as well.
 */
EXPORT int GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    FILE *f = fopen("/proc/stat", "r");
    if (!f) { errno = ERROR_NOT_SUPPORTED; return 0; }
    unsigned long long u = 0, ni = 0, sy = 0, id = 0, io = 0, irq = 0, sirq = 0, st = 0;
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu",
                     &u, &ni, &sy, &id, &io, &irq, &sirq, &st);
    fclose(f);
    if (got < 4) { errno = ERROR_NOT_SUPPORTED; return 0; }

    long hz = sysconf(_SC_CLK_TCK);
    if (hz <= 0) hz = 100;
    const int64_t tick = 10000000 / hz; /* 100 ns units per clock tick */

    int64_t idle_t = (int64_t)(id + io) * tick;           /* waiting on I/O is idle to Windows */
    int64_t kern_t = (int64_t)(sy + irq + sirq + st) * tick + idle_t;
    int64_t user_t = (int64_t)(u + ni) * tick;            /* guest time is already in user */
    if (idle) *idle = idle_t;
    if (kernel) *kernel = kern_t;
    if (user) *user = user_t;
    return 1;
}

/* No battery: on AC power, BatteryFlag 128 = "no system battery", lifetimes unknown (-1). */
EXPORT int GetSystemPowerStatus(SYSTEM_POWER_STATUS *s)
{
    if (!s) { errno = ERROR_INVALID_PARAMETER; return 0; }
    s->ACLineStatus = 1;
    s->BatteryFlag = 128;
    s->BatteryLifePercent = 255;
    s->SystemStatusFlag = 0;
    s->BatteryLifeTime = -1;
    s->BatteryFullLifeTime = -1;
    return 1;
}

/* 0xFFFFFFFF: no session attached to the console, i.e. no user logged on here. */
EXPORT uint32_t WTSGetActiveConsoleSessionId(void)
{
    return 0xFFFFFFFFu;
}

/* Pipe clients cannot be identified here; callers must treat the client as unknown. */
EXPORT int GetNamedPipeClientProcessId(void *pipe, uint32_t *client_pid)
{
    (void)pipe;
    if (client_pid) *client_pid = 0;
    errno = ERROR_NOT_SUPPORTED;
    return 0;
}

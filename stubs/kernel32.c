/* Stand-in for kernel32.dll's GetSystemInfo under Mono: fills SYSTEM_INFO from this machine. */
#include <string.h>
#include <unistd.h>
#include <sys/utsname.h>

typedef struct
{
    unsigned short wProcessorArchitecture, wReserved;
    unsigned int dwPageSize;
    void *lpMinimumApplicationAddress, *lpMaximumApplicationAddress;
    size_t dwActiveProcessorMask;
    unsigned int dwNumberOfProcessors, dwProcessorType, dwAllocationGranularity;
    unsigned short wProcessorLevel, wProcessorRevision;
} SYSTEM_INFO;

void GetSystemInfo(SYSTEM_INFO *info)
{
    struct utsname u;
    const char *m = uname(&u) ? "" : u.machine;
    memset(info, 0, sizeof *info);
    /* Windows codes: 0 x86, 5 ARM, 6 IA64, 9 AMD64, 12 ARM64, 0xFFFF unknown */
    info->wProcessorArchitecture = !strcmp(m, "x86_64") ? 9 : !strcmp(m, "aarch64") ? 12 : !strcmp(m, "ia64") ? 6
        : !strncmp(m, "arm", 3) ? 5 : (m[0] == 'i' && !strcmp(m + 2, "86")) ? 0 : 0xFFFF;
    info->dwPageSize = sysconf(_SC_PAGESIZE);
    info->dwNumberOfProcessors = sysconf(_SC_NPROCESSORS_ONLN);
}

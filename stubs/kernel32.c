/* Stand-in for Windows' kernel32 GlobalMemoryStatusEx, which Mono on Linux does not have.
   Built with gcc into a shared library and loaded with LD_PRELOAD; Mono maps kernel32.dll to its own process. */
#include <stdint.h>
#include <sys/sysinfo.h>

typedef struct
{
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    struct sysinfo si;
    if (sysinfo(&si) != 0)
        return 0;
    m->ullTotalPhys = (uint64_t)si.totalram * si.mem_unit;
    m->ullAvailPhys = (uint64_t)si.freeram * si.mem_unit;
    return 1;
}

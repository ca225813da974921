/*
 * Stand-in for kernel32.dll's GetTickCount64 off Windows (built by gcc into out/libkernel32.so).
 * Mono's global config already maps kernel32.dll, so ApexFlowLauncher.exe.config (WellaTia/App.config)
 * maps it here. Milliseconds since the system started, counting time spent suspended, like Windows.
 */
#include <stdint.h>
#include <time.h>

uint64_t GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

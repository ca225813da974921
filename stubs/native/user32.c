/*
 * Stand-in for user32.dll's FlashWindowEx off Windows (built by gcc into out/libuser32.so; Mono finds
 * it beside ApexFlowLauncher.exe). There is no taskbar to flash: it prints what it was asked and,
 * as Windows does, answers whether the window was drawn active before the call. The launcher asks
 * only while its window does not hold the focus, so the answer is "not active" (0).
 */
#include <stdint.h>
#include <stdio.h>

typedef struct { uint32_t size; void *window; uint32_t flags, count, timeout; } FLASHWINFO;

int FlashWindowEx(const FLASHWINFO *info)
{
    printf("FlashWindowEx window %p flags 0x%x count %u timeout %u\n", info->window, info->flags, info->count, info->timeout);
    fflush(stdout);
    return 0;
}

/* Stands in for the MSVC runtime's fopen (paths are code page 932 with backslashes as separators),
   kernel32 GetTickCount and FreeLibrary, and user32 MessageBoxA and the message pump. */
#include "win32.h"
#include <stdio.h>
#include <time.h>

EXPORT(FILE *, fopen, (const char *path, const char *mode))   /* glibc ignores the 't' of "rt" */
{
    char buf[4096];
    return fopen64(upath(path, buf), mode);
}

uint32_t GetTickCount(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

int MessageBoxA(void *wnd, const char *text, const char *caption, uint32_t type)
{
    fprintf(stderr, "%s: %s\n", caption ? caption : "Error", text ? text : "");
    return 1;   /* IDOK */
}

/* No message queue and no libraries to unload: PeekMessageA finds nothing */
int PeekMessageA(void) { return 0; }
int TranslateMessage(void) __attribute__((alias("PeekMessageA")));
int DispatchMessageA(void) __attribute__((alias("PeekMessageA")));
int FreeLibrary(void) __attribute__((alias("PeekMessageA")));

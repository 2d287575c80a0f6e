/* Stands in for the MSVC runtime's file and time functions (fopen, fseek, _sopen, _read, _close,
   _fstat64i32, _filelength, _fileno, _access, _errno, _time64, _localtime64, _ctime64) and its
   pointer encoding and invalid-parameter handler; and for kernel32 GetTickCount, Sleep,
   GetTimeZoneInformation, LoadLibraryA, FreeLibrary, user32 MessageBoxA and the message pump,
   advapi32 registry reads (no registry here: every key is missing). Paths are code page 932 with
   backslashes as separators. */
#include "win32.h"
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>
#include <sys/stat.h>

EXPORT(FILE *, fopen, (const char *path, const char *mode))   /* glibc ignores the 't' of "rt" */
{
    char buf[4096];
    return fopen64(upath(path, buf), mode);
}

EXPORT(int, fseek, (FILE *f, int offset, int origin)) { return fseeko(f, offset, origin); }

int _sopen(const char *path, int oflag, int shflag, int pmode)   /* sharing is not enforced */
{
    char buf[4096];
    int fl = (oflag & 3) | (oflag & 8 ? O_APPEND : 0) | (oflag & 0x100 ? O_CREAT : 0)
           | (oflag & 0x200 ? O_TRUNC : 0) | (oflag & 0x400 ? O_EXCL : 0);
    return open(upath(path, buf), fl, pmode & 0x80 ? 0644 : 0444);
}

int _read(int fd, void *buf, uint32_t n) { return read(fd, buf, n); }
int _close(int fd) { return close(fd); }
int _fileno(FILE *f) { return fileno(f); }
int *_errno(void) { return &errno; }

int _access(const char *path, int mode)
{
    char buf[4096];
    return access(upath(path, buf), mode & 6);
}

int _filelength(int fd)
{
    struct stat s;
    return fstat(fd, &s) ? -1 : (int)s.st_size;
}

struct stat64i32 { uint32_t dev; uint16_t ino, mode; int16_t nlink, uid, gid; uint32_t rdev;
                   int32_t size; int64_t atime, mtime, ctime; };

int _fstat64i32(int fd, struct stat64i32 *o)
{
    struct stat s;
    if (fstat(fd, &s)) return -1;
    *o = (struct stat64i32){ s.st_dev, s.st_ino, s.st_mode, s.st_nlink, s.st_uid, s.st_gid, s.st_rdev,
                             s.st_size, s.st_atime, s.st_mtime, s.st_ctime };
    return 0;
}

int64_t _time64(int64_t *t)
{
    int64_t now = time(0);
    if (t) *t = now;
    return now;
}

struct tm *_localtime64(const int64_t *t)   /* the first 9 ints are those of the MSVC tm */
{
    static __thread struct tm tm;
    time_t v = *t;
    return v < 0 ? 0 : localtime_r(&v, &tm);
}

char *_ctime64(const int64_t *t)
{
    static __thread char buf[32];
    time_t v = *t;
    return v < 0 ? 0 : ctime_r(&v, buf);
}

uint32_t GetTickCount(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

void Sleep(uint32_t ms)
{
    struct timespec ts = { ms / 1000, ms % 1000 * 1000000L };
    nanosleep(&ts, 0);
}

/* Bias and the standard/daylight biases in minutes (UTC = local + bias); no transition dates.
   Returns 0 without daylight saving, else 1 (standard time now) or 2 (daylight time now). */
uint32_t GetTimeZoneInformation(void *info)
{
    struct { int32_t bias; uint16_t stdname[32], stddate[8]; int32_t stdbias;
             uint16_t dstname[32], dstdate[8]; int32_t dstbias; } *z = info;
    time_t now = time(0);
    struct tm tm;
    tzset();
    localtime_r(&now, &tm);
    memset(z, 0, sizeof *z);
    z->bias = timezone / 60;
    z->dstbias = tm.tm_isdst > 0 ? -tm.tm_gmtoff / 60 - z->bias : daylight ? -60 : 0;
    for (int i = 0; i < 31 && tzname[0][i]; i++) z->stdname[i] = tzname[0][i];
    for (int i = 0; i < 31 && tzname[1][i]; i++) z->dstname[i] = tzname[1][i];
    return !daylight ? 0 : tm.tm_isdst > 0 ? 2 : 1;
}

int MessageBoxA(void *wnd, const char *text, const char *caption, uint32_t type)
{
    fprintf(stderr, "%s: %s\n", caption ? caption : "Error", text ? text : "");
    return 1;   /* IDOK */
}

/* No message queue, no libraries to load, no registry: PeekMessageA finds nothing, registry keys
   are missing (ERROR_FILE_NOT_FOUND) */
int PeekMessageA(void) { return 0; }
int TranslateMessage(void) __attribute__((alias("PeekMessageA")));
int DispatchMessageA(void) __attribute__((alias("PeekMessageA")));
int FreeLibrary(void) __attribute__((alias("PeekMessageA")));
int RegCloseKey(void) __attribute__((alias("PeekMessageA")));
int RegOpenKeyExA(void) { return 2; }
int RegQueryValueExA(void) __attribute__((alias("RegOpenKeyExA")));
int RegEnumKeyA(void) __attribute__((alias("RegOpenKeyExA")));
void *LoadLibraryA(const char *name) { return 0; }

void *_encode_pointer(void *p) { return p; }
void *_decode_pointer(void *) __attribute__((alias("_encode_pointer")));

void _invalid_parameter_noinfo(void)
{
    fputs("invalid parameter passed to a C runtime function\n", stderr);
    abort();
}

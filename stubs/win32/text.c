/* Stands in for kernel32 lstrlenA and IsDBCSLeadByte under ANSI code page 932 (Shift-JIS), and holds
   upath for crt.c's fopen. strstr, strchr and strrchr, which Module1.cs imports as SearchSubstring,
   FindChar and FindLastChar, come from the C library. */
#include "win32.h"
#include <errno.h>
#include <iconv.h>

int IsDBCSLeadByte(unsigned char b) { return (b >= 0x81 && b <= 0x9F) || (b >= 0xE0 && b <= 0xFC); }
int lstrlenA(const char *s) { return s ? strlen(s) : 0; }

/* Converts len bytes with iconv into out (cap bytes; with cap 0 it only counts). Input it cannot
   convert becomes bad and sets *used, skipping unit bytes. Returns the bytes out, or -1 when out is
   too small or the code page is unknown. */
static long conv(const char *to, const char *from, const char *in, size_t len, char *out, size_t cap,
                 int unit, const char *bad, int *used)
{
    iconv_t cd = iconv_open(to, from);
    char tmp[256], *o;
    long n = 0;
    size_t left, room, badlen = strlen(bad);
    if (cd == (iconv_t)-1) return -1;
    while (len) {
        o = cap ? out + n : tmp;
        left = room = cap ? cap - n : sizeof tmp;
        size_t r = iconv(cd, (char **)&in, &len, &o, &left);
        n += room - left;
        if (r != (size_t)-1) break;
        if (errno == E2BIG) {
            if (cap) { n = -1; break; }
            continue;
        }
        if (cap && cap - n < badlen) { n = -1; break; }
        if (cap) memcpy(out + n, bad, badlen);
        n += badlen;
        if (used) *used = 1;
        r = len < (size_t)unit ? len : (size_t)unit;
        in += r, len -= r;
    }
    iconv_close(cd);
    return n;
}

/* A Windows path in code page 932 as a Linux path: UTF-8, backslashes as separators */
const char *upath(const char *path, char *buf)
{
    long n = conv("UTF-8", "CP932", path, strlen(path), buf, 4095, 1, "?", 0);
    if (n < 0) buf[4095] = 0, n = strlen(strncpy(buf, path, 4095));
    for (buf[n] = 0; n--;)
        if (buf[n] == '\\') buf[n] = '/';
    return buf;
}

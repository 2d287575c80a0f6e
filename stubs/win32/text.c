/* Stands in for the MSVC string runtime under ANSI code page 932 (Shift-JIS): _stricmp, _strnicmp,
   _strlwr, _strupr, strcpy_s, memmove_s, the DBCS-aware _mbs* functions and the strstr/strchr
   aliases; and for kernel32/user32 lstrlenA, IsDBCSLeadByte, MultiByteToWideChar,
   WideCharToMultiByte, OemToCharA and CharToOemA (OEM and ANSI are both 932 here). */
#include "win32.h"
#include <errno.h>
#include <iconv.h>
#include <stdio.h>
#include <strings.h>

typedef unsigned char uc;

static int lead(uc b) { return (b >= 0x81 && b <= 0x9F) || (b >= 0xE0 && b <= 0xFC); }
/* the character at s: lead byte and trail byte as one value, or the single byte */
static unsigned mbc(const uc *s) { return lead(*s) && s[1] ? *s << 8 | s[1] : *s; }
#define NEXT(s) ((s) += mbc(s) > 0xFF ? 2 : 1)

int IsDBCSLeadByte(uc b) { return lead(b); }
int lstrlenA(const char *s) { return s ? strlen(s) : 0; }
int _stricmp(const char *a, const char *b) { return strcasecmp(a, b); }
int _strnicmp(const char *a, const char *b, uint32_t n) { return strncasecmp(a, b, n); }

uc *_mbschr(const uc *s, unsigned c)
{
    for (;; NEXT(s)) {
        if (mbc(s) == c) return (uc *)s;
        if (!*s) return 0;
    }
}

uc *_mbspbrk(const uc *s, const uc *set)
{
    for (; *s; NEXT(s))
        if (_mbschr(set, mbc(s))) return (uc *)s;
    return 0;
}

int _mbscmp(const uc *a, const uc *b)
{
    for (;; NEXT(a), NEXT(b)) {
        unsigned x = mbc(a), y = mbc(b);
        if (x != y) return x < y ? -1 : 1;
        if (!x) return 0;
    }
}

uc *_mbsrev(uc *s)   /* swap the bytes of each double-byte character, then reverse all bytes */
{
    uc *p = s, *q, t;
    for (; *p; p++)
        if (mbc(p) > 0xFF) t = p[0], p[0] = p[1], p[1] = t, p++;
    for (q = p - 1, p = s; p < q; p++, q--) t = *p, *p = *q, *q = t;
    return s;
}

/* ASCII letters change case; with dbcs set, double-byte characters stay as they are */
static uc *casemap(uc *s, int up, int dbcs)
{
    for (uc *p = s; *p; dbcs ? NEXT(p) : p++)
        if ((unsigned)(*p - (up ? 'a' : 'A')) < 26) *p ^= 0x20;
    return s;
}

uc *_mbsupr(uc *s) { return casemap(s, 1, 1); }
uc *_mbslwr(uc *s) { return casemap(s, 0, 1); }
uc *_strupr(uc *s) { return casemap(s, 1, 0); }
uc *_strlwr(uc *s) { return casemap(s, 0, 0); }

int strcpy_s(char *d, uint32_t size, const char *s)
{
    size_t n;
    if (!d || !size) return EINVAL;
    if (!s || (n = strlen(s)) >= size) return *d = 0, s ? ERANGE : EINVAL;
    memcpy(d, s, n + 1);
    return 0;
}

int memmove_s(void *d, uint32_t size, const void *s, uint32_t n)
{
    if (!n) return 0;
    if (!d || !s) return EINVAL;
    if (size < n) return ERANGE;
    memmove(d, s, n);
    return 0;
}

int OemToCharA(const char *s, char *d)
{
    if (s != d) memmove(d, s, strlen(s) + 1);
    return 1;
}
int CharToOemA(const char *, char *) __attribute__((alias("OemToCharA")));

/* Converts len bytes with iconv into out (cap bytes; with cap 0 it only counts). Input it cannot
   convert becomes bad and sets *used, skipping unit bytes. Returns the bytes out, or -1 when out is
   too small or the code page is unknown. */
long conv(const char *to, const char *from, const char *in, size_t len, char *out, size_t cap,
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

static const char *cpname(unsigned cp, char *buf)   /* CP_ACP 0, CP_OEMCP 1, CP_THREAD_ACP 3: 932 */
{
    if (cp == 65001) return "UTF-8";
    sprintf(buf, "CP%u", cp < 4 ? 932 : cp);
    return buf;
}

int MultiByteToWideChar(unsigned cp, unsigned flags, const char *s, int n, uint16_t *d, int cap)
{
    char name[16];
    long r;
    if (!s || !n || cap < 0) return 0;
    if (n < 0) n = strlen(s) + 1;
    r = conv("UTF-16LE", cpname(cp, name), s, n, (char *)d, d ? (size_t)cap * 2 : 0, 1, "\xFD\xFF", 0);
    return r < 0 ? 0 : r / 2;
}

int WideCharToMultiByte(unsigned cp, unsigned flags, const uint16_t *s, int n, char *d, int cap,
                        const char *defchar, int *used)
{
    char name[16], bad[2] = { defchar ? *defchar : '?' };
    int u = 0;
    long r;
    if (!s || !n || cap < 0) return 0;
    if (n < 0) for (n = 0; s[n++];);
    r = conv(cpname(cp, name), "UTF-16LE", (const char *)s, (size_t)n * 2, d, d ? cap : 0, 2, bad, &u);
    if (used) *used = u;
    return r < 0 ? 0 : r;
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

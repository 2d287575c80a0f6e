/* Stands in for the MSVC heap (calloc, free, operator new and delete) and for kernel32 LocalAlloc,
   LocalFree and InterlockedDecrement. Every block lies
   below 2 GB, as the native code keeps pointers in 32-bit slots. Blocks up to 1 MB come from
   power-of-two size classes carved out of 16 MB low mappings; larger ones get a low mapping each. */
#include "win32.h"
#include <pthread.h>
#include <sys/mman.h>

#define HDR 16                  /* header: requested size, size class; keeps 16-byte alignment */
#define TOP 20                  /* largest size class: 2^20 bytes */
#define CHUNK (16u << 20)
#define MAPLEN(n) (((n) + HDR + 0xFFFF) & ~(size_t)0xFFFF)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static void *freelist[TOP + 1];
static char *cur, *end;

static void *lowmap(size_t n)   /* called under the lock */
{
#ifdef __x86_64__
    void *p = mmap(0, n, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
    return p == MAP_FAILED ? 0 : p;
#else
    static uintptr_t next = 0x10000000;
    for (; next + n <= 0x80000000u; next += 0x10000) {
        void *p = mmap((void *)next, n, PROT_READ | PROT_WRITE,
                       MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (p == (void *)next) return next += n, p;
        if (p != MAP_FAILED) munmap(p, n);
    }
    return 0;
#endif
}

void *low_alloc(size_t n)
{
    uint32_t *h;
    int c = 5;
    if (n > 0x7FFF0000) return 0;
    while (c <= TOP && (1u << c) < n + HDR) c++;
    pthread_mutex_lock(&lock);
    if (c > TOP) h = lowmap(MAPLEN(n));
    else if ((h = freelist[c])) freelist[c] = *(void **)h;
    else {
        if (end - cur < (1 << c)) end = (cur = lowmap(CHUNK)) ? cur + CHUNK : 0;
        if ((h = (uint32_t *)cur)) cur += 1 << c;
    }
    pthread_mutex_unlock(&lock);
    if (!h) return 0;
    h[0] = n, h[1] = c;
    return (char *)h + HDR;
}

void low_free(void *p)
{
    uint32_t *h = (uint32_t *)((char *)p - HDR);
    if (!p) return;
    if (h[1] > TOP) { munmap(h, MAPLEN(h[0])); return; }
    pthread_mutex_lock(&lock);
    *(void **)h = freelist[h[1]], freelist[h[1]] = h;
    pthread_mutex_unlock(&lock);
}

EXPORT(void, free, (void *p)) { low_free(p); }
void *new(uint32_t n) { return low_alloc(n); }
void delete(void *p) { low_free(p); }

EXPORT(void *, calloc, (uint32_t n, uint32_t size))
{
    uint64_t t = (uint64_t)n * size;
    void *p = t > 0x7FFF0000 ? 0 : low_alloc(t);
    return p ? memset(p, 0, t) : 0;
}

void *LocalAlloc(uint32_t flags, uint32_t n)   /* LMEM_ZEROINIT 0x40; blocks never move */
{
    void *p = low_alloc(n);
    return p && (flags & 0x40) ? memset(p, 0, n) : p;
}

void *LocalFree(void *p) { low_free(p); return 0; }
int InterlockedDecrement(int *v) { return __atomic_sub_fetch(v, 1, __ATOMIC_SEQ_CST); }

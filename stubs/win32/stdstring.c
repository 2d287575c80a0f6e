/* Stands in for the members of the MSVC 32-bit std::string (28 bytes) that Module1.cs imports under
   decompiled names. Layout: 0 unused proxy, 4 union { char buf[16]; uint32 ptr }, 20 size,
   24 capacity (15 while the text sits in buf). Heap text comes from the low heap. The C# overloads
   of one name need an EntryPoint each: ConstructRecordEmpty, ConstructRecordFrom, AppendRecordFrom. */
#include "win32.h"

typedef struct { uint32_t proxy; union { char buf[16]; uint32_t ptr; } u; uint32_t size, cap; } rec;

char *GetRecordText(rec *r) { return r->cap < 16 ? r->u.buf : (char *)(uintptr_t)r->u.ptr; }

static rec *append(rec *r, const char *s, uint32_t n)
{
    uint32_t size = r->size, cap = r->cap;
    if (size + n > cap) {
        char *b;
        cap = size + n > cap * 2 ? size + n : cap * 2;
        if (!(b = low_alloc(cap + 1))) return r;
        memcpy(b, GetRecordText(r), size);
        memcpy(b + size, s, n);      /* s may lie in the old text: copy before freeing it */
        if (r->cap >= 16) low_free(GetRecordText(r));
        r->u.ptr = (uint32_t)(uintptr_t)b, r->cap = cap;
    } else
        memmove(GetRecordText(r) + size, s, n);
    GetRecordText(r)[r->size = size + n] = 0;
    return r;
}

static rec *assign(rec *r, const char *s, uint32_t n) { r->size = 0; return append(r, s, n); }

rec *ConstructRecordEmpty(rec *r)
{
    r->proxy = 0, r->size = 0, r->cap = 15, r->u.buf[0] = 0;
    return r;
}

rec *ConstructRecord(rec *r, const char *s) { return assign(ConstructRecordEmpty(r), s ? s : "", s ? strlen(s) : 0); }
rec *ConstructRecordFrom(rec *r, rec *src) { return assign(ConstructRecordEmpty(r), GetRecordText(src), src->size); }

void DestroyRecord(rec *r)
{
    if (r->cap >= 16) low_free(GetRecordText(r));
    ConstructRecordEmpty(r);
}

rec *AppendRecord(rec *r, const char *s) { return append(r, s, strlen(s)); }
rec *AppendRecordFrom(rec *r, rec *src) { return append(r, GetRecordText(src), src->size); }

/* operator=: p0 takes a copy of p1's text */
rec *AssignBlock(rec *r, rec *src) { return r == src ? r : assign(r, GetRecordText(src), src->size); }
void CopyRecord(rec *r, rec *src) { AssignBlock(r, src); }

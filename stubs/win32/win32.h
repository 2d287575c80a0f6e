/* Shared by the files of the Windows stand-in (libwin32.so): the low heap and the text helpers. */
#define _GNU_SOURCE
#include <stdint.h>
#include <string.h>

/* Defines a function exported under a C library name that it replaces for the C# caller only;
   code in this library never calls such names, so it keeps reaching the C library's own. */
#define EXPORT(ret, name, args) ret w_##name args __asm__(#name); ret w_##name args

#pragma GCC visibility push(hidden)
void *low_alloc(size_t n);
void low_free(void *p);
const char *upath(const char *path, char *buf);
#pragma GCC visibility pop

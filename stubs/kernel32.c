/*
 * Stand-in for the one kernel32.dll export that SolnoNex's NativeLoader calls, for machines
 * without Windows: LoadLibraryEx opens the library at a UTF-16 path with dlopen and returns its
 * handle, or 0 (with errno set) when it cannot. The file and flags arguments have no meaning here.
 * stubs/Stubs.targets builds it with gcc.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>

void *LoadLibraryEx(const uint16_t *path, void *file, uint32_t flags)
{
    char utf8[4096];
    size_t n = 0;
    (void)file; (void)flags;
    for (; path && *path && n + 4 < sizeof utf8; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
        if (c < 0x80) utf8[n++] = (char)c;
        else if (c < 0x800) { utf8[n++] = (char)(0xC0 | c >> 6); utf8[n++] = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { utf8[n++] = (char)(0xE0 | c >> 12); utf8[n++] = (char)(0x80 | (c >> 6 & 63)); utf8[n++] = (char)(0x80 | (c & 63)); }
        else { utf8[n++] = (char)(0xF0 | c >> 18); utf8[n++] = (char)(0x80 | (c >> 12 & 63)); utf8[n++] = (char)(0x80 | (c >> 6 & 63)); utf8[n++] = (char)(0x80 | (c & 63)); }
    }
    utf8[n] = 0;
    void *module = dlopen(utf8, RTLD_NOW);
    if (!module) { fprintf(stderr, "LoadLibraryEx: %s\n", dlerror()); errno = ENOENT; }
    return module;
}

/*
 * STAND-IN for Windows' kernel32 LoadLibrary, which can't be had here: it takes the UTF-16 path that the
 * mod passes, loads that file with dlopen(RTLD_NOW | RTLD_GLOBAL) so the mod's DllImports bind to it by
 * its soname, and returns NULL when the load fails.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibrary(const uint16_t *path) {
    size_t n = 0;
    while (path[n]) n++;
    char *utf8 = malloc(n * 3 + 1), *o = utf8;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    void *handle = dlopen(utf8, RTLD_NOW | RTLD_GLOBAL);
    free(utf8);
    return handle;
}

/* Stand-in for Windows' kernel32 on Linux: only LoadLibrary, which SimConnectClient.EnsureDllLoaded
   calls through [DllImport("kernel32", CharSet = CharSet.Unicode)]. Built as libkernel32.so. */
#include <dlfcn.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>

/* The path arrives as UTF-16; it is turned into UTF-8 and loaded with dlopen. NULL on failure. */
void *LoadLibrary(const uint16_t *path)
{
    size_t units = 0;
    while (path[units]) units++;
    size_t inLeft = units * 2, outLeft = units * 3 + 1;
    char *in = (char *)path, *utf8 = calloc(outLeft, 1), *out = utf8;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    void *h = NULL;
    if (utf8 && cd != (iconv_t)-1 && iconv(cd, &in, &inLeft, &out, &outLeft) != (size_t)-1)
        h = dlopen(utf8, RTLD_NOW | RTLD_GLOBAL);
    if (cd != (iconv_t)-1) iconv_close(cd);
    free(utf8);
    return h;
}

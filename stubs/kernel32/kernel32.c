/* Stand-in for Windows' kernel32.dll: the two calls NativeMethods (src/NativeSkinRuntime.cs) imports, done with
   dlopen/dlsym. .NET on Linux looks up the exact names, LoadLibrary and GetProcAddress (no W or A suffix). */
#include <dlfcn.h>
#include <errno.h>
#include <stdlib.h>
#include <unistd.h>

/* path is UTF-16 (CharSet.Unicode); dlopen wants UTF-8. When the load fails, errno (what SetLastError hands to
   Marshal.GetLastWin32Error) says why: the file's access() error, or ENOEXEC when it is not a loadable library. */
void *LoadLibrary(const unsigned short *path)
{
    size_t length = 0, i, o = 0;
    int extra, error;
    char *utf8;
    void *module;
    if (path == NULL) { errno = EINVAL; return NULL; }
    while (path[length] != 0) ++length;
    if ((utf8 = malloc(length * 3 + 1)) == NULL) { errno = ENOMEM; return NULL; }
    for (i = 0; i < length; ++i)
    {
        unsigned long c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        extra = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        utf8[o++] = (char)((extra > 0 ? 0xFF << (7 - extra) & 0xFF : 0) | c >> 6 * extra);
        while (extra-- > 0) utf8[o++] = (char)(0x80 | (c >> 6 * extra & 0x3F));
    }
    utf8[o] = 0;
    module = dlopen(utf8, RTLD_NOW | RTLD_LOCAL);
    error = module != NULL || access(utf8, R_OK) != 0 ? errno : ENOEXEC;
    free(utf8);
    errno = error;
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return module != NULL && name != NULL ? dlsym(module, name) : NULL;
}

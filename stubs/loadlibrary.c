/*
 * Stand-in for kernel32's LoadLibrary, which Linux lacks: loads the shared library at the path
 * it is given and returns its handle, or 0 when it can't. Mono's dll map beside the library's
 * assembly (Lanrora.Streaming.dll.config) sends kernel32.dll's LoadLibrary here, and nothing else
 * of kernel32. The path arrives as UTF-8, as Mono marshals CharSet.Auto off Windows.
 */
#include <dlfcn.h>

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW);
}

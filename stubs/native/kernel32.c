/* Stand-in for kernel32.dll LoadLibrary (003) and MoveFileEx (005), loaded by Mono as
   libkernel32.so / libKernel32.so. */
#include <dlfcn.h>
#include <stdio.h>

void *LoadLibrary(const char *path) { return dlopen(path, RTLD_NOW | RTLD_GLOBAL); }

/* MOVEFILE_DELAY_UNTIL_REBOOT (4) only registers the move for the next boot, when Windows does
   it; otherwise the file is moved now, or deleted when there is no new name. */
long MoveFileEx(const char *from, const char *to, int flags)
{
    if (flags & 4) return 1;
    return (to ? rename(from, to) : remove(from)) == 0;
}

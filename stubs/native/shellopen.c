/* Stand-in for the desktop's "open" (ShellExecute) under Mono 6.8, loaded with LD_PRELOAD into
   mono only. Process.Start(folder or URL) runs Mono's native shell execute: its first try,
   process_create(NULL, "\"<file>\""), refuses anything that is not an executable regular file,
   and the xdg-open fallback is never run (a Mono 6.6+ fault, mono/mono#19836). This library
   lets that first try go through for a folder, an address (scheme://...) or a non-executable
   file, and the child then runs `xdg-open <file>` from PATH instead. It acts only inside mono,
   only on the access(R_OK), access(X_OK), stat sequence that process_create makes from the
   mono executable itself, and only when xdg-open is on PATH; every other call passes through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <limits.h>
#include <stdlib.h>
#include <string.h>
#include <sys/auxv.h>
#include <sys/stat.h>
#include <unistd.h>

static int active;          /* this process is mono */
static void *exe_base;      /* where the mono executable is loaded */
static __thread char pending[PATH_MAX]; /* last path tested with access(R_OK) */
static __thread char faked[PATH_MAX];   /* path shown as an executable file */
static __thread char target[PATH_MAX];  /* what xdg-open is to open */
static __thread char opener[PATH_MAX];  /* xdg-open found on PATH */
static __thread int stats_left;         /* stat calls still answered for faked */

static int (*real_access)(const char *, int);
static int (*real_stat)(const char *, struct stat *);
static int (*real_execve)(const char *, char *const[], char *const[]);

/* Also called from the wrappers: other libraries' constructors may run before this one. */
__attribute__((constructor)) static void init(void)
{
    char exe[PATH_MAX];
    Dl_info info;
    if (real_execve) return;
    real_access = dlsym(RTLD_NEXT, "access");
    real_stat = dlsym(RTLD_NEXT, "stat");
    real_execve = dlsym(RTLD_NEXT, "execve");
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1);
    if (n <= 0) return;
    exe[n] = 0;
    const char *name = strrchr(exe, '/');
    name = name ? name + 1 : exe;
    if (strncmp(name, "mono", 4) == 0 && dladdr((void *)getauxval(AT_ENTRY), &info))
    {
        exe_base = info.dli_fbase;
        active = 1;
    }
}

static int find_opener(void)
{
    const char *path = getenv("PATH");
    while (path && *path)
    {
        size_t len = strcspn(path, ":");
        if (len && len + sizeof "/xdg-open" < sizeof opener)
        {
            memcpy(opener, path, len);
            strcpy(opener + len, "/xdg-open");
            if (real_access(opener, X_OK) == 0) return 1;
        }
        path += len + (path[len] == ':');
    }
    opener[0] = 0;
    return 0;
}

/* The file Mono's first try names, if it is one for xdg-open: a folder, a non-executable file,
   or a missing path holding "scheme://" (a relative URL gets the current folder put before it). */
static int wants_opener(const char *path)
{
    struct stat st;
    if (real_stat(path, &st) == 0)
    {
        if (!S_ISDIR(st.st_mode) && !(S_ISREG(st.st_mode) && real_access(path, X_OK) != 0))
            return 0;
        strcpy(target, path);
        return find_opener();
    }
    const char *sep = strstr(path, "://"), *start = sep;
    if (!sep) return 0;
    while (start > path && start[-1] != '/') start--;
    if (start == sep || !((*start >= 'a' && *start <= 'z') || (*start >= 'A' && *start <= 'Z'))) return 0;
    for (const char *c = start; c < sep; c++)
        if (!(strchr("+-.", *c) || (*c >= 'a' && *c <= 'z') || (*c >= 'A' && *c <= 'Z') || (*c >= '0' && *c <= '9')))
            return 0;
    strcpy(target, start);
    return find_opener();
}

static int from_mono(void *caller)
{
    Dl_info info;
    return dladdr(caller, &info) && info.dli_fbase == exe_base;
}

int access(const char *path, int mode)
{
    init();
    if (!active || strlen(path) >= PATH_MAX) return real_access(path, mode);
    if (mode == R_OK)
    {
        if (strcmp(path, pending) != 0) faked[0] = 0;
        strcpy(pending, path);
        return real_access(path, mode);
    }
    if (mode == X_OK)
    {
        if (stats_left > 0 && strcmp(path, faked) == 0) return 0;
        if (strcmp(path, pending) == 0 && from_mono(__builtin_return_address(0)) && wants_opener(path))
        {
            pending[0] = 0;
            strcpy(faked, path);
            stats_left = 2; /* one in is_readable_or_executable, one in is_executable */
            return 0;
        }
    }
    pending[0] = 0;
    return real_access(path, mode);
}

int stat(const char *path, struct stat *st)
{
    init();
    if (active && stats_left > 0 && strcmp(path, faked) == 0)
    {
        stats_left--;
        if (real_stat(path, st) != 0) memset(st, 0, sizeof *st);
        st->st_mode = S_IFREG | 0755;
        return 0;
    }
    return real_stat(path, st);
}

/* In the child of fork (it keeps the thread's variables), the faked path runs xdg-open. */
int execve(const char *path, char *const argv[], char *const envp[])
{
    init();
    if (active && faked[0] && opener[0] && strcmp(path, faked) == 0)
    {
        char *const args[] = { "xdg-open", target, NULL };
        return real_execve(opener, args, envp);
    }
    return real_execve(path, argv, envp);
}

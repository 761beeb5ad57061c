/* Stand-in for the shell32.dll functions the library calls (002 IconOperation, ShowSelectedInExplorer),
   loaded by Mono as libShell32.so / libshell32.so.
   SHGetSetFolderCustomSettings: no file manager reads desktop.ini here, so the folder icon is not
   written; the call returns S_OK.
   ILCreateFromPath / SHOpenFolderAndSelectItems / ILFree: the item id list is the path itself; the
   file manager (xdg-open on PATH) is opened at the folder that holds the item.
   The Explorer refresh calls of 002 ShellChangeNotifier (SHGetDesktopFolder, SHChangeNotify) are
   left out on purpose: their failure is caught there, and a working one would lead the code to
   create the COM ShellWindows object, which stops the Mono runtime. */
#include <libgen.h>
#include <spawn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>

extern char **environ;

unsigned int SHGetSetFolderCustomSettings(void *pfcs, const char *path, unsigned int readWrite) { return 0; }

char *ILCreateFromPath(const char *path) { return strdup(path); }

void ILFree(char *pidl) { free(pidl); }

int SHOpenFolderAndSelectItems(const char *pidl, unsigned int count, void *items, unsigned int flags)
{
    char *copy = strdup(pidl);
    char *argv[] = { "xdg-open", dirname(copy), NULL };
    pid_t pid;
    int status = 0;
    int ok = posix_spawnp(&pid, "xdg-open", NULL, NULL, argv, environ) == 0
        && waitpid(pid, &status, 0) == pid && WIFEXITED(status) && WEXITSTATUS(status) == 0;
    free(copy);
    return ok ? 0 : (int)0x80004005; /* S_OK : E_FAIL */
}

/* Stand-in for shell32.dll SHGetSetFolderCustomSettings (002 IconOperation), loaded by Mono as
   libShell32.so / libshell32.so. No file manager reads desktop.ini here, so the folder icon is
   not written; the call returns S_OK. The Explorer refresh calls of 002 ShellChangeNotifier are
   left out on purpose: their failure is caught there, and a working one would lead the code to
   create the COM ShellWindows object, which stops the Mono runtime. */
unsigned int SHGetSetFolderCustomSettings(void *pfcs, const char *path, unsigned int readWrite) { return 0; }

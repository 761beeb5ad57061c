/* Stand-in for wininet.dll (001 FormCommon), loaded by Mono as libwininet.so. There is no
   system browser cookie store to clear, and the machine is taken as connected over a LAN. */
int InternetSetCookie(const char *url, const char *name, const char *data) { return 1; }
int InternetGetConnectedState(int *flags, int reserved) { if (flags) *flags = 0x02; return 1; }

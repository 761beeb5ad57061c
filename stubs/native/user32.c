/* Stand-in for the user32.dll functions the programs call by P/Invoke (Mono loads this as
   libuser32.so / libUser32.so). There is no Windows desktop here: nothing to raise, focus,
   capture or message, so each call does nothing and reports success. */
#include <stdint.h>

void SwitchToThisWindow(void *hwnd, int altTab) { }
int ReleaseCapture(void) { return 1; }
/* The window-drag message of 002 GlobalResources: no window manager to hand the move to. */
int SendMessage(void *hwnd, int msg, int wParam, int lParam) { return 0; }
intptr_t SendMessageA(void *hwnd, int msg, int wParam, int lParam) { return 0; }
intptr_t PostMessage(void *hwnd, int msg, intptr_t wParam, intptr_t lParam) { return 1; }
int ShowWindowAsync(void *hwnd, int cmdShow) { return 1; }
int SetForegroundWindow(void *hwnd) { return 1; }
/* No style bits: the window is never WS_DISABLED. */
int GetWindowLong(void *hwnd, int index) { return 0; }

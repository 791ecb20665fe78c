/* Stand-in for the two functions of Windows' user32.dll that the setup calls to drag its
   borderless window. Built as libuser32.so beside the exe, where Mono finds it for "user32.dll".
   There is no window manager to hand the drag to under Xvfb, so the calls only report success. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(void *window, int message, int wParam, int lParam) { return 0; }

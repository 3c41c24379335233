/* Stand-in for Windows' user32.dll under Mono on Linux: only SendMessage, which LabelCard
 * calls to set the part-number box's cue banner. There is no Win32 window to send it to, so it
 * does nothing and returns 0, as Windows does for a message a control doesn't handle. */
#include <stdint.h>

intptr_t SendMessage(intptr_t hWnd, int msg, intptr_t wParam, const void *lParam)
{
    (void)hWnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

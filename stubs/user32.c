/* Stand-in for Windows' user32.dll, as far as the program uses it: SendMessage (the update
 * dialog sends EM_SETRECT to pad its changelog text box). There is no Win32 window behind a
 * Mono WinForms control here, so the message has nothing to act on: return 0, as Windows does
 * for EM_SETRECT.
 *
 * Mono 6.8 maps DllImport("user32.dll") by probing user32.dll, libuser32.dll.so, user32,
 * libuser32.so (on LD_LIBRARY_PATH, which stubs/env points at this library), and, with
 * CharSet.Auto (= Ansi on Linux), the entry point SendMessage first.
 * Built into stubs/.state/lib/libuser32.so by stubs/env.
 */
#include <stdint.h>

intptr_t SendMessage(intptr_t hWnd, int msg, intptr_t wParam, void *lParam)
{
    (void)hWnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

/* Stand-in for the Windows console calls of ClientFTP's Program, built off Windows
   as libkernel32.dll.so (GetConsoleWindow) and libuser32.dll.so (ShowWindow).
   There is no console window here: no handle, and nothing to show or hide. */
#include <stddef.h>

void *GetConsoleWindow(void)
{
    return NULL;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
    return 0;
}

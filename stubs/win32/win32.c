/*
 * Stand-in for the Windows DLL functions that the programs P/Invoke (user32, kernel32, advapi32,
 * ntdll, wlanapi, ...). Mono maps each Windows DLL name to libixwin32.so through the dllmap of the
 * assembly that imports it; Windows keeps its real DLLs. Each function does the plain thing that lets
 * the caller go on: success, zeroed or this machine's values in its out parameters.
 */
#include <stdint.h>
#include <string.h>
#include <unistd.h>

/* ---- 008 IXRIVIA.IPC.Contracts (user32) ---- */
/* No other process's window can be found here, so WM_COPYDATA messages are not delivered. */
void *FindWindow(const void *className, const void *windowName) { return 0; }
intptr_t SendMessage(void *hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam) { return 0; }
/* Registered message ids lie in 0xC000..0xFFFF; the same name always gives the same id. */
int RegisterWindowMessage(const char *name)
{
    uint32_t hash = 5381;
    while (name && *name) hash = hash * 33 + (unsigned char)*name++;
    return 0xC000 + (int)(hash % 0x4000);
}
int ChangeWindowMessageFilterEx(void *hWnd, uint32_t msg, uint32_t action, void *changeInfo) { return 1; }


/*
 * Stand-in for the Windows DLL functions that the programs P/Invoke (user32, kernel32, advapi32,
 * ntdll, wlanapi, ...). Mono maps each Windows DLL name to libixwin32.so through the dllmap of the
 * assembly that imports it; Windows keeps its real DLLs. Each function does the plain thing that lets
 * the caller go on: success, zeroed or this machine's values in its out parameters.
 */
#include <stdint.h>
#include <string.h>
#include <unistd.h>


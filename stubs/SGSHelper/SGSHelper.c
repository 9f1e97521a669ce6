/* Stand-in of the native SGSHelper library (the server's core native helper, not rebuilt here):
   only the entry points the code calls on Linux. CoreInit has nothing to set up;
   SLSysFreeString frees a string handed out by native code; swprintf_wrapper formats one double
   (the cache's version 0 block names). */
#include <stdlib.h>
#include <stdint.h>
#include <wchar.h>

void CoreInit(void)
{
}

void SLSysFreeString(void *str)
{
    free(str);
}

/* The format comes as wchar_t text, the caller's buffer (20 characters) is UTF-16. */
void swprintf_wrapper(uint16_t *buffer, const wchar_t *format, double x)
{
    wchar_t text[64];
    int i, n = swprintf(text, 64, format, x);
    for (i = 0; i < n && i < 20; i++)
        buffer[i] = (uint16_t)text[i];
    buffer[i] = 0;
}

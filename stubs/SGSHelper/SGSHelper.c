/* Stand-in of the native SGSHelper library (the server's core native helper, not rebuilt here):
   only the entry points the code calls on Linux. CoreInit has nothing to set up;
   SLSysFreeString frees a string handed out by native code. */
#include <stdlib.h>

void CoreInit(void)
{
}

void SLSysFreeString(void *str)
{
    free(str);
}

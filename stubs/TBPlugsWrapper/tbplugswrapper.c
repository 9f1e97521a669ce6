/* Stand-in of the native plug-ins wrapper library tbplugswrapper (not rebuilt here): only the UNC
   entry points. Linux maps no drive letters to shares, so a path is already the one other machines
   use: unc_ToUnc hands back a copy of it, freed by the caller through SLSysFreeString (free). */
#include <stdlib.h>
#include <wchar.h>

void unc_Init(void)
{
}

wchar_t *unc_ToUnc(const wchar_t *path)
{
    size_t size = (wcslen(path) + 1) * sizeof(wchar_t);
    wchar_t *copy = malloc(size);
    if (copy != NULL)
        wmemcpy(copy, path, wcslen(path) + 1);
    return copy;
}

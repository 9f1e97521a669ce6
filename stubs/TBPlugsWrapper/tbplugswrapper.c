/* Stand-in of the native plug-ins wrapper library tbplugswrapper (not rebuilt here): only the UNC
   and filter-manager entry points. Linux maps no drive letters to shares, so a path is already the
   one other machines use: unc_ToUnc hands back a copy of it, freed by the caller through
   SLSysFreeString (free). The raster plug-ins are not part of this build, so the filter manager
   loads none and lists no filters. */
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

static int filter_manager;

void *filterManager_GetInstance(void)
{
    return &filter_manager;
}

int filterManager_InitFilters(void *manager, int type, const wchar_t *plugs_path)
{
    return 0;
}

wchar_t *filterManager_GetAllFilters(void *manager)
{
    return unc_ToUnc(L"");
}

wchar_t *filterManager_FindPlug(void *manager, int index)
{
    return unc_ToUnc(L"");
}

void filterManager_ReleaseInstance(void *manager)
{
}

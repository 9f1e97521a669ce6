/* Stand-in of the native plug-ins wrapper library tbplugswrapper (not rebuilt here): the UNC and
   filter-manager entry points. Linux maps no drive letters to shares, so a path is already the one
   other machines use: unc_ToUnc hands back a copy of it. No raster plug-in is part of this build,
   so the filter manager lists no file filters. Strings handed back are freed by the caller through
   SLSysFreeString (free). */
#include <stdlib.h>
#include <wchar.h>

static wchar_t *copy(const wchar_t *text)
{
    wchar_t *result = malloc((wcslen(text) + 1) * sizeof(wchar_t));
    if (result != NULL)
        wmemcpy(result, text, wcslen(text) + 1);
    return result;
}

void unc_Init(void)
{
}

wchar_t *unc_ToUnc(const wchar_t *path)
{
    return copy(path);
}

void *filterManager_GetInstance(void)
{
    return malloc(1);
}

int filterManager_InitFilters(void *manager, int type, const wchar_t *plugPath)
{
    return 0;
}

/* The plug-ins' filters as "description|pattern|..." pairs: none. */
wchar_t *filterManager_GetAllFilters(void *manager)
{
    return copy(L"");
}

wchar_t *filterManager_FindPlug(void *manager, int index)
{
    return copy(L"");
}

void filterManager_ReleaseInstance(void *manager)
{
    free(manager);
}

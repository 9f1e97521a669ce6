/* Stand-in of the native tile engine library tg (not rebuilt here): only the entry points the
   server's start calls. Init accepts the callbacks and succeeds; parameters, language and cache
   folder are taken and not used, as no tiles are made here. GetTbpInfo reads no project: it hands
   back an empty text (freed through SLSysFreeString) and a failure status. */
#include <stdlib.h>
#include <wchar.h>

int Init(void *logCallback, void *getMptPath)
{
    return 0;
}

void Uninit(void)
{
}

void SetParam(const void *param, const void *value)
{
}

void SetLang(int langId)
{
}

void SetCacheDir(const void *path)
{
}

int GetTbpInfo(const wchar_t *tbpFileName, wchar_t **pXml)
{
    *pXml = calloc(1, sizeof(wchar_t));
    return 1;
}

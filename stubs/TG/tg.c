/* Stand-in of the native tile engine library tg (not rebuilt here): the entry points the server's
   start calls, and ProcessRequest. Init accepts the callbacks and succeeds; the language and cache
   folder are taken and not used, as no tiles are made here. ProcessRequest answers at once, through
   the request's callbacks: a request of digits is an engine command, of which 96 (the fusers'
   status) answers XML with the agent count set through SetParam("TBAgentCount") and no fuser
   running; a map request is checked through the check callback and, as there is no tile engine,
   answered 404 (or the refusal's code). Strings are handed to the callbacks as heap copies.
   GetTbpInfo reads no project: it hands back an empty text (freed through SLSysFreeString) and a
   failure status. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <wchar.h>

typedef void (*RequestCompleted)(void *context, const void *result, int dataSize, const wchar_t *contentType, int httpStatus);
typedef int (*CheckRequest)(void *context, const wchar_t *mapName, wchar_t *fullName, const wchar_t *username, const wchar_t *password);

static long agentCount;

static wchar_t *copy(const wchar_t *text)
{
    wchar_t *result = malloc((wcslen(text) + 1) * sizeof(wchar_t));
    wmemcpy(result, text, wcslen(text) + 1);
    return result;
}

int Init(void *logCallback, void *getMptPath)
{
    return 0;
}

void Uninit(void)
{
}

void SetParam(const wchar_t *param, const wchar_t *value)
{
    if (param != NULL && value != NULL && wcscmp(param, L"TBAgentCount") == 0)
        agentCount = wcstol(value, NULL, 10);
}

void SetLang(int langId)
{
}

void SetCacheDir(const void *path)
{
}

int ProcessRequest(void *context, const wchar_t *request, RequestCompleted completed, CheckRequest check)
{
    char xml[128] = "";
    size_t length = wcscspn(request, L"/?");
    if (length > 0 && wcsspn(request, L"0123456789") == length)
    {
        if (wcstol(request, NULL, 10) != 96)
        {
            completed(context, xml, 0, copy(L"text/plain"), 400);
            return 0;
        }
        snprintf(xml, sizeof xml, "<FusersStatus><AgentCount>%ld</AgentCount><Running>0</Running></FusersStatus>", agentCount);
        completed(context, xml, (int)strlen(xml), copy(L"text/xml"), 200);
        return 0;
    }
    wchar_t *mapName = copy(request), fullName[4096] = L"";
    mapName[length] = L'\0';
    int refusal = check(context, mapName, fullName, copy(L""), copy(L""));
    completed(context, xml, 0, copy(L"text/plain"), refusal == 50001 ? 403 : 404);
    return 0;
}

int GetTbpInfo(const wchar_t *tbpFileName, wchar_t **pXml)
{
    *pXml = copy(L"");
    return 1;
}

/* Stand-in of the native tg engine (the tile and map engine TGWrapper loads, not rebuilt here):
   only the entry points the server's start calls. Init accepts the engine's callbacks and
   succeeds; the parameters, language and cache folder it is given have no engine to set up. */
typedef void (*LogCallback)(int severity, const void *message);
typedef const void *(*GetMptPathCallback)(const void *guid, const void *mapName);

int Init(LogCallback log, GetMptPathCallback getMptPath)
{
    return 0;
}

void SetParam(const void *param, const void *paramValue)
{
}

void SetLang(int langId)
{
}

void SetCacheDir(const void *path)
{
}

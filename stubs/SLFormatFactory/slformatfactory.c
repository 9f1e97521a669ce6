/* Stand-in of the native mesh converters library SLFormatFactory (not rebuilt here): the convert
   system opens, and a source opens when its file can be read, but no converter is part of this
   build, so a source gives no mesh. A data request answers no bytes, with the MIME type its
   extension names (json, b3dm, else bin); the capabilities and the information of a source are an
   empty JSON object, so their readers keep their defaults. Buffers and strings handed back are
   freed by the caller (SLMC_ReleaseData, the string marshallers' free). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <wchar.h>

typedef struct
{
    wchar_t *name;
    int formatOut;
} OpenStruct;

static wchar_t *copy(const wchar_t *text)
{
    wchar_t *result = malloc((wcslen(text) + 1) * sizeof(wchar_t));
    wmemcpy(result, text, wcslen(text) + 1);
    return result;
}

static long answer(const char *data, void **buffer, int *size, wchar_t **mimetype, const wchar_t *type)
{
    *size = (int)strlen(data);
    *buffer = malloc(*size + 1);
    memcpy(*buffer, data, *size + 1);
    *mimetype = copy(type);
    return 0;
}

long SLOpenConvertSystem(void *settings)
{
    return 0;
}

long SLCloseConvertSystem(void *settings)
{
    return 0;
}

/* The handle is a copy of the source's path; NULL when the file cannot be read. */
void *SLMC_Open(OpenStruct *open)
{
    char path[4096];
    if (open->name == NULL || wcstombs(path, open->name, sizeof path) == (size_t)-1)
        return NULL;
    FILE *file = fopen(path, "rb");
    if (file == NULL)
        return NULL;
    fclose(file);
    return copy(open->name);
}

long SLMC_Close(void *handle)
{
    free(handle);
    return 0;
}

long SLMC_GetData(void *handle, const wchar_t *request, void **buffer, int *size, wchar_t **mimetype)
{
    const wchar_t *extension = wcsrchr(request, L'.');
    if (extension != NULL && wcsncmp(extension, L".json", 5) == 0)
        return answer("", buffer, size, mimetype, L"json");
    return answer("", buffer, size, mimetype, extension != NULL && wcsncmp(extension, L".b3dm", 5) == 0 ? L"b3dm" : L"bin");
}

long SLMC_Command(const wchar_t *request, void **buffer, int *size, wchar_t **mimetype)
{
    return answer("", buffer, size, mimetype, L"bin");
}

long SLMC_GetCapabilities(const wchar_t *source, int param, void **buffer, int *size, wchar_t **mimetype)
{
    return answer("{}", buffer, size, mimetype, L"json");
}

long SLMC_GetInfo(const wchar_t *source, int param, void **buffer, int *size, wchar_t **mimetype)
{
    return answer("{}", buffer, size, mimetype, L"json");
}

long SLMC_ReleaseData(void *buffer, int size)
{
    free(buffer);
    return 0;
}

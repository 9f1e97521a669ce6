/* Stand-in of the native mesh format converter SLFormatFactory (not rebuilt here): only the entry
   points the server's mesh requests call. It has no conversion engine: the convert system opens,
   a source opens when its file can be read, and every request for converted data answers an empty
   buffer with no type. */
#include <stdio.h>
#include <stdlib.h>
#include <wchar.h>

typedef struct
{
    wchar_t *Name;
    int formatOut;
    wchar_t *wktIn;
    wchar_t *wktOut;
    int bCopyZ;
    wchar_t *Version;
    wchar_t *ServerInfo;
    int bDraco;
} SLMC_OPEN_STRUCT;

long SLOpenConvertSystem(void *settings)
{
    return 0;
}

/* The source's path (wide characters) as UTF-8, for fopen. */
static char *ToUtf8(const wchar_t *s)
{
    size_t n = wcslen(s), i, o = 0;
    char *out = malloc(n * 4 + 1);
    for (i = 0; i < n; i++)
    {
        unsigned c = (unsigned)s[i];
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | (c >> 12 & 0x3F)); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
    return out;
}

/* The handle is the open source file; none when it cannot be read. */
void *SLMC_Open(SLMC_OPEN_STRUCT *open)
{
    if (open == NULL || open->Name == NULL) return NULL;
    char *path = ToUtf8(open->Name);
    FILE *file = fopen(path, "rb");
    free(path);
    return file;
}

int SLMC_GetData(void *handle, const wchar_t *request, void **bufferOut, int *bufferSizeOut, wchar_t **mimetype)
{
    if (handle == NULL) return 1;
    *bufferOut = malloc(1);
    *bufferSizeOut = 0;
    *mimetype = calloc(1, sizeof(wchar_t));
    return 0;
}

long SLMC_ReleaseData(void *bufferOut, int bufferOutSize)
{
    free(bufferOut);
    return 0;
}

long SLMC_Close(void *handle)
{
    return handle != NULL && fclose((FILE *)handle) == 0 ? 0 : 1;
}

/* Stand-in of the native point cloud and 3DML to 3D tiles converter 3DML_2_B3DM (not rebuilt here):
   only the point cloud entry points the server calls. It has no conversion engine: a point cloud
   opens when its file can be read, and its tileset and blocks come back empty. */
#include <stdio.h>
#include <stdlib.h>
#include <wchar.h>

typedef struct
{
    FILE *fid;
    void *ptProjInfo;
} tCptinfo;

/* The file's path (wide characters) as UTF-8, for fopen. */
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

long long OpenCptFile(tCptinfo *info, const wchar_t *fileName)
{
    if (fileName == NULL) return 1;
    char *path = ToUtf8(fileName);
    info->fid = fopen(path, "rb");
    free(path);
    return info->fid == NULL ? 1 : 0;
}

long long CloseCptFile(tCptinfo *info)
{
    if (info->fid != NULL) fclose(info->fid);
    info->fid = NULL;
    return 0;
}

/* The tileset is a text with its terminating zero: here the empty text. */
long long CptToTileSet(tCptinfo *info, long long offset, int *block, char **bufferOut, int *bufferSizeOut)
{
    if (info->fid == NULL) return 1;
    *bufferOut = calloc(1, 1);
    *bufferSizeOut = 1;
    return 0;
}

long long ConvertCptBlock(tCptinfo *info, void *mesh, long long offset, void **bufferOut, int *bufferSizeOut)
{
    if (info->fid == NULL) return 1;
    *bufferOut = malloc(1);
    *bufferSizeOut = 0;
    return 0;
}

long long BlobReleaseBuffer(void *bufferOut, int bufferSize)
{
    free(bufferOut);
    return 0;
}

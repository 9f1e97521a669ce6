/* Stand-in of the native WMS proxy library libWmsProxy (the tile engine's map renderer, not rebuilt
   here): GetBlock renders a local raster file's part in a box to a PNG or JPEG image through the GDAL
   C library (libgdal.so.32); remote servers are not reached. WmsSetParam and WmsUnInit have nothing
   to keep. Strings come as wchar_t text; the content type and errors go back as UTF-16. */
#include <stdio.h>
#include <string.h>
#include <uchar.h>
#include <wchar.h>

typedef struct { double x1, y1, x2, y2; } dRect2D;

void GDALAllRegister(void);
void *GDALOpen(const char *path, int access);
void GDALClose(void *dataset);
void *GDALTranslateOptionsNew(char **args, void *binaryOptions);
void GDALTranslateOptionsFree(void *options);
void *GDALTranslate(const char *dest, void *source, const void *options, int *usageError);
unsigned char *VSIGetMemFileBuffer(const char *path, unsigned long long *length, int take);
void VSIFree(void *buffer);
const char *CPLGetLastErrorMsg(void);

static const char16_t PNG[] = u"image/png", JPEG[] = u"image/jpeg";

static void ToUtf8(const wchar_t *text, char *out, size_t size)
{
    size_t n = 0;
    for (; text && *text && n + 4 < size; text++)
    {
        unsigned c = (unsigned)*text;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

static int Fail(unsigned char *out, int *size, const char *message)
{
    int i, n = (int)strlen(message);
    if (2 * n > *size) n = *size / 2;
    for (i = 0; i < n; i++) ((char16_t *)out)[i] = (unsigned char)message[i];
    *size = 2 * n;
    return -1;
}

int GetBlock(unsigned char *out, int *outSize, const char16_t **contentType, const wchar_t *format, const wchar_t *mapName,
             const wchar_t *serverName, int useSSL, int width, int height, dRect2D *requested, dRect2D *clip,
             int transparent, int bgColor, int langId, int flags, const wchar_t *query)
{
    static int count;
    char path[4096], fmt[128], w[16], h[16], x1[32], y1[32], x2[32], y2[32], dest[64];
    ToUtf8(mapName, path, sizeof path);
    ToUtf8(format, fmt, sizeof fmt);
    int png = strstr(fmt, "png") != NULL;
    snprintf(w, sizeof w, "%d", width);
    snprintf(h, sizeof h, "%d", height);
    snprintf(x1, sizeof x1, "%.17g", requested->x1);
    snprintf(y1, sizeof y1, "%.17g", requested->y2);
    snprintf(x2, sizeof x2, "%.17g", requested->x2);
    snprintf(y2, sizeof y2, "%.17g", requested->y1);
    snprintf(dest, sizeof dest, "/vsimem/wmsproxy_%d", __sync_fetch_and_add(&count, 1));
    char *args[] = { "-of", png ? "PNG" : "JPEG", "-outsize", w, h, "-projwin", x1, y1, x2, y2, NULL };

    GDALAllRegister();
    void *source = GDALOpen(path, 0);
    if (source == NULL)
        return Fail(out, outSize, CPLGetLastErrorMsg());
    void *options = GDALTranslateOptionsNew(args, NULL);
    void *image = GDALTranslate(dest, source, options, NULL);
    GDALTranslateOptionsFree(options);
    GDALClose(source);
    if (image == NULL)
        return Fail(out, outSize, CPLGetLastErrorMsg());
    GDALClose(image);

    unsigned long long length = 0;
    unsigned char *data = VSIGetMemFileBuffer(dest, &length, 1);
    if (data == NULL || length > (unsigned long long)*outSize)
    {
        VSIFree(data);
        return Fail(out, outSize, "The image is larger than the buffer");
    }
    memcpy(out, data, (size_t)length);
    VSIFree(data);
    *outSize = (int)length;
    *contentType = png ? PNG : JPEG;
    return 0;
}

int WmsSetParam(int threadCount, int memUsage, int jpegQuality, int imageQuality, int maxImageSize, int retries)
{
    return 0;
}

int WmsUnInit(void)
{
    return 0;
}

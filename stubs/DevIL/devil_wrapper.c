// Stand-in for the tool's DevIL wrapper library: loads an image through DevIL, scales it down
// with ILU to fit the size given (keeping its aspect ratio) and hands back RGBA bytes, bottom row first.
#include <IL/il.h>
#include <IL/ilu.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>

typedef void (*Callback)(const char *text);
typedef struct { int Width, Height; unsigned char *Pixels; } ImageData;

static Callback warningFn, errorFn;
static unsigned char *buffer;

static void report(Callback fn, const char *format, ...)
{
    char message[4200];
    va_list args;
    va_start(args, format);
    vsnprintf(message, sizeof message, format, args);
    va_end(args);
    if (fn) fn(message);
}

void InitDevIL(Callback wFn, Callback eFn)
{
    warningFn = wFn;
    errorFn = eFn;
    ilInit();
    iluInit();
    ilEnable(IL_ORIGIN_SET);
    ilOriginFunc(IL_ORIGIN_LOWER_LEFT);
}

void DeleteImageBuffer(void)
{
    free(buffer);
    buffer = NULL;
}

// The file name comes as UTF-16; DevIL takes UTF-8 here.
static void toUtf8(const unsigned short *s, char *out, int size)
{
    int n = 0;
    for (; *s && n < size - 5; s++) {
        unsigned c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 63); out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
}

void LoadImageFile(const unsigned short *filename, ImageData *output, int maxX, int maxY)
{
    char path[4096];
    toUtf8(filename, path, sizeof path);
    output->Width = output->Height = 0;
    output->Pixels = NULL;
    DeleteImageBuffer();

    ILuint image;
    ilGenImages(1, &image);
    ilBindImage(image);
    if (!ilLoadImage(path) || !ilConvertImage(IL_RGBA, IL_UNSIGNED_BYTE)) {
        report(errorFn, "DevIL: cannot load %s (error 0x%x)", path, ilGetError());
        ilDeleteImages(1, &image);
        return;
    }
    int width = ilGetInteger(IL_IMAGE_WIDTH), height = ilGetInteger(IL_IMAGE_HEIGHT);
    if (width > maxX || height > maxY) {
        double scale = (double)maxX / width < (double)maxY / height ? (double)maxX / width : (double)maxY / height;
        int w = (int)(width * scale), h = (int)(height * scale);
        width = w > 0 ? w : 1;
        height = h > 0 ? h : 1;
        iluImageParameter(ILU_FILTER, ILU_BILINEAR);
        iluScale(width, height, 1);
        report(warningFn, "DevIL: %s scaled down to %dx%d", path, width, height);
    }
    buffer = malloc((size_t)width * height * 4);
    ilCopyPixels(0, 0, 0, width, height, 1, IL_RGBA, IL_UNSIGNED_BYTE, buffer);
    ilDeleteImages(1, &image);
    output->Width = width;
    output->Height = height;
    output->Pixels = buffer;
}

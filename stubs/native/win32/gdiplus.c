/* Plain stand-in for gdiplus.dll: images know their size (from a GDI bitmap, or from the header of a JPEG or PNG
   read off a stream); saving with the JPEG encoder writes a valid blank (black) JPEG of the image's size, which is
   what the GDI bitmaps here hold (gdi32.c: the screen reads back black). Graphics on a device context, pens, and
   drawing are accepted; no screen shows them. Status codes as GDI+'s. */

#include "gdi.h"
#include "com.h"
#include "../blank_jpeg.h"

#include <stdlib.h>
#include <string.h>

enum { Ok = 0, InvalidParameter = 2, OutOfMemory = 3, NotImplemented = 6, UnknownImageFormat = 13,
       UnsupportedGdiplusVersion = 17 };

#define IMAGE_MAGIC 0x474D4950u /* "PIMG" */
#define GRAPHICS_MAGIC 0x52475047u
#define PEN_MAGIC 0x4E455047u

typedef struct { uint32_t magic; int width, height; } Image;
typedef struct { uint32_t magic; HDC hdc; } Graphics;
typedef struct { uint32_t magic; uint32_t argb; float width; } Pen;
typedef struct { UINT GdiplusVersion; void *DebugEventCallback; BOOL SuppressBackgroundThread, SuppressExternalCodecs; } GdiplusStartupInput;

static const GUID jpegEncoder = { 0x557CF401, 0x1A04, 0x11D3, { 0x9A, 0x73, 0x00, 0x00, 0xF8, 0x1E, 0xF3, 0x2E } };
static int startupToken;

static void *checked(void *p, uint32_t magic) { return p && *(uint32_t *)p == magic ? p : NULL; }

static int new_image(int width, int height, void **out)
{
    Image *img = malloc(sizeof(Image));
    *img = (Image){ IMAGE_MAGIC, width, height };
    *out = img;
    return Ok;
}

EXPORT int GdiplusStartup(void **token, const GdiplusStartupInput *input, void *output)
{
    (void)output;
    if (!token || !input) return InvalidParameter;
    if (input->GdiplusVersion != 1) return UnsupportedGdiplusVersion;
    *token = &startupToken;
    return Ok;
}

EXPORT int GdipCreateBitmapFromHBITMAP(HANDLE hbm, void *palette, void **bitmap)
{
    (void)palette;
    GdiObject *bmp = gdi_object(hbm, GDI_BITMAP);
    if (!bitmap || !bmp) return InvalidParameter;
    return new_image(bmp->width, bmp->height, bitmap);
}

/* The size from the stream's header: PNG's IHDR or a JPEG start-of-frame. */
EXPORT int GdipCreateBitmapFromStream(IStream *stream, void **bitmap)
{
    if (!stream || !bitmap) return InvalidParameter;
    uint8_t head[24];
    uint32_t got = 0;
    stream->lpVtbl->Read(stream, head, sizeof head, &got);
    if (got == 24 && !memcmp(head, "\x89PNG\r\n\x1a\n", 8))
        return new_image((head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19],
                         (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23], bitmap);
    if (got < 4 || head[0] != 0xFF || head[1] != 0xD8) return UnknownImageFormat;
    /* JPEG: walk the segments after SOI up to a start-of-frame (C0..CF but C4, C8, CC). */
    int64_t back = -(int64_t)got + 2;
    stream->lpVtbl->Seek(stream, back, 1, NULL);
    for (;;) {
        uint8_t m[9];
        if (stream->lpVtbl->Read(stream, m, 4, &got) != S_OK || m[0] != 0xFF) return UnknownImageFormat;
        int len = (m[2] << 8) | m[3];
        if (m[1] >= 0xC0 && m[1] <= 0xCF && m[1] != 0xC4 && m[1] != 0xC8 && m[1] != 0xCC) {
            if (stream->lpVtbl->Read(stream, m, 5, &got) != S_OK) return UnknownImageFormat;
            return new_image((m[3] << 8) | m[4], (m[1] << 8) | m[2], bitmap);
        }
        if (len < 2) return UnknownImageFormat;
        stream->lpVtbl->Seek(stream, len - 2, 1, NULL);
    }
}

EXPORT int GdipSaveImageToStream(void *image, IStream *stream, const GUID *encoder, const void *parameters)
{
    (void)parameters; /* quality: a blank picture is the same at every quality */
    Image *img = checked(image, IMAGE_MAGIC);
    if (!img || !stream || !encoder) return InvalidParameter;
    if (memcmp(encoder, &jpegEncoder, sizeof(GUID))) return NotImplemented; /* only the JPEG encoder is here */
    size_t length;
    uint8_t *jpeg = blank_jpeg(img->width, img->height, &length);
    if (!jpeg) return OutOfMemory;
    uint32_t written = 0;
    HRESULT hr = stream->lpVtbl->Write(stream, jpeg, (uint32_t)length, &written);
    free(jpeg);
    return hr == S_OK && written == length ? Ok : 7; /* Win32Error */
}

EXPORT int GdipDisposeImage(void *image)
{
    Image *img = checked(image, IMAGE_MAGIC);
    if (!img) return InvalidParameter;
    img->magic = 0;
    free(img);
    return Ok;
}

EXPORT int GdipCreateFromHDC(HDC hdc, void **graphics)
{
    if (!hdc || !graphics) return InvalidParameter;
    Graphics *g = malloc(sizeof(Graphics));
    *g = (Graphics){ GRAPHICS_MAGIC, hdc };
    *graphics = g;
    return Ok;
}

EXPORT int GdipDeleteGraphics(void *graphics)
{
    Graphics *g = checked(graphics, GRAPHICS_MAGIC);
    if (!g) return InvalidParameter;
    g->magic = 0;
    free(g);
    return Ok;
}

EXPORT int GdipGraphicsClear(void *graphics, uint32_t argb)
{
    (void)argb;
    return checked(graphics, GRAPHICS_MAGIC) ? Ok : InvalidParameter;
}

EXPORT int GdipDrawImageRectI(void *graphics, void *image, int x, int y, int w, int h)
{
    (void)x; (void)y; (void)w; (void)h;
    return checked(graphics, GRAPHICS_MAGIC) && checked(image, IMAGE_MAGIC) ? Ok : InvalidParameter;
}

EXPORT int GdipCreatePen1(uint32_t argb, float width, int unit, void **pen)
{
    if (!pen || unit < 0 || unit > 6) return InvalidParameter;
    Pen *p = malloc(sizeof(Pen));
    *p = (Pen){ PEN_MAGIC, argb, width };
    *pen = p;
    return Ok;
}

EXPORT int GdipDeletePen(void *pen)
{
    Pen *p = checked(pen, PEN_MAGIC);
    if (!p) return InvalidParameter;
    p->magic = 0;
    free(p);
    return Ok;
}

EXPORT int GdipDrawLineI(void *graphics, void *pen, int x1, int y1, int x2, int y2)
{
    (void)x1; (void)y1; (void)x2; (void)y2;
    return checked(graphics, GRAPHICS_MAGIC) && checked(pen, PEN_MAGIC) ? Ok : InvalidParameter;
}

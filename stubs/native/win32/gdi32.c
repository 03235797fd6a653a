/* Plain stand-in for gdi32.dll: memory device contexts, bitmaps and rounded regions are kept in memory (gdi.h).
   The screen shows nothing a program could read back, so a blit from the screen (or a window) gives black
   pixels; a blit between memory bitmaps copies (stretching by nearest pixel). GetDIBits reads a bitmap's pixels
   as 32-bit or 24-bit rows, bottom-up or top-down as the header asks. */

#include "gdi.h"

#include <stdlib.h>
#include <string.h>

typedef struct {
    DWORD biSize;
    LONG biWidth, biHeight;
    WORD biPlanes, biBitCount;
    DWORD biCompression, biSizeImage;
    LONG biXPelsPerMeter, biYPelsPerMeter;
    DWORD biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

/* The 1x1 bitmap a new memory DC starts with. */
static uint8_t stockPixel[4];
static GdiObject stockBitmap = { GDI_MAGIC, GDI_BITMAP, 1, 1, stockPixel, NULL, 0, { 0, 0, 0, 0 }, 1 };

static GdiObject *new_object(int kind)
{
    GdiObject *o = calloc(1, sizeof(GdiObject));
    o->magic = GDI_MAGIC;
    o->kind = kind;
    return o;
}

EXPORT HDC CreateCompatibleDC(HDC dc)
{
    (void)dc;
    GdiObject *o = new_object(GDI_DC);
    o->selected = &stockBitmap;
    o->stretchMode = 1; /* BLACKONWHITE */
    return o;
}

EXPORT HANDLE CreateCompatibleBitmap(HDC dc, int width, int height)
{
    if (!dc || width <= 0 || height <= 0) return NULL;
    GdiObject *o = new_object(GDI_BITMAP);
    o->width = width;
    o->height = height;
    o->bits = calloc((size_t)width * (size_t)height, 4);
    if (!o->bits) {
        free(o);
        return NULL;
    }
    return o;
}

EXPORT HANDLE CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h)
{
    (void)w; (void)h;
    GdiObject *o = new_object(GDI_REGION);
    o->rect = (RECT){ x1 < x2 ? x1 : x2, y1 < y2 ? y1 : y2, x1 < x2 ? x2 : x1, y1 < y2 ? y2 : y1 };
    return o;
}

/* Selects a bitmap into a memory DC; returns the one it replaces. */
EXPORT HANDLE SelectObject(HDC hdc, HANDLE obj)
{
    GdiObject *dc = gdi_object(hdc, GDI_DC), *bmp = gdi_object(obj, GDI_BITMAP);
    if (!dc || !bmp) return NULL;
    GdiObject *previous = dc->selected;
    dc->selected = bmp;
    return previous;
}

EXPORT int SetStretchBltMode(HDC hdc, int mode)
{
    GdiObject *dc = gdi_object(hdc, GDI_DC);
    if (!dc) return hdc && mode >= 1 && mode <= 4 ? 1 : 0; /* a window DC: kept by no one */
    int previous = dc->stretchMode;
    dc->stretchMode = mode;
    return previous;
}

EXPORT BOOL StretchBlt(HDC dst, int x, int y, int w, int h, HDC src, int sx, int sy, int sw, int sh, DWORD rop)
{
    (void)rop;
    if (!dst || !src) return FALSE;
    GdiObject *d = gdi_object(dst, GDI_DC), *s = gdi_object(src, GDI_DC);
    if (!d) return TRUE; /* drawing on a window: nobody sees it */
    GdiObject *db = d->selected, *sb = s ? s->selected : NULL;
    for (int j = 0; j < (h < 0 ? -h : h); j++) {
        int ty = y + j;
        if (ty < 0 || ty >= db->height) continue;
        for (int i = 0; i < (w < 0 ? -w : w); i++) {
            int tx = x + i;
            if (tx < 0 || tx >= db->width) continue;
            uint8_t *out = db->bits + ((size_t)ty * db->width + tx) * 4;
            int fx = sx + (int)((long long)i * sw / (w ? w : 1)), fy = sy + (int)((long long)j * sh / (h ? h : 1));
            if (sb && fx >= 0 && fy >= 0 && fx < sb->width && fy < sb->height)
                memcpy(out, sb->bits + ((size_t)fy * sb->width + fx) * 4, 4);
            else
                memset(out, 0, 4); /* the screen: black */
        }
    }
    return TRUE;
}

EXPORT BOOL BitBlt(HDC dst, int x, int y, int w, int h, HDC src, int sx, int sy, DWORD rop)
{
    return StretchBlt(dst, x, y, w, h, src, sx, sy, w, h, rop);
}

/* Lines of the bitmap as the header describes (32 or 24 bits, BI_RGB); with no buffer, fills in the header. */
EXPORT int GetDIBits(HDC hdc, HANDLE hbmp, UINT start, UINT lines, void *bits, BITMAPINFOHEADER *bmi, UINT usage)
{
    (void)usage;
    GdiObject *bmp = gdi_object(hbmp, GDI_BITMAP);
    if (!hdc || !bmp || !bmi || bmi->biSize < sizeof(BITMAPINFOHEADER)) return 0;
    if (!bits) {
        bmi->biWidth = bmp->width;
        bmi->biHeight = bmp->height;
        bmi->biPlanes = 1;
        bmi->biBitCount = 32;
        bmi->biCompression = 0;
        bmi->biSizeImage = (DWORD)bmp->width * bmp->height * 4;
        return bmp->height;
    }
    int bpp = bmi->biBitCount / 8, width = bmi->biWidth, height = bmi->biHeight < 0 ? -bmi->biHeight : bmi->biHeight;
    if ((bpp != 3 && bpp != 4) || bmi->biCompression != 0 || width <= 0) return 0;
    size_t stride = ((size_t)width * bpp + 3) & ~(size_t)3;
    int copied = 0;
    for (UINT line = start; line < start + lines && (int)line < height; line++) {
        /* DIB line 0 is the bottom row for a bottom-up (positive height) DIB. */
        int row = bmi->biHeight > 0 ? height - 1 - (int)line : (int)line;
        uint8_t *out = (uint8_t *)bits + (size_t)(line - start) * stride;
        memset(out, 0, stride);
        for (int x = 0; x < width && x < bmp->width && row < bmp->height; x++)
            memcpy(out + (size_t)x * bpp, bmp->bits + ((size_t)row * bmp->width + x) * 4, (size_t)bpp);
        copied++;
    }
    return copied;
}

EXPORT BOOL DeleteObject(HANDLE obj)
{
    GdiObject *o = gdi_object(obj, 0);
    if (!o || o->kind == GDI_DC) return FALSE;
    if (o->stock) return TRUE;
    o->magic = 0;
    free(o->bits);
    free(o);
    return TRUE;
}

EXPORT BOOL DeleteDC(HDC hdc)
{
    GdiObject *dc = gdi_object(hdc, GDI_DC);
    if (!dc) return FALSE;
    dc->magic = 0;
    free(dc);
    return TRUE;
}

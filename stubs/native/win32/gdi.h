/* Plain stand-in for GDI objects, shared by gdi32.c (which makes them) and gdiplus.c (which reads a bitmap's size
   as GDI+ does through GetObject). Memory device contexts, bitmaps (32-bit BGRA pixels, top row first, black when
   made) and regions. A device context that is not one of these is a window's or the screen's (user32). */

#ifndef ANIMATES_GDI_STANDIN_H
#define ANIMATES_GDI_STANDIN_H

#include "win32.h"

#define GDI_MAGIC 0x20494447u /* "GDI " */

enum { GDI_DC = 1, GDI_BITMAP, GDI_REGION };

typedef struct GdiObject {
    uint32_t magic;
    int kind;
    int width, height;          /* bitmap */
    uint8_t *bits;              /* bitmap: width * height * 4 */
    struct GdiObject *selected; /* memory DC: its bitmap */
    int stretchMode;            /* memory DC */
    RECT rect;                  /* region: its bounds */
    int stock;                  /* never deleted */
} GdiObject;

static inline GdiObject *gdi_object(const void *handle, int kind)
{
    GdiObject *o = (GdiObject *)handle;
    return o && o->magic == GDI_MAGIC && (!kind || o->kind == kind) ? o : NULL;
}

#endif

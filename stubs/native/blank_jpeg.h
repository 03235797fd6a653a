/* Plain stand-in helper (ScreenCapture.c, win32/gdiplus.c): a valid baseline JPEG of a blank (black) picture of the
   given size, the picture a capture of a screen that shows nothing gives. One grey channel; every 8x8 block has
   the same (black) DC value and no AC energy, so the scan is two Huffman codes per block. */

#ifndef ANIMATES_BLANK_JPEG_H
#define ANIMATES_BLANK_JPEG_H

#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint8_t *p; size_t n; uint32_t acc; int bits; } JpegOut;

static inline void jpeg_byte(JpegOut *o, uint8_t b) { o->p[o->n++] = b; }

static inline void jpeg_bytes(JpegOut *o, const uint8_t *b, size_t n)
{
    memcpy(o->p + o->n, b, n);
    o->n += n;
}

/* Entropy-coded bits, MSB first, with 0xFF stuffed by 0x00. */
static inline void jpeg_bits(JpegOut *o, uint32_t value, int count)
{
    while (count-- > 0) {
        o->acc = (o->acc << 1) | ((value >> count) & 1);
        if (++o->bits == 8) {
            jpeg_byte(o, (uint8_t)o->acc);
            if ((uint8_t)o->acc == 0xFF) jpeg_byte(o, 0);
            o->acc = 0;
            o->bits = 0;
        }
    }
}

/* A malloc'd JPEG of width x height black pixels; its length in *length. NULL for an impossible size. */
static inline uint8_t *blank_jpeg(int width, int height, size_t *length)
{
    if (width <= 0 || height <= 0 || width > 65535 || height > 65535) return NULL;
    size_t blocks = (size_t)((width + 7) / 8) * (size_t)((height + 7) / 8);
    JpegOut o = { malloc(blocks / 4 + 256), 0, 0, 0 };
    static const uint8_t head[] = {
        0xFF, 0xD8,                                                       /* SOI */
        0xFF, 0xE0, 0, 16, 'J', 'F', 'I', 'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0, /* APP0 JFIF 1.1, 1:1 */
    };
    jpeg_bytes(&o, head, sizeof head);
    jpeg_bytes(&o, (const uint8_t[]){ 0xFF, 0xDB, 0, 67, 0x00 }, 5);     /* DQT 0: every step 8 */
    for (int i = 0; i < 64; i++) jpeg_byte(&o, 8);
    const uint8_t sof[] = { 0xFF, 0xC0, 0, 11, 8, (uint8_t)(height >> 8), (uint8_t)height, (uint8_t)(width >> 8),
                            (uint8_t)width, 1, 1, 0x11, 0 };             /* SOF0: 8 bit, one component */
    jpeg_bytes(&o, sof, sizeof sof);
    /* DC table: "0" = difference category 0, "10" = category 8; AC table: "0" = end of block. */
    const uint8_t dht[] = { 0xFF, 0xC4, 0, 21, 0x00, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0x00, 0x08,
                            0xFF, 0xC4, 0, 20, 0x10, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0x00 };
    jpeg_bytes(&o, dht, sizeof dht);
    jpeg_bytes(&o, (const uint8_t[]){ 0xFF, 0xDA, 0, 8, 1, 1, 0x00, 0, 63, 0 }, 10); /* SOS */
    /* Black: level-shifted -128, DC coefficient -1024, quantized -128 (category 8, bits -128 + 255). */
    jpeg_bits(&o, 0x2, 2);
    jpeg_bits(&o, 127, 8);
    jpeg_bits(&o, 0, 1);
    for (size_t b = 1; b < blocks; b++) jpeg_bits(&o, 0, 2); /* DC unchanged, end of block */
    if (o.bits) jpeg_bits(&o, 0xFF, 8 - o.bits);             /* pad with ones */
    jpeg_byte(&o, 0xFF);
    jpeg_byte(&o, 0xD9);                                      /* EOI */
    *length = o.n;
    return o.p;
}

#endif

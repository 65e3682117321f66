/* Shared by the X11 capture and the capture service stand-in: 32-bit XRGB pixels (stride in
   pixels) to NV12, BT.601 limited range, chroma averaged over 2x2 blocks. */
#pragma once
#include <stddef.h>
#include <stdint.h>

static void nv12(const uint32_t *px, int stride, int w, int h, uint8_t *out)
{
    uint8_t *uv = out + (size_t)w * h;
    for (int y = 0; y < h; y += 2)
        for (int x = 0; x < w; x += 2) {
            int rs = 0, gs = 0, bs = 0;
            for (int i = 0; i < 4; i++) {
                int yy = y + (i >> 1), xx = x + (i & 1);
                uint32_t p = px[(size_t)yy * stride + xx];
                int r = (p >> 16) & 255, g = (p >> 8) & 255, b = p & 255;
                out[(size_t)yy * w + xx] = (uint8_t)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                rs += r; gs += g; bs += b;
            }
            int r = (rs + 2) >> 2, g = (gs + 2) >> 2, b = (bs + 2) >> 2;
            uint8_t *c = uv + (size_t)(y / 2) * w + x;
            c[0] = (uint8_t)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
            c[1] = (uint8_t)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
        }
}

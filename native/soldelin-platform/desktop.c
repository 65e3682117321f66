/* X11 desktop: NV12 capture of the root window with the cursor, XTest input. */
#include "platform.h"
#include <X11/XKBlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XShm.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ipc.h>
#include <sys/shm.h>
#include "nv12.h"

#define SPARES 8

typedef struct {
    Display *d;
    Window root;
    int w, h, fixes, shm_ok;
    XImage *img;
    XShmSegmentInfo shm;
    uint32_t *px;                   /* XRGB copy when the image is not 32-bit host order */
    unsigned char keys[256];        /* keycodes held through this handle */
    unsigned buttons;               /* bit n = X button n held */
    KeyCode spare[SPARES];          /* keycodes without symbols, remapped for unmapped symbols */
    KeySym spare_sym[SPARES];
    int spares, spare_next;
} Desk;

/* Reads queued events; a mapping change refreshes the core keymap used by XKeysymToKeycode. */
static void pump(Desk *k)
{
    while (XPending(k->d)) {
        XEvent e;
        XNextEvent(k->d, &e);
        if (e.type == MappingNotify) XRefreshKeyboardMapping(&e.xmapping);
    }
}

API void *RuXOpen(void)
{
    Display *d = px_open();
    if (!d) return NULL;
    int a, b, c, e;
    if (!XTestQueryExtension(d, &a, &b, &c, &e)) { px_close(d); return NULL; }
    Desk *k = calloc(1, sizeof *k);
    if (!k) { px_close(d); return NULL; }
    k->d = d;
    k->root = DefaultRootWindow(d);
    k->fixes = XFixesQueryExtension(d, &a, &b);
    k->shm_ok = XShmQueryExtension(d);
    XTestGrabControl(d, True);
    return k;
}

/* Root size rounded down to even values. */
static int root_size(Desk *k, int *w, int *h)
{
    Window r; int x, y; unsigned rw, rh, bw, depth;
    if (!XGetGeometry(k->d, k->root, &r, &x, &y, &rw, &rh, &bw, &depth)) return 0;
    *w = (int)rw & ~1;
    *h = (int)rh & ~1;
    return 1;
}

API int RuXSize(void *h, int32_t *w, int32_t *ht)
{
    Desk *k = h;
    int cw = 0, ch = 0;
    *w = *ht = 0;
    if (!k || !root_size(k, &cw, &ch) || cw < 16 || ch < 16 || cw > 3840 || ch > 2160) return 0;
    *w = cw;
    *ht = ch;
    return 1;
}

static void drop_image(Desk *k)
{
    if (!k->img) return;
    if (k->shm.shmaddr) {
        XShmDetach(k->d, &k->shm);
        XSync(k->d, False);
        shmdt(k->shm.shmaddr);
        k->shm.shmaddr = NULL;
    }
    XDestroyImage(k->img);
    k->img = NULL;
    free(k->px);
    k->px = NULL;
}

/* Grabs the top-left w×h of the root, through shared memory when the server allows it. */
static XImage *grab(Desk *k, int w, int h)
{
    int scr = DefaultScreen(k->d);
    if (k->img && (k->img->width != w || k->img->height != h)) drop_image(k);
    if (!k->img && k->shm_ok) {
        XImage *img = XShmCreateImage(k->d, DefaultVisual(k->d, scr), DefaultDepth(k->d, scr), ZPixmap,
                                      NULL, &k->shm, w, h);
        int id = img ? shmget(IPC_PRIVATE, (size_t)img->bytes_per_line * h, IPC_CREAT | 0600) : -1;
        void *addr = id >= 0 ? shmat(id, NULL, 0) : (void *)-1;
        if (id >= 0) shmctl(id, IPC_RMID, NULL);    /* freed once both sides detach */
        if (addr != (void *)-1) {
            k->shm.shmid = id;
            k->shm.shmaddr = img->data = addr;
            k->shm.readOnly = False;
            px_error = 0;
            XShmAttach(k->d, &k->shm);
            if (px_ok(k->d)) k->img = img;
            else { shmdt(addr); k->shm.shmaddr = NULL; }
        }
        if (!k->img) {
            if (img) { img->data = NULL; XDestroyImage(img); }
            k->shm_ok = 0;                              /* remote or separate IPC namespace */
        }
    }
    if (k->img) {
        px_error = 0;
        return XShmGetImage(k->d, k->root, k->img, 0, 0, AllPlanes) && !px_error ? k->img : NULL;
    }
    px_error = 0;
    XImage *img = XGetImage(k->d, k->root, 0, 0, w, h, AllPlanes, ZPixmap);
    if (img && px_error) { XDestroyImage(img); img = NULL; }
    return img;
}

static int shift_of(unsigned long mask)
{
    int s = 0;
    if (!mask) return 0;
    while (!(mask & 1)) { mask >>= 1; s++; }
    return s;
}

/* Blends the premultiplied ARGB cursor over the XRGB pixels. */
static void cursor(Desk *k, uint32_t *px, int stride, int w, int h)
{
    if (!k->fixes) return;
    XFixesCursorImage *c = XFixesGetCursorImage(k->d);
    if (!c) return;
    int ox = c->x - c->xhot, oy = c->y - c->yhot;
    for (int y = 0; y < c->height; y++) {
        int ty = oy + y;
        if (ty < 0 || ty >= h) continue;
        for (int x = 0; x < c->width; x++) {
            int tx = ox + x;
            if (tx < 0 || tx >= w) continue;
            uint32_t s = (uint32_t)c->pixels[y * c->width + x], a = s >> 24;
            if (!a) continue;
            uint32_t *p = px + (size_t)ty * stride + tx, d = *p, out = 0;
            for (int sh = 0; sh < 24; sh += 8) {
                uint32_t v = ((s >> sh) & 255) + (((d >> sh) & 255) * (255 - a) + 127) / 255;
                out |= (v > 255 ? 255 : v) << sh;
            }
            *p = out;
        }
    }
    XFree(c);
}

API int RuXCapture(void *h, uint8_t *out, int32_t size, int32_t w, int32_t ht)
{
    Desk *k = h;
    int cw, ch;
    if (!k || !out || w < 16 || ht < 16 || w > 3840 || ht > 2160 || (w | ht) & 1 ||
        (int64_t)w * ht * 3 / 2 != size)
        return 0;
    pump(k);
    if (!root_size(k, &cw, &ch) || cw != w || ch != ht) return 0;
    XImage *img = grab(k, w, ht);
    if (!img) return 0;
    uint32_t *px;
    int stride;
    int host_lsb = *(const uint8_t *)&(uint16_t){1} == 1;
    if (img->bits_per_pixel == 32 && img->red_mask == 0xff0000 && img->green_mask == 0xff00 &&
        img->blue_mask == 0xff && (img->byte_order == LSBFirst) == host_lsb) {
        px = (uint32_t *)img->data;
        stride = img->bytes_per_line / 4;
    } else {
        if (img == k->img && !k->px) k->px = malloc((size_t)w * ht * 4);
        px = img == k->img ? k->px : malloc((size_t)w * ht * 4);
        if (!px) { if (img != k->img) XDestroyImage(img); return 0; }
        int rs = shift_of(img->red_mask), gs = shift_of(img->green_mask), bs = shift_of(img->blue_mask);
        unsigned long rm = img->red_mask >> rs, gm = img->green_mask >> gs, bm = img->blue_mask >> bs;
        for (int y = 0; y < ht; y++)
            for (int x = 0; x < w; x++) {
                unsigned long p = XGetPixel(img, x, y);
                uint32_t r = rm ? (uint32_t)(((p >> rs) & rm) * 255 / rm) : 0;
                uint32_t g = gm ? (uint32_t)(((p >> gs) & gm) * 255 / gm) : 0;
                uint32_t b = bm ? (uint32_t)(((p >> bs) & bm) * 255 / bm) : 0;
                px[(size_t)y * w + x] = r << 16 | g << 8 | b;
            }
        stride = w;
    }
    cursor(k, px, stride, w, ht);
    nv12(px, stride, w, ht, out);
    if (img != k->img) {
        if (px != (uint32_t *)img->data) free(px);
        XDestroyImage(img);
    }
    return 1;
}

API int RuXPointer(void *h, int32_t kind, int32_t button, int32_t x, int32_t y)
{
    Desk *k = h;
    if (!k) return 0;
    if (kind == 0) {
        /* The caller clamps to the capture size; the server clamps to the screen. */
        XTestFakeMotionEvent(k->d, DefaultScreen(k->d), x < 0 ? 0 : x, y < 0 ? 0 : y, CurrentTime);
    } else if ((kind == 1 || kind == 2) && button >= 1 && button <= 5) {
        XTestFakeButtonEvent(k->d, (unsigned)button, kind == 1, CurrentTime);
        if (kind == 1) k->buttons |= 1u << button; else k->buttons &= ~(1u << button);
    } else return 0;
    XFlush(k->d);
    return 1;
}

static void key(Desk *k, KeyCode kc, int down)
{
    XTestFakeKeyEvent(k->d, kc, down ? True : False, CurrentTime);
    k->keys[kc] = (unsigned char)(down != 0);
}

/* A keycode carrying sym on its own: reuses or remaps one of the keycodes without symbols. The
 * mapping stays until the slot is reused or the handle closes, so clients that read the keymap
 * late still see the symbol. */
static KeyCode spare(Desk *k, KeySym sym, XkbDescPtr x)
{
    for (int i = 0; i < k->spares; i++) if (k->spare_sym[i] == sym) return k->spare[i];
    if (!k->spares) {
        XkbDescPtr own = x ? x : XkbGetMap(k->d, XkbKeySymsMask, XkbUseCoreKbd);
        if (!own) return 0;
        for (int kc = own->max_key_code; kc >= own->min_key_code && k->spares < SPARES; kc--)
            if (XkbKeyNumGroups(own, kc) == 0) k->spare[k->spares++] = (KeyCode)kc;
        if (own != x) XkbFreeKeyboard(own, 0, True);
        if (!k->spares) return 0;
    }
    int i = k->spare_next;
    k->spare_next = (i + 1) % k->spares;
    if (k->keys[k->spare[i]]) key(k, k->spare[i], 0);
    KeySym syms[2] = { sym, sym };
    XChangeKeyboardMapping(k->d, k->spare[i], 2, syms, 1);
    XSync(k->d, False);
    k->spare_sym[i] = sym;
    return k->spare[i];
}

API int RuXKey(void *h, uint64_t keysym, int32_t down)
{
    Desk *k = h;
    if (!k || !keysym || keysym > 0x1fffffff) return 0;
    pump(k);
    KeyCode kc = XKeysymToKeycode(k->d, (KeySym)keysym);
    if (!kc) kc = spare(k, (KeySym)keysym, NULL);
    if (!kc) return 0;
    key(k, kc, down);
    XFlush(k->d);
    return 1;
}

API int RuXScan(void *h, int32_t evdev, int32_t down)
{
    Desk *k = h;
    int lo, hi;
    if (!k) return 0;
    XDisplayKeycodes(k->d, &lo, &hi);
    int kc = evdev + 8;
    if (evdev <= 0 || kc < lo || kc > hi || kc > 255) return 0;
    key(k, (KeyCode)kc, down);
    XFlush(k->d);
    return 1;
}

API int RuXText(void *h, uint32_t cp)
{
    Desk *k = h;
    if (!k || cp > 0x10ffff || (cp >= 0xd800 && cp <= 0xdfff)) return 0;
    KeySym sym = cp == '\n' || cp == '\r' ? XK_Return : cp == '\t' ? XK_Tab
               : cp < 0x20 || (cp >= 0x7f && cp < 0xa0) ? NoSymbol
               : cp < 0x100 ? (KeySym)cp : (KeySym)(0x01000000 | cp);
    if (sym == NoSymbol) return 0;                      /* other control characters are dropped */
    pump(k);
    XkbDescPtr x = XkbGetMap(k->d, XkbKeyTypesMask | XkbKeySymsMask, XkbUseCoreKbd);
    if (!x) return 0;
    XkbStateRec st;
    if (XkbGetState(k->d, XkbUseCoreKbd, &st) != Success) st.group = 0;
    int found = 0, level = 0;
    /* Level 0 anywhere first, then the Shift level, in the active group. */
    for (int lvl = 0; lvl < 2 && !found; lvl++)
        for (int kc = x->min_key_code; kc <= x->max_key_code && !found; kc++) {
            int groups = XkbKeyNumGroups(x, kc);
            if (!groups) continue;
            int g = st.group % groups;
            if (XkbKeyGroupWidth(x, kc, g) > lvl && XkbKeySymEntry(x, kc, lvl, g) == sym) {
                found = kc;
                level = lvl;
            }
        }
    KeyCode shift = level ? XKeysymToKeycode(k->d, XK_Shift_L) : 0;
    if (!found || (level && !shift)) { found = spare(k, sym, x); level = 0; }
    XkbFreeKeyboard(x, 0, True);
    if (!found) return 0;
    int held = shift && k->keys[shift];
    if (shift && !held) key(k, shift, 1);
    key(k, (KeyCode)found, 1);
    key(k, (KeyCode)found, 0);
    if (shift && !held) key(k, shift, 0);
    XFlush(k->d);
    return 1;
}

API void RuXRelease(void *h)
{
    Desk *k = h;
    if (!k) return;
    for (int kc = 0; kc < 256; kc++) if (k->keys[kc]) key(k, (KeyCode)kc, 0);
    for (unsigned b = 1; b <= 5; b++)
        if (k->buttons & 1u << b) XTestFakeButtonEvent(k->d, b, False, CurrentTime);
    k->buttons = 0;
    XFlush(k->d);
}

API void RuXClose(void *h)
{
    Desk *k = h;
    if (!k) return;
    RuXRelease(k);
    KeySym none[2] = { NoSymbol, NoSymbol };
    for (int i = 0; i < k->spares; i++)
        if (k->spare_sym[i]) XChangeKeyboardMapping(k->d, k->spare[i], 2, none, 1);
    drop_image(k);
    px_close(k->d);
    free(k);
}

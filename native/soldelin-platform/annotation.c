/* Annotation overlay: two override-redirect windows over the monitor, a white 5 px halo under a
 * crimson 3 px mark. Each window is one background colour cut to the stroke by a SHAPE bounding
 * mask, so nothing is painted on Expose; an empty input region lets clicks pass through. */
#include "platform.h"
#include <X11/Xutil.h>
#include <X11/extensions/shape.h>
#include <stdlib.h>

typedef struct {
    Display *d;
    Window win[2];                  /* 0 white halo, 1 crimson mark */
    unsigned long colour[2];
    int x, y, w, h;
} Overlay;

API void *RuAnnotationOpen(void)
{
    Display *d = px_open();
    int ev, er;
    if (!d) return NULL;
    if (!XShapeQueryExtension(d, &ev, &er)) { px_close(d); return NULL; }
    Overlay *o = calloc(1, sizeof *o);
    if (!o) { px_close(d); return NULL; }
    o->d = d;
    int scr = DefaultScreen(d);
    XColor crimson = { .red = 0xdcdc, .green = 0x1414, .blue = 0x3c3c };
    o->colour[0] = WhitePixel(d, scr);
    o->colour[1] = XAllocColor(d, DefaultColormap(d, scr), &crimson) ? crimson.pixel : BlackPixel(d, scr);
    return o;
}

static Window create(Overlay *o, int i)
{
    XSetWindowAttributes a = { .override_redirect = True, .background_pixel = o->colour[i],
                               .save_under = True };
    Window w = XCreateWindow(o->d, DefaultRootWindow(o->d), o->x, o->y, (unsigned)o->w, (unsigned)o->h,
                             0, CopyFromParent, InputOutput, CopyFromParent,
                             CWOverrideRedirect | CWBackPixel | CWSaveUnder, &a);
    XStoreName(o->d, w, "SoldeLin annotation");
    XShapeCombineRectangles(o->d, w, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
    return w;
}

static int scale(int v, int size)
{
    v = v < 0 ? 0 : v > 65535 ? 65535 : v;
    return (int)((int64_t)v * size / 65535);
}

API int RuAnnotationShow(void *h, int32_t x, int32_t y, int32_t w, int32_t ht, int32_t kind,
                         int32_t x1, int32_t y1, int32_t x2, int32_t y2)
{
    Overlay *o = h;
    if (!o || w <= 0 || ht <= 0 || w > 16384 || ht > 16384 || (kind != 1 && kind != 2)) return 0;
    while (XPending(o->d)) { XEvent e; XNextEvent(o->d, &e); }
    px_error = 0;
    if (o->win[0] && (o->w != w || o->h != ht)) {
        XDestroyWindow(o->d, o->win[0]);
        XDestroyWindow(o->d, o->win[1]);
        o->win[0] = o->win[1] = 0;
    }
    o->x = x; o->y = y; o->w = w; o->h = ht;
    if (!o->win[0]) { o->win[0] = create(o, 0); o->win[1] = create(o, 1); }
    XMoveWindow(o->d, o->win[0], x, y);
    XMoveWindow(o->d, o->win[1], x, y);
    int ax = scale(x1, w), ay = scale(y1, ht), bx = scale(x2, w), by = scale(y2, ht);
    if (kind == 1 && bx < ax) { int t = ax; ax = bx; bx = t; }
    if (kind == 1 && by < ay) { int t = ay; ay = by; by = t; }
    Pixmap mask = XCreatePixmap(o->d, o->win[0], (unsigned)w, (unsigned)ht, 1);
    GC gc = XCreateGC(o->d, mask, 0, NULL);
    for (int i = 0; i < 2; i++) {
        XSetForeground(o->d, gc, 0);
        XFillRectangle(o->d, mask, gc, 0, 0, (unsigned)w, (unsigned)ht);
        XSetForeground(o->d, gc, 1);
        XSetLineAttributes(o->d, gc, i ? 3 : 5, LineSolid, CapButt, JoinMiter);
        if (kind == 1)
            XDrawRectangle(o->d, mask, gc, ax, ay, (unsigned)(bx - ax), (unsigned)(by - ay));
        else {
            XDrawArc(o->d, mask, gc, ax - 12, ay - 12, 24, 24, 0, 360 * 64);
            XDrawLine(o->d, mask, gc, ax - 17, ay, ax + 17, ay);
            XDrawLine(o->d, mask, gc, ax, ay - 17, ax, ay + 17);
        }
        XShapeCombineMask(o->d, o->win[i], ShapeBounding, 0, 0, mask, ShapeSet);
        XMapRaised(o->d, o->win[i]);                /* crimson last, so it lies over the halo */
    }
    XFreeGC(o->d, gc);
    XFreePixmap(o->d, mask);
    return px_ok(o->d);
}

API void RuAnnotationHide(void *h)
{
    Overlay *o = h;
    if (!o || !o->win[0]) return;
    XUnmapWindow(o->d, o->win[0]);
    XUnmapWindow(o->d, o->win[1]);
    XFlush(o->d);
}

API void RuAnnotationClose(void *h)
{
    Overlay *o = h;
    if (!o) return;
    px_close(o->d);                 /* destroys the windows */
    free(o);
}

/* Stand-in for a DMA-BUF capable GPU, for tests only. xdg-desktop-portal-wlr 0.7 refuses to start a
   screen cast unless wlr-screencopy v3 also announces a linux_dmabuf format, which a GPU-less
   (pixman) headless sway never does. LD_PRELOADed into xdg-desktop-portal-wlr, this announces
   XRGB8888 before buffer_done; without a GBM device the portal then negotiates plain shared memory,
   so the frames are still the compositor's real ones.
   Build: gcc -shared -fPIC -O2 -o xdpw-shm.so xdpw-shm.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>

struct wl_proxy;
const char *wl_proxy_get_class(struct wl_proxy *proxy);
typedef void (*buffer_fn)(void *, struct wl_proxy *, uint32_t, uint32_t, uint32_t, uint32_t);
typedef void (*dmabuf_fn)(void *, struct wl_proxy *, uint32_t, uint32_t, uint32_t);
typedef void (*done_fn)(void *, struct wl_proxy *);

static void (**original)(void);        /* the portal's zwlr_screencopy_frame_v1 listener */
static void (*wrapped[7])(void);
static uint32_t width, height; static int announced;

static void on_buffer(void *d, struct wl_proxy *f, uint32_t format, uint32_t w, uint32_t h, uint32_t stride) {
  width = w; height = h; announced = 0;
  ((buffer_fn)original[0])(d, f, format, w, h, stride);
}
static void on_dmabuf(void *d, struct wl_proxy *f, uint32_t format, uint32_t w, uint32_t h) {
  announced = 1;
  ((dmabuf_fn)original[5])(d, f, format, w, h);
}
static void on_done(void *d, struct wl_proxy *f) {
  if (!announced) ((dmabuf_fn)original[5])(d, f, 0x34325258 /* XRGB8888 */, width, height);
  ((done_fn)original[6])(d, f);
}

int wl_proxy_add_listener(struct wl_proxy *proxy, void (**listener)(void), void *data) {
  static int (*next)(struct wl_proxy *, void (**)(void), void *);
  if (!next) next = (int (*)(struct wl_proxy *, void (**)(void), void *))dlsym(RTLD_NEXT, "wl_proxy_add_listener");
  if (!strcmp(wl_proxy_get_class(proxy), "zwlr_screencopy_frame_v1")) {
    original = listener;
    memcpy(wrapped, listener, sizeof wrapped);
    wrapped[0] = (void (*)(void))on_buffer; wrapped[5] = (void (*)(void))on_dmabuf; wrapped[6] = (void (*)(void))on_done;
    listener = wrapped;
  }
  return next(proxy, listener, data);
}

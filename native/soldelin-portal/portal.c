/* Screen sharing through xdg-desktop-portal: ScreenCast (+ RemoteDesktop input when offered),
   frames from the PipeWire stream (libpipewire loaded with dlopen), handed out as NV12. */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <gio/gio.h>
#include <gio/gunixfdlist.h>
#include <pipewire/pipewire.h>
#include <spa/param/video/format-utils.h>
#include <spa/param/buffers.h>

#define EXPORT __attribute__((visibility("default")))
#define DESKTOP "org.freedesktop.portal.Desktop"
#define PATH "/org/freedesktop/portal/desktop"
#define CAST "org.freedesktop.portal.ScreenCast"
#define REMOTE "org.freedesktop.portal.RemoteDesktop"

GDBusConnection *ru_bus_open(void);

static __thread char failure[256];
static void set_failure(const char *text) { g_strlcpy(failure, text, sizeof failure); }

/* libpipewire entry points, resolved at run time */
static struct {
  __typeof__(pw_init) *init;
  __typeof__(pw_thread_loop_new) *loop_new;
  __typeof__(pw_thread_loop_get_loop) *loop_get;
  __typeof__(pw_thread_loop_start) *loop_start;
  __typeof__(pw_thread_loop_stop) *loop_stop;
  __typeof__(pw_thread_loop_destroy) *loop_destroy;
  __typeof__(pw_thread_loop_lock) *lock;
  __typeof__(pw_thread_loop_unlock) *unlock;
  __typeof__(pw_context_new) *context_new;
  __typeof__(pw_context_connect_fd) *connect_fd;
  __typeof__(pw_context_destroy) *context_destroy;
  __typeof__(pw_core_disconnect) *core_disconnect;
  __typeof__(pw_properties_new) *properties_new;
  __typeof__(pw_stream_new) *stream_new;
  __typeof__(pw_stream_add_listener) *stream_listen;
  __typeof__(pw_stream_connect) *stream_connect;
  __typeof__(pw_stream_update_params) *stream_params;
  __typeof__(pw_stream_dequeue_buffer) *dequeue;
  __typeof__(pw_stream_queue_buffer) *queue;
  __typeof__(pw_stream_destroy) *stream_destroy;
} pw;
static int pw_loaded;
static void load_pipewire(void) {
  void *lib = dlopen("libpipewire-0.3.so.0", RTLD_NOW | RTLD_LOCAL);
  if (!lib) return;
  const char *names[] = {"pw_init", "pw_thread_loop_new", "pw_thread_loop_get_loop", "pw_thread_loop_start",
    "pw_thread_loop_stop", "pw_thread_loop_destroy", "pw_thread_loop_lock", "pw_thread_loop_unlock",
    "pw_context_new", "pw_context_connect_fd", "pw_context_destroy", "pw_core_disconnect", "pw_properties_new",
    "pw_stream_new", "pw_stream_add_listener", "pw_stream_connect", "pw_stream_update_params",
    "pw_stream_dequeue_buffer", "pw_stream_queue_buffer", "pw_stream_destroy"};
  void **slot = (void **)&pw;
  for (size_t i = 0; i < sizeof names / sizeof *names; i++)
    if (!(slot[i] = dlsym(lib, names[i]))) return;
  pw.init(NULL, NULL);
  pw_loaded = 1;
}

typedef struct {
  pthread_mutex_t lock; pthread_cond_t cond;
  int state;            /* 0 opening, 1 ready, -1 failed */
  const char *error;    /* static text for a failed state */
  int cancelled, closing, ended;
  GDBusConnection *bus; GCancellable *cancel; GMainContext *ctx; pthread_t worker;
  int remote, cursor_mode; unsigned serial;
  char *session; uint32_t devices, node; int logical_w, logical_h;
  /* PipeWire and the latest frame (guarded by lock) */
  struct pw_thread_loop *loop; struct pw_context *context; struct pw_core *core; struct pw_stream *stream;
  struct spa_hook listener, registry_listener; struct pw_registry *registry;
  int rgb, fw, fh, streaming, ticks; uint8_t *pixels; int have_frame;
  /* held input, released by RuPortalRelease */
  int keysyms[32], nkeysyms, codes[32], ncodes, buttons;
} Portal;

static void finish(Portal *p, int state, const char *error) {
  pthread_mutex_lock(&p->lock);
  if (p->state == 0) { p->state = state; p->error = error; }
  else if (state < 0) p->ended = 1;
  pthread_cond_broadcast(&p->cond);
  pthread_mutex_unlock(&p->lock);
}
static int stopping(Portal *p) {
  pthread_mutex_lock(&p->lock);
  int r = p->cancelled || p->closing;
  pthread_mutex_unlock(&p->lock);
  return r;
}

/* ---- PipeWire stream ---- */
static void on_state(void *data, enum pw_stream_state old, enum pw_stream_state state, const char *error) {
  (void)old; (void)error;
  Portal *p = data;
  if (state == PW_STREAM_STATE_ERROR || state == PW_STREAM_STATE_UNCONNECTED)
    finish(p, -1, "Не удалось получить изображение экрана через PipeWire.");
  pthread_mutex_lock(&p->lock);
  p->streaming = state == PW_STREAM_STATE_STREAMING;
  pthread_mutex_unlock(&p->lock);
}
static void on_param(void *data, uint32_t id, const struct spa_pod *param) {
  Portal *p = data;
  struct spa_video_info_raw info;
  uint32_t media, sub;
  if (id != SPA_PARAM_Format || !param || spa_format_parse(param, &media, &sub) < 0 ||
      media != SPA_MEDIA_TYPE_video || sub != SPA_MEDIA_SUBTYPE_raw || spa_format_video_raw_parse(param, &info) < 0)
    return;
  pthread_mutex_lock(&p->lock);
  p->rgb = info.format == SPA_VIDEO_FORMAT_RGBx || info.format == SPA_VIDEO_FORMAT_RGBA;
  if ((int)info.size.width != p->fw || (int)info.size.height != p->fh) {
    free(p->pixels);
    p->fw = info.size.width; p->fh = info.size.height;
    p->pixels = malloc((size_t)p->fw * p->fh * 4);
    p->have_frame = 0;
  }
  pthread_mutex_unlock(&p->lock);
  uint8_t buffer[256];
  struct spa_pod_builder b = SPA_POD_BUILDER_INIT(buffer, sizeof buffer);
  const struct spa_pod *params[1] = {spa_pod_builder_add_object(&b, SPA_TYPE_OBJECT_ParamBuffers, SPA_PARAM_Buffers,
    SPA_PARAM_BUFFERS_dataType, SPA_POD_CHOICE_FLAGS_Int((1 << SPA_DATA_MemPtr) | (1 << SPA_DATA_MemFd)))};
  pw.stream_params(p->stream, params, 1);
}
static void on_process(void *data) {
  Portal *p = data;
  struct pw_buffer *last = NULL, *b;
  while ((b = pw.dequeue(p->stream))) { if (last) pw.queue(p->stream, last); last = b; }
  if (!last) return;
  struct spa_data *d = &last->buffer->datas[0];
  pthread_mutex_lock(&p->lock);
  int stride = d->chunk->stride ? d->chunk->stride : p->fw * 4;
  if (d->data && p->pixels && d->chunk->size && (uint64_t)d->chunk->offset + (uint64_t)stride * (p->fh - 1) + p->fw * 4 <= d->maxsize) {
    const uint8_t *src = (const uint8_t *)d->data + d->chunk->offset;
    for (int y = 0; y < p->fh; y++) memcpy(p->pixels + (size_t)y * p->fw * 4, src + (size_t)y * stride, (size_t)p->fw * 4);
    p->have_frame = 1;
    if (p->state == 0) { p->state = 1; pthread_cond_broadcast(&p->cond); }
  }
  pthread_mutex_unlock(&p->lock);
  pw.queue(p->stream, last);
}
/* The portal's node going away means sharing stopped. */
static void on_global_remove(void *data, uint32_t id) {
  Portal *p = data;
  if (id == p->node) finish(p, -1, "Системный доступ к экрану остановлен.");
}
static const struct pw_registry_events registry_events = {PW_VERSION_REGISTRY_EVENTS, .global_remove = on_global_remove};
static const struct pw_stream_events stream_events = {
  PW_VERSION_STREAM_EVENTS, .state_changed = on_state, .param_changed = on_param, .process = on_process};

static int start_stream(Portal *p, int fd) {
  if (!(p->loop = pw.loop_new("soldelin-portal", NULL))) { close(fd); return 0; }
  pw.lock(p->loop);
  int ok = 0;
  p->context = pw.context_new(pw.loop_get(p->loop), NULL, 0);
  if (p->context && (p->core = pw.connect_fd(p->context, fd, NULL, 0)) &&
      (p->stream = pw.stream_new(p->core, "soldelin-portal",
        pw.properties_new(PW_KEY_MEDIA_TYPE, "Video", PW_KEY_MEDIA_CATEGORY, "Capture", PW_KEY_MEDIA_ROLE, "Screen", NULL)))) {
    pw.stream_listen(p->stream, &p->listener, &stream_events, p);
    if ((p->registry = pw_core_get_registry(p->core, PW_VERSION_REGISTRY, 0)))
      pw_registry_add_listener(p->registry, &p->registry_listener, &registry_events, p);
    uint8_t buffer[1024];
    struct spa_pod_builder b = SPA_POD_BUILDER_INIT(buffer, sizeof buffer);
    const struct spa_pod *params[1] = {spa_pod_builder_add_object(&b, SPA_TYPE_OBJECT_Format, SPA_PARAM_EnumFormat,
      SPA_FORMAT_mediaType, SPA_POD_Id(SPA_MEDIA_TYPE_video), SPA_FORMAT_mediaSubtype, SPA_POD_Id(SPA_MEDIA_SUBTYPE_raw),
      SPA_FORMAT_VIDEO_format, SPA_POD_CHOICE_ENUM_Id(5, SPA_VIDEO_FORMAT_BGRx, SPA_VIDEO_FORMAT_BGRx,
        SPA_VIDEO_FORMAT_BGRA, SPA_VIDEO_FORMAT_RGBx, SPA_VIDEO_FORMAT_RGBA),
      SPA_FORMAT_VIDEO_size, SPA_POD_CHOICE_RANGE_Rectangle(&SPA_RECTANGLE(1920, 1080), &SPA_RECTANGLE(1, 1), &SPA_RECTANGLE(16384, 16384)),
      SPA_FORMAT_VIDEO_framerate, SPA_POD_CHOICE_RANGE_Fraction(&SPA_FRACTION(30, 1), &SPA_FRACTION(0, 1), &SPA_FRACTION(1000, 1)))};
    ok = pw.stream_connect(p->stream, PW_DIRECTION_INPUT, p->node, PW_STREAM_FLAG_AUTOCONNECT | PW_STREAM_FLAG_MAP_BUFFERS, params, 1) == 0;
  } else if (!p->core) close(fd);
  pw.unlock(p->loop);
  return ok && pw.loop_start(p->loop) == 0;
}

/* ---- portal requests, run on the worker thread with its own main context ---- */
typedef struct { int done; guint32 code; GVariant *results; } Reply;
static void on_response(GDBusConnection *c, const char *s, const char *o, const char *i, const char *m, GVariant *v, gpointer data) {
  (void)c; (void)s; (void)o; (void)i; (void)m;
  Reply *r = data;
  g_variant_get(v, "(u@a{sv})", &r->code, &r->results);
  r->done = 1;
}
static void on_closed(GDBusConnection *c, const char *s, const char *o, const char *i, const char *m, GVariant *v, gpointer data) {
  (void)c; (void)s; (void)o; (void)i; (void)m; (void)v;
  finish(data, -1, "Системный портал закрыл доступ к экрану.");
}

/* Calls a portal method that answers through a Request object; options get a handle_token.
   Returns the results on success, NULL after setting p's failure. */
static GVariant *ask(Portal *p, const char *iface, const char *method, const char *session, GVariantBuilder *options) {
  char token[32], path[256];
  snprintf(token, sizeof token, "soldelin%u_%u", (unsigned)getpid(), ++p->serial);
  char *sender = g_strdup(g_dbus_connection_get_unique_name(p->bus) + 1);
  for (char *s = sender; *s; s++) if (*s == '.') *s = '_';
  snprintf(path, sizeof path, PATH "/request/%s/%s", sender, token);
  g_free(sender);
  g_variant_builder_add(options, "{sv}", "handle_token", g_variant_new_string(token));
  Reply r = {0};
  guint id = g_dbus_connection_signal_subscribe(p->bus, DESKTOP, "org.freedesktop.portal.Request", "Response", path,
    NULL, G_DBUS_SIGNAL_FLAGS_NONE, on_response, &r, NULL);
  GVariant *args = !strcmp(method, "CreateSession") ? g_variant_new("(a{sv})", options)
    : !strcmp(method, "Start") ? g_variant_new("(osa{sv})", session, "", options)
    : g_variant_new("(oa{sv})", session, options);
  GError *error = NULL;
  GVariant *sent = g_dbus_connection_call_sync(p->bus, DESKTOP, PATH, iface, method, args, G_VARIANT_TYPE("(o)"),
    G_DBUS_CALL_FLAGS_NONE, 30000, p->cancel, &error);
  if (sent) {
    g_variant_unref(sent);
    while (!r.done && !stopping(p)) g_main_context_iteration(p->ctx, TRUE);
  }
  g_dbus_connection_signal_unsubscribe(p->bus, id);
  if (error) g_error_free(error);
  if (!r.done) {
    if (sent) g_dbus_connection_call(p->bus, DESKTOP, path, "org.freedesktop.portal.Request", "Close", NULL, NULL,
      G_DBUS_CALL_FLAGS_NONE, 1000, NULL, NULL, NULL);
    finish(p, -1, stopping(p) ? "Запрос доступа к экрану отменён." : "Системный портал не ответил на запрос доступа к экрану.");
    return NULL;
  }
  if (r.code != 0) {
    g_variant_unref(r.results);
    finish(p, -1, r.code == 1 ? "Доступ к экрану отклонён." : "Системный портал не смог предоставить доступ к экрану.");
    return NULL;
  }
  return r.results;
}

/* Ticks once a second after the stream starts: ready at the first frame, or after a second with a
   negotiated format (a static screen may send no frame until it changes; black until then). */
static gboolean stream_timer(gpointer data) {
  Portal *p = data;
  pthread_mutex_lock(&p->lock);
  int more = p->state == 0 && ++p->ticks < 10;
  if (p->state == 0 && p->streaming && p->fw > 0) { p->state = 1; more = 0; }
  else if (p->state == 0 && !more) p->state = -1, p->error = "Системный доступ к экрану не передаёт изображение.";
  pthread_cond_broadcast(&p->cond);
  pthread_mutex_unlock(&p->lock);
  return more;
}

static void *work(void *data) {
  Portal *p = data;
  g_main_context_push_thread_default(p->ctx);
  const char *api = p->remote ? REMOTE : CAST;
  GVariantBuilder o;
  GVariant *res;
  g_variant_builder_init(&o, G_VARIANT_TYPE_VARDICT);
  g_variant_builder_add(&o, "{sv}", "session_handle_token", g_variant_new_string("soldelin"));
  if ((res = ask(p, api, "CreateSession", NULL, &o))) {
    const char *handle = NULL;
    g_variant_lookup(res, "session_handle", "&s", &handle);
    p->session = g_strdup(handle);
    g_variant_unref(res);
    if (!p->session) { finish(p, -1, "Системный портал не создал сеанс доступа к экрану."); res = NULL; }
  }
  guint closed = 0;
  if (p->session) {
    closed = g_dbus_connection_signal_subscribe(p->bus, DESKTOP, "org.freedesktop.portal.Session", "Closed", p->session,
      NULL, G_DBUS_SIGNAL_FLAGS_NONE, on_closed, p, NULL);
    int ok = 1;
    if (p->remote) {
      g_variant_builder_init(&o, G_VARIANT_TYPE_VARDICT);
      g_variant_builder_add(&o, "{sv}", "types", g_variant_new_uint32(3)); /* keyboard | pointer */
      ok = (res = ask(p, REMOTE, "SelectDevices", p->session, &o)) != NULL;
      if (res) g_variant_unref(res);
    }
    if (ok) {
      g_variant_builder_init(&o, G_VARIANT_TYPE_VARDICT);
      g_variant_builder_add(&o, "{sv}", "types", g_variant_new_uint32(1)); /* monitor */
      g_variant_builder_add(&o, "{sv}", "multiple", g_variant_new_boolean(FALSE));
      if (p->cursor_mode) g_variant_builder_add(&o, "{sv}", "cursor_mode", g_variant_new_uint32(p->cursor_mode));
      ok = (res = ask(p, CAST, "SelectSources", p->session, &o)) != NULL;
      if (res) g_variant_unref(res);
    }
    if (ok) {
      g_variant_builder_init(&o, G_VARIANT_TYPE_VARDICT);
      ok = (res = ask(p, api, "Start", p->session, &o)) != NULL;
    }
    if (ok) {
      GVariant *streams = g_variant_lookup_value(res, "streams", G_VARIANT_TYPE("a(ua{sv})"));
      guint32 devices = 0;
      g_variant_lookup(res, "devices", "u", &devices);
      p->devices = devices;
      if (streams && g_variant_n_children(streams) > 0) {
        GVariant *props;
        g_variant_get_child(streams, 0, "(u@a{sv})", &p->node, &props);
        gint32 w = 0, h = 0;
        if (g_variant_lookup(props, "size", "(ii)", &w, &h) && w > 0 && h > 0) { p->logical_w = w; p->logical_h = h; }
        g_variant_unref(props);
      } else {
        ok = 0;
        finish(p, -1, "Системный портал не передал ни одного экрана.");
      }
      if (streams) g_variant_unref(streams);
      g_variant_unref(res);
    }
    if (ok) {
      GUnixFDList *fds = NULL;
      GVariant *r = g_dbus_connection_call_with_unix_fd_list_sync(p->bus, DESKTOP, PATH, CAST, "OpenPipeWireRemote",
        g_variant_new("(oa{sv})", p->session, NULL), G_VARIANT_TYPE("(h)"), G_DBUS_CALL_FLAGS_NONE, 10000, NULL, &fds, p->cancel, NULL);
      int fd = -1;
      if (r && fds) {
        gint32 index;
        g_variant_get(r, "(h)", &index);
        fd = g_unix_fd_list_get(fds, index, NULL);
      }
      if (r) g_variant_unref(r);
      if (fds) g_object_unref(fds);
      if (fd < 0 || !start_stream(p, fd)) finish(p, -1, "Не удалось подключиться к потоку PipeWire.");
      else {
        GSource *timer = g_timeout_source_new_seconds(1);
        g_source_set_callback(timer, stream_timer, p, NULL);
        g_source_attach(timer, p->ctx);
        g_source_unref(timer);
      }
    }
  }
  /* Stays alive for Session.Closed until the session is closed or cancelled. */
  while (!stopping(p)) g_main_context_iteration(p->ctx, TRUE);
  if (closed) g_dbus_connection_signal_unsubscribe(p->bus, closed);
  if (p->session) g_dbus_connection_call_sync(p->bus, DESKTOP, p->session, "org.freedesktop.portal.Session", "Close",
    NULL, NULL, G_DBUS_CALL_FLAGS_NONE, 1000, NULL, NULL);
  g_main_context_pop_thread_default(p->ctx);
  finish(p, -1, "Запрос доступа к экрану отменён.");
  return NULL;
}

static GVariant *property(GDBusConnection *bus, const char *iface, const char *name) {
  GVariant *v = g_dbus_connection_call_sync(bus, DESKTOP, PATH, "org.freedesktop.DBus.Properties", "Get",
    g_variant_new("(ss)", iface, name), G_VARIANT_TYPE("(v)"), G_DBUS_CALL_FLAGS_NONE, 10000, NULL, NULL);
  GVariant *inner = NULL;
  if (v) { g_variant_get(v, "(v)", &inner); g_variant_unref(v); }
  return inner;
}

EXPORT void *RuPortalCreate(void) {
  static pthread_once_t once = PTHREAD_ONCE_INIT;
  pthread_once(&once, load_pipewire);
  if (!pw_loaded) { set_failure("Не найдена библиотека PipeWire (libpipewire-0.3), нужная для доступа к экрану."); return NULL; }
  GDBusConnection *bus = ru_bus_open();
  if (!bus) { set_failure("Сеансовая шина D-Bus недоступна."); return NULL; }
  GVariant *sources = property(bus, CAST, "AvailableSourceTypes");
  if (!sources) {
    set_failure("Системный портал доступа к экрану (xdg-desktop-portal) недоступен.");
    g_dbus_connection_close_sync(bus, NULL, NULL); g_object_unref(bus);
    return NULL;
  }
  g_variant_unref(sources);
  Portal *p = calloc(1, sizeof *p);
  pthread_mutex_init(&p->lock, NULL);
  pthread_cond_init(&p->cond, NULL);
  p->bus = bus;
  p->cancel = g_cancellable_new();
  p->ctx = g_main_context_new();
  GVariant *v = property(bus, REMOTE, "AvailableDeviceTypes");
  if (v) { p->remote = (g_variant_get_uint32(v) & 3) == 3; g_variant_unref(v); }
  if ((v = property(bus, CAST, "AvailableCursorModes"))) {
    if (g_variant_get_uint32(v) & 2) p->cursor_mode = 2; /* embedded */
    g_variant_unref(v);
  }
  pthread_create(&p->worker, NULL, work, p);
  return p;
}

EXPORT int RuPortalWait(void *handle) {
  Portal *p = handle;
  pthread_mutex_lock(&p->lock);
  while (p->state == 0 && !p->cancelled) pthread_cond_wait(&p->cond, &p->lock);
  int ok = p->state == 1 && !p->cancelled && !p->ended;
  if (!ok) set_failure(p->cancelled ? "Запрос доступа к экрану отменён." : p->error ? p->error : "Доступ к экрану не разрешён.");
  pthread_mutex_unlock(&p->lock);
  return ok;
}

EXPORT void RuPortalCancel(void *handle) {
  Portal *p = handle;
  if (!p) return;
  pthread_mutex_lock(&p->lock);
  p->cancelled = 1;
  pthread_cond_broadcast(&p->cond);
  pthread_mutex_unlock(&p->lock);
  g_cancellable_cancel(p->cancel);
  g_main_context_wakeup(p->ctx);
}

EXPORT const char *RuPortalError(void) { return failure[0] ? failure : NULL; }

EXPORT void RuPortalClose(void *handle) {
  Portal *p = handle;
  if (!p) return;
  pthread_mutex_lock(&p->lock);
  p->closing = 1;
  pthread_mutex_unlock(&p->lock);
  g_cancellable_cancel(p->cancel);
  g_main_context_wakeup(p->ctx);
  pthread_join(p->worker, NULL);
  if (p->loop) {
    pw.loop_stop(p->loop);
    if (p->stream) pw.stream_destroy(p->stream);
    if (p->core) pw.core_disconnect(p->core);
    if (p->context) pw.context_destroy(p->context);
    pw.loop_destroy(p->loop);
  }
  g_dbus_connection_close_sync(p->bus, NULL, NULL);
  g_object_unref(p->bus);
  g_object_unref(p->cancel);
  g_main_context_unref(p->ctx);
  g_free(p->session);
  free(p->pixels);
  pthread_mutex_destroy(&p->lock);
  pthread_cond_destroy(&p->cond);
  free(p);
}

/* Output size: the stream size scaled down to fit 3840x2160, rounded down to even. */
static int out_size(Portal *p, int *w, int *h) {
  *w = *h = 0;
  if (p->ended || p->state != 1 || p->fw <= 0 || p->fh <= 0) return 0;
  double f = 1;
  if (p->fw > 3840) f = 3840.0 / p->fw;
  if (p->fh * f > 2160) f = 2160.0 / p->fh;
  int ow = (int)(p->fw * f) & ~1, oh = (int)(p->fh * f) & ~1;
  if (ow < 16 || oh < 16) return 0;
  *w = ow; *h = oh;
  return 1;
}

EXPORT int RuPortalSize(void *handle, int32_t *w, int32_t *h) {
  Portal *p = handle;
  pthread_mutex_lock(&p->lock);
  int ow, oh, ok = out_size(p, &ow, &oh);
  pthread_mutex_unlock(&p->lock);
  *w = ow; *h = oh;
  return ok;
}

EXPORT int RuPortalCanControl(void *handle) {
  Portal *p = handle;
  pthread_mutex_lock(&p->lock);
  int ok = p->remote && p->state == 1 && !p->ended && (p->devices & 3) == 3;
  pthread_mutex_unlock(&p->lock);
  return ok;
}

/* BT.601 limited range, 2x2 chroma average; nearest source pixel when scaled. */
EXPORT int RuPortalCapture(void *handle, uint8_t *nv12, int32_t size, int32_t w, int32_t h) {
  Portal *p = handle;
  pthread_mutex_lock(&p->lock);
  int ow, oh;
  if (!out_size(p, &ow, &oh) || ow != w || oh != h || size != w * h * 3 / 2) {
    pthread_mutex_unlock(&p->lock);
    return 0;
  }
  if (!p->have_frame) { /* black until the first frame */
    memset(nv12, 16, (size_t)w * h);
    memset(nv12 + (size_t)w * h, 128, (size_t)w * h / 2);
    pthread_mutex_unlock(&p->lock);
    return 1;
  }
  int r = p->rgb ? 0 : 2, b = 2 - r;
  uint8_t *uv = nv12 + (size_t)w * h;
  for (int y = 0; y < h; y += 2) {
    const uint8_t *row[2] = {p->pixels + (size_t)((int64_t)y * p->fh / h) * p->fw * 4,
                             p->pixels + (size_t)((int64_t)(y + 1) * p->fh / h) * p->fw * 4};
    for (int x = 0; x < w; x += 2) {
      int sr = 0, sg = 0, sb = 0;
      for (int k = 0; k < 4; k++) {
        const uint8_t *px = row[k >> 1] + (size_t)((int64_t)(x + (k & 1)) * p->fw / w) * 4;
        sr += px[r]; sg += px[1]; sb += px[b];
        nv12[(size_t)(y + (k >> 1)) * w + x + (k & 1)] = (uint8_t)(((66 * px[r] + 129 * px[1] + 25 * px[b] + 128) >> 8) + 16);
      }
      uv[(size_t)(y / 2) * w + x] = (uint8_t)(((-38 * sr - 74 * sg + 112 * sb + 512) >> 10) + 128);
      uv[(size_t)(y / 2) * w + x + 1] = (uint8_t)(((112 * sr - 94 * sg - 18 * sb + 512) >> 10) + 128);
    }
  }
  pthread_mutex_unlock(&p->lock);
  return 1;
}

static void notify(Portal *p, const char *method, GVariant *args) {
  g_dbus_connection_call(p->bus, DESKTOP, PATH, REMOTE, method, args, NULL, G_DBUS_CALL_FLAGS_NONE, -1, NULL, NULL, NULL);
}
static void track(int *list, int *n, int value, int down) {
  int i = 0;
  while (i < *n && list[i] != value) i++;
  if (down && i == *n && *n < 32) list[(*n)++] = value;
  if (!down && i < *n) list[i] = list[--*n];
}

EXPORT int RuPortalPointer(void *handle, int32_t kind, int32_t button, int32_t x, int32_t y) {
  Portal *p = handle;
  if (!RuPortalCanControl(p)) return 0;
  pthread_mutex_lock(&p->lock);
  int ow, oh;
  out_size(p, &ow, &oh);
  double lw = p->logical_w ? p->logical_w : p->fw, lh = p->logical_h ? p->logical_h : p->fh;
  pthread_mutex_unlock(&p->lock);
  if (kind == 0) {
    if (ow <= 0 || oh <= 0) return 0;
    x = x < 0 ? 0 : x >= ow ? ow - 1 : x;
    y = y < 0 ? 0 : y >= oh ? oh - 1 : y;
    notify(p, "NotifyPointerMotionAbsolute", g_variant_new("(oa{sv}udd)", p->session, NULL, p->node, x * lw / ow, y * lh / oh));
    return 1;
  }
  if (kind != 1 && kind != 2) return 0;
  if (button == 4 || button == 5) {
    if (kind == 1) notify(p, "NotifyPointerAxisDiscrete", g_variant_new("(oa{sv}ui)", p->session, NULL, 0u, button == 4 ? -1 : 1));
    return 1;
  }
  static const int codes[] = {0, 0x110, 0x112, 0x111}; /* BTN_LEFT, BTN_MIDDLE, BTN_RIGHT */
  if (button < 1 || button > 3) return 0;
  pthread_mutex_lock(&p->lock);
  p->buttons = kind == 1 ? p->buttons | 1 << button : p->buttons & ~(1 << button);
  pthread_mutex_unlock(&p->lock);
  notify(p, "NotifyPointerButton", g_variant_new("(oa{sv}iu)", p->session, NULL, codes[button], kind == 1 ? 1u : 0u));
  return 1;
}

EXPORT int RuPortalKey(void *handle, uint64_t keysym, int32_t down) {
  Portal *p = handle;
  if (!RuPortalCanControl(p)) return 0;
  pthread_mutex_lock(&p->lock);
  track(p->keysyms, &p->nkeysyms, (int)keysym, down);
  pthread_mutex_unlock(&p->lock);
  notify(p, "NotifyKeyboardKeysym", g_variant_new("(oa{sv}iu)", p->session, NULL, (gint32)keysym, down ? 1u : 0u));
  return 1;
}

EXPORT int RuPortalScan(void *handle, int32_t code, int32_t down) {
  Portal *p = handle;
  if (code <= 0 || !RuPortalCanControl(p)) return 0;
  pthread_mutex_lock(&p->lock);
  track(p->codes, &p->ncodes, code, down);
  pthread_mutex_unlock(&p->lock);
  notify(p, "NotifyKeyboardKeycode", g_variant_new("(oa{sv}iu)", p->session, NULL, code, down ? 1u : 0u));
  return 1;
}

EXPORT void RuPortalRelease(void *handle) {
  Portal *p = handle;
  if (!p || !p->session) return;
  pthread_mutex_lock(&p->lock);
  int keysyms[32], codes[32], nk = p->nkeysyms, nc = p->ncodes, buttons = p->buttons;
  memcpy(keysyms, p->keysyms, sizeof keysyms); memcpy(codes, p->codes, sizeof codes);
  p->nkeysyms = p->ncodes = p->buttons = 0;
  pthread_mutex_unlock(&p->lock);
  if (!RuPortalCanControl(p)) return;
  static const int bcodes[] = {0, 0x110, 0x112, 0x111};
  for (int i = 0; i < nk; i++) notify(p, "NotifyKeyboardKeysym", g_variant_new("(oa{sv}iu)", p->session, NULL, keysyms[i], 0u));
  for (int i = 0; i < nc; i++) notify(p, "NotifyKeyboardKeycode", g_variant_new("(oa{sv}iu)", p->session, NULL, codes[i], 0u));
  for (int b = 1; b <= 3; b++)
    if (buttons & 1 << b) notify(p, "NotifyPointerButton", g_variant_new("(oa{sv}iu)", p->session, NULL, bcodes[b], 0u));
}

/* Stand-in for the privileged console-capture service (a root system daemon that captures the
 * display hardware and injects input for the console session). This one serves an X display
 * (DISPLAY, e.g. Xvfb) as "the console" over the program's protocol
 * (native/soldelin-capture/capture_protocol.h).
 * Build: cc -O2 -I native/soldelin-capture -o capture-broker stubs/capture-broker/capture-broker.c -lX11 -lXtst
 * Run as root: DISPLAY=:N capture-broker [--socket PATH] [--scene FILE] [--owner UID]
 *   socket default /run/soldelin-capture/capture.sock; owner default uid= of /etc/soldelin/owner:
 *   only that uid may connect, and it is the console user of the owner desktop.
 * Scene switch for tests: write one word to the scene file (default /run/soldelin-capture/scene),
 *   read on every request: desktop (gen 0) | login (protected, uid 0, gen 1) | locked (protected,
 *   gen 2) | other (uid owner+1, gen 3) | starting (protected, gen 4); missing file = desktop.
 * Not emulated: the cursor in frames, more than one monitor, a real restart (only logged). */
#define _GNU_SOURCE
#include "capture_protocol.h"
#include "../../native/include/nv12.h"
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XTest.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

#define MAX_CLIENTS 32
typedef struct { int fd, ready; unsigned char keys[256]; unsigned buttons; } Client;
typedef struct { uint32_t protected_, uid, generation; } Scene;

static Display *x;
static uint32_t owner;
static const char *scene_file = "/run/soldelin-capture/scene";

static int ignore_x_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static Scene current_scene(void)
{
  char word[32] = "desktop";
  FILE *f = fopen(scene_file, "r");
  if (f) { if (fscanf(f, "%31s", word) != 1) strcpy(word, "desktop"); fclose(f); }
  if (!strcmp(word, "login")) return (Scene){ 1, 0, 1 };
  if (!strcmp(word, "locked")) return (Scene){ 1, owner, 2 };
  if (!strcmp(word, "other")) return (Scene){ 0, owner + 1, 3 };
  if (!strcmp(word, "starting")) return (Scene){ 1, owner, 4 };
  return (Scene){ 0, owner, 0 };
}

static int screen_width(void) { return DisplayWidth(x, DefaultScreen(x)); }
static int screen_height(void) { return DisplayHeight(x, DefaultScreen(x)); }

static int key_allowed(int code)
{
  return code >= 1 && code <= 247 && code != 99 && code != 116 && code != 142 && code != 143 && code != 205;
}

static void key(Client *c, int code, int down)
{
  XTestFakeKeyEvent(x, (unsigned)code + 8, down, CurrentTime);
  c->keys[code] = (unsigned char)down;
}

static void button(Client *c, unsigned number, int down)
{
  XTestFakeButtonEvent(x, number, down, CurrentTime);
  if (down) c->buttons |= 1u << number; else c->buttons &= ~(1u << number);
}

static void release(Client *c)
{
  for (int code = 0; code < 256; code++) if (c->keys[code]) key(c, code, 0);
  for (unsigned n = 1; n < 8; n++) if (c->buttons & (1u << n)) button(c, n, 0);
  XFlush(x);
}

static int pointer(Client *c, int a, int b, int v)
{
  if (a == 0) {
    if (b < 0 || b > 65535 || v < 0 || v > 65535) return 0;
    XTestFakeMotionEvent(x, DefaultScreen(x), (int)((long)b * (screen_width() - 1) / 65535),
                         (int)((long)v * (screen_height() - 1) / 65535), CurrentTime);
    return 1;
  }
  if (a == 1 || a == 2) {
    unsigned number = b == 1 ? 1 : b == 2 ? 3 : b == 4 ? 2 : 0;
    if (!number) return 0;
    button(c, number, a == 1);
    return 1;
  }
  if (a == 3 && (v == 1 || v == -1)) { XTestFakeButtonEvent(x, v == 1 ? 4 : 5, 1, CurrentTime); XTestFakeButtonEvent(x, v == 1 ? 4 : 5, 0, CurrentTime); return 1; }
  return 0;
}

/* One frame of the root window as NV12 in a memfd (32-bit images only). */
static int frame_memfd(int w, int h)
{
  XImage *image = XGetImage(x, DefaultRootWindow(x), 0, 0, (unsigned)w, (unsigned)h, AllPlanes, ZPixmap);
  if (!image) return -1;
  size_t size = (size_t)w * h * 3 / 2;
  int fd = memfd_create("frame", MFD_CLOEXEC);
  uint8_t *out = fd >= 0 && ftruncate(fd, (off_t)size) == 0 ? mmap(NULL, size, PROT_WRITE, MAP_SHARED, fd, 0) : MAP_FAILED;
  if (out == MAP_FAILED || image->bits_per_pixel != 32) {
    if (fd >= 0) close(fd);
    XDestroyImage(image);
    return -1;
  }
  nv12((const uint32_t *)image->data, image->bytes_per_line / 4, w, h, out);
  munmap(out, size);
  XDestroyImage(image);
  return fd;
}

/* Handles one request; returns 0 to drop the client. */
static int serve(Client *c)
{
  unsigned char packet[128];
  ssize_t n = recv(c->fd, packet, sizeof packet, MSG_TRUNC);
  if (n <= 0) return 0;
  RcpRequest q; memset(&q, 0, sizeof q);
  memcpy(&q, packet, (size_t)n < sizeof q ? (size_t)n : sizeof q);
  if (q.header.magic != RCP_MAGIC || q.header.version != RCP_VERSION) return 0;
  if (!c->ready ? n != 32 || q.header.operation != RCP_HELLO : n != sizeof q) return 0;
  Scene s = current_scene();
  int w = screen_width() & ~1, h = screen_height() & ~1, result = 0, fd = -1;
  uint32_t bytes = 0;
  int allowed = s.generation < 3 && (!s.protected_ || q.arg[3]);
  struct { RcpScene header; RcpDisplay display; } reply;
  memset(&reply, 0, sizeof reply);
  size_t length = sizeof reply.header;
  const int32_t *a = q.arg;
  switch (q.header.operation) {
  case RCP_HELLO: if (c->ready) return 0; c->ready = 1; result = 1; break;
  case RCP_SCENE: result = 1; break;
  case RCP_INFO:
    if (s.generation == 4) break;
    reply.display = (RcpDisplay){ .width = (uint32_t)screen_width(), .height = (uint32_t)screen_height(), .primary = 1, .name = "X11-0",
                                  .logical_width = (uint32_t)screen_width(), .logical_height = (uint32_t)screen_height(), .layout_known = 1 };
    length += sizeof reply.display;
    result = 1;
    break;
  case RCP_FRAME:
    if (s.generation >= 3) result = s.generation == 4 ? 4 : 3;
    else if (s.protected_ && !a[3]) result = 3;
    else if (a[0] != 0) result = 0;
    else if (a[1] != w || a[2] != h) result = 2;
    else if ((fd = frame_memfd(w, h)) >= 0) { result = 1; bytes = (uint32_t)((size_t)w * h * 3 / 2); }
    break;
  case RCP_POINTER: result = allowed ? pointer(c, a[0], a[1], a[2]) : 0; break;
  case RCP_KEY:
    if (allowed && key_allowed(a[0]) && (a[1] == 0 || a[1] == 1)) { key(c, a[0], a[1]); result = 1; }
    break;
  case RCP_TEXTKEY:
    if (a[2] < 0 || a[2] >= 3 || (uint32_t)a[3] == UINT32_MAX || (a[1] != 0 && a[1] != 1) || !key_allowed(a[0])) result = 0;
    else if ((uint32_t)a[2] != s.generation || (uint32_t)a[3] != s.uid) result = 4;
    else if (s.protected_ && !a[4]) result = 0;
    else { key(c, a[0], a[1]); result = 1; }
    break;
  case RCP_RELEASE: release(c); result = 1; break;
  case RCP_PREPARE: result = s.generation != 3; break;
  case RCP_RESTART:
    if (allowed) { fprintf(stderr, "capture-broker: restart requested (not performed)\n"); result = 1; }
    break;
  default: return 0;
  }
  XFlush(x);
  reply.header = (RcpScene){ RCP_MAGIC, RCP_VERSION, q.header.operation, result, 1, (uint32_t)w, (uint32_t)h,
                             fd >= 0 ? bytes : (uint32_t)(length - sizeof reply.header),
                             s.protected_, s.uid, s.generation };
  union { struct cmsghdr align; char data[CMSG_SPACE(sizeof(int))]; } control;
  struct iovec vector = { &reply, length };
  struct msghdr message = { .msg_iov = &vector, .msg_iovlen = 1 };
  if (fd >= 0) {
    message.msg_control = control.data; message.msg_controllen = sizeof control.data;
    struct cmsghdr *cm = CMSG_FIRSTHDR(&message);
    cm->cmsg_level = SOL_SOCKET; cm->cmsg_type = SCM_RIGHTS; cm->cmsg_len = CMSG_LEN(sizeof(int));
    memcpy(CMSG_DATA(cm), &fd, sizeof fd);
  }
  n = sendmsg(c->fd, &message, MSG_NOSIGNAL);
  if (fd >= 0) close(fd);
  return n == (ssize_t)length;
}

static uint32_t read_owner(void)
{
  FILE *f = fopen("/etc/soldelin/owner", "r");
  char line[4200]; unsigned long uid = 0;
  while (f && fgets(line, sizeof line, f)) if (sscanf(line, "uid=%lu", &uid) == 1) break;
  if (f) fclose(f);
  return (uint32_t)uid;
}

int main(int argc, char **argv)
{
  const char *path = "/run/soldelin-capture/capture.sock";
  int given = 0;
  for (int i = 1; i + 1 < argc; i += 2) {
    if (!strcmp(argv[i], "--socket")) path = argv[i + 1];
    else if (!strcmp(argv[i], "--scene")) scene_file = argv[i + 1];
    else if (!strcmp(argv[i], "--owner")) { owner = (uint32_t)strtoul(argv[i + 1], NULL, 10); given = 1; }
  }
  if (!given) owner = read_owner();
  if (geteuid() != 0 || (!given && owner == 0)) { fprintf(stderr, "capture-broker: run as root with an owner\n"); return 1; }
  if (!(x = XOpenDisplay(NULL))) { fprintf(stderr, "capture-broker: cannot open DISPLAY\n"); return 1; }
  int event, error, major, minor;
  if (!XTestQueryExtension(x, &event, &error, &major, &minor)) { fprintf(stderr, "capture-broker: no XTEST\n"); return 1; }
  XSetErrorHandler(ignore_x_error);
  signal(SIGPIPE, SIG_IGN);
  struct sockaddr_un address = { .sun_family = AF_UNIX };
  if (strlen(path) >= sizeof address.sun_path) return 1;
  strcpy(address.sun_path, path);
  char directory[sizeof address.sun_path];
  strcpy(directory, path);
  if (strrchr(directory, '/')) { *strrchr(directory, '/') = 0; mkdir(directory, 0755); }
  unlink(path);
  int listener = socket(AF_UNIX, SOCK_SEQPACKET | SOCK_CLOEXEC, 0);
  if (listener < 0 || bind(listener, (struct sockaddr *)&address, sizeof address) != 0 || chmod(path, 0666) != 0 || listen(listener, 16) != 0) {
    perror("capture-broker: listen"); return 1;
  }
  fprintf(stderr, "capture-broker: serving %s on %s for uid %u\n", DisplayString(x), path, owner);
  static Client clients[MAX_CLIENTS];
  for (int i = 0; i < MAX_CLIENTS; i++) clients[i].fd = -1;
  for (;;) {
    struct pollfd fds[MAX_CLIENTS + 1] = { { .fd = listener, .events = POLLIN } };
    for (int i = 0; i < MAX_CLIENTS; i++) fds[i + 1] = (struct pollfd){ .fd = clients[i].fd, .events = POLLIN };
    if (poll(fds, MAX_CLIENTS + 1, -1) < 0) continue;
    for (int i = 0; i < MAX_CLIENTS; i++)
      if (clients[i].fd >= 0 && fds[i + 1].revents && !serve(&clients[i])) {
        release(&clients[i]);
        close(clients[i].fd);
        clients[i].fd = -1;
      }
    if (fds[0].revents & POLLIN) {
      int fd = accept4(listener, NULL, NULL, SOCK_CLOEXEC);
      struct ucred peer; socklen_t size = sizeof peer;
      int slot = -1;
      for (int i = 0; i < MAX_CLIENTS && slot < 0; i++) if (clients[i].fd < 0) slot = i;
      if (fd < 0) continue;
      if (slot < 0 || getsockopt(fd, SOL_SOCKET, SO_PEERCRED, &peer, &size) != 0 || peer.uid != owner) { close(fd); continue; }
      memset(&clients[slot], 0, sizeof clients[slot]);
      clients[slot].fd = fd;
    }
  }
}
